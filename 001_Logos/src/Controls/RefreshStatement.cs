/*
 * Parses the bare refresh command into a call of the workspace method TurtleGrfxRefreshNow on the
 * workspace parameter. If the first token is not the keyword, only an error message is set.
 */
using System.Linq.Expressions;


namespace Logos
{
    public sealed class RefreshStatement : LogoExpression
    {
        /// <summary>
        /// Hash of the command name, compared with the hash of the first parsed token.
        /// </summary>
        static readonly int hashRefresh = Logos.Expressions.TurtleCmdNames.REFRESH.GetHashCode();

        private RefreshStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;

            Name = Logos.Expressions.TurtleCmdNames.REFRESH;
            ParseFirstToken();
            if (FirstToken.Hash == hashRefresh)
            {
                this.expression = Expression.Call(wExpr, typeof(Workspace).GetMethod("TurtleGrfxRefreshNow"));
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
                return;
            }
        }
        private static RefreshStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            // An exception while parsing returns null and marks the buffer with ParserStopped, but
            // only while the buffer still reports IsCorrect.
            try { return new RefreshStatement(scan, parent, wExpr); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;

                return null;
            }
        }
        public static System.Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;
    }
}
