/*
 * Parses the bare clean command into a call of the workspace method TurtleCleanGrfx on the
 * workspace parameter. The command takes no arguments, and if the first token is not the keyword
 * only an error message is set.
 */
using System.Linq.Expressions;


namespace Logos
{
    public sealed class CleanStatement : LogoExpression
    {
        /// <summary>
        /// Hash of the command name, compared with the hash of the first parsed token to recognise
        /// the keyword.
        /// </summary>
        static readonly int hashClean = Logos.Expressions.TurtleCmdNames.CLEAN.GetHashCode();

        private CleanStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;

            Name = Logos.Expressions.TurtleCmdNames.CLEAN;
            ParseFirstToken();
            if (FirstToken.Hash == hashClean)
            {
                expression = Expression.Call(wExpr, typeof(Workspace).GetMethod("TurtleCleanGrfx"));
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
                return;
            }
        }
        private static CleanStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            // An exception while parsing returns null; ParserStopped is written only while the
            // buffer still reports IsCorrect, so an error already recorded there stays.
            try { return new CleanStatement(scan, parent, wExpr); }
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
