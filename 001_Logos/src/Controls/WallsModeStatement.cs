/*
 * Parses the four wall-mode keywords into an assignment of the matching WallMode to the static
 * Workspace property TurtleMoveMode. One constructor serves all four, taking the mode from
 * whichever factory delegate called it. Each factory catches constructor exceptions, returns null,
 * and writes ParserStopped to the buffer while it still reports IsCorrect.
 */
using System.Linq.Expressions;


namespace Logos
{
    public sealed class WallsModeStatement : LogoExpression
    {
        /// <summary>
        /// Keyword hashes, compared with the hash of the first token for the mode being parsed.
        /// </summary>
        static readonly int hashWindow = Keywords.WINDOW.GetHashCode();
        static readonly int hashWrap = Keywords.WRAP.GetHashCode();
        static readonly int hashFence = Keywords.FENCE.GetHashCode();
        static readonly int hashBounce = Keywords.BOUNCE.GetHashCode();

        private WallsModeStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, WallMode m)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            // The four factories pass only the listed modes; for any other value Name is not set
            // and hash stays 0.
            int hash = 0;
            switch (m)
            {
                case WallMode.Window: Name = Keywords.WINDOW; hash = hashWindow; break;
                case WallMode.Wrap:   Name = Keywords.WRAP; hash = hashWrap; break;
                case WallMode.Fence:  Name = Keywords.FENCE; hash = hashFence; break;
                case WallMode.Bounce: Name = Keywords.BOUNCE; hash = hashBounce; break;
            }

            ParseFirstToken();
            if (FirstToken.Hash == hash)
            {
                // Expression.Property with a null instance refers to a static property, so running
                // the statement sets the mode on the Workspace type itself.
                this.expression = Expression.Assign(
                    Expression.Property(null, typeof(Workspace).GetProperty("TurtleMoveMode")),
                    Expression.Constant(m, typeof(WallMode)));
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
                return;
            }
        }

        private static WallsModeStatement GetWndImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            // Each factory fixes one mode; GetWindow, GetWrap, GetFence and GetBounce differ only
            // in the WallMode passed here.
            try { return new WallsModeStatement(scan, parent, wExpr, WallMode.Window); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;

                return null;
            }
        }
        /// <summary>
        /// Delegate for the window keyword; it has the same signature as the Get delegates of the
        /// other statements.
        /// </summary>
        public static System.Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetWindow = GetWndImplementation;

        private static WallsModeStatement GetWrapImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new WallsModeStatement(scan, parent, wExpr, WallMode.Wrap); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;

                return null;
            }
        }
        public static System.Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetWrap = GetWrapImplementation;

        private static WallsModeStatement GetFenceImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new WallsModeStatement(scan, parent, wExpr, WallMode.Fence); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;

                return null;
            }
        }
        public static System.Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetFence = GetFenceImplementation;

        private static WallsModeStatement GetBounceImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new WallsModeStatement(scan, parent, wExpr, WallMode.Bounce); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;

                return null;
            }
        }
        public static System.Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetBounce = GetBounceImplementation;
    }
}
