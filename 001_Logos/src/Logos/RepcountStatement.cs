/*
 * Parses the repcount keyword into a run-time read of the workspace's RepCounter property, typed
 * as Double. After checking the first token's hash, the constructor either sets that property
 * expression or records an UnexpectedToken error. GetImplementation turns any exception during
 * construction into a stopped-parser mark on the buffered token and returns null.
 */
using System;
using System.Linq.Expressions;
using System.Reflection.Emit;

namespace Logos
{
    public sealed class RepcountStatement : LogoExpression
    {
        static RepcountStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new RepcountStatement(scan, parent, wExpr);
            }
            catch
            {
                // The buffered token is overwritten only if no earlier error is already set on it.
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                {
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                }
                return null;
            }
        }
        RepcountStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Keyword;
            Name = Keywords.REPCOUNT;
            // Flagged so that enclosing expressions that OR in RepCounting, as the call statement
            // does, know a repeat counter is read.
            RepCounting = true;
            ParseFirstToken();

            if (FirstToken.Hash == hashRepcount)
            {
                // The property is read each time the expression runs, so it gives the counter's
                // current value rather than a value fixed at parse time.
                expression = Expression.Property(wExpr, "RepCounter");
                RunType = ReturnType.Double;
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;
        static readonly int hashRepcount = Keywords.REPCOUNT.GetHashCode();
    }
}
