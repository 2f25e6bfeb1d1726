/*
 * Parses the break keyword and compiles it into a jump out of the nearest enclosing loop. The
 * constructor checks the first token, then climbs the chain of parent expressions until it reaches
 * a LoopExpression, a Function or the top. A loop found this way gives a goto to its exit label;
 * otherwise an error is recorded. GetImplementation wraps construction so that any exception marks
 * the buffered token as stopped and returns null.
 */
using System;
using System.Linq.Expressions;
using Logos.Functions;

namespace Logos
{
    // Intended for break keyword - handles parsing and implementing
    public sealed class BreakStatement : LogoExpression
    {
        static BreakStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new BreakStatement(scan, parent, wExpr);
            }
            catch
            {
                // The error is written only while the buffered token is still marked correct, so
                // an earlier and more specific error on it is kept.
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                {
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                }
                return null;
            }
        }
        BreakStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.FnExit;
            Name = Keywords.BREAK;
            ParseFirstToken();

            if (FirstToken.Hash == hashBreak)
            {
                LogoExpression p = parent as LogoExpression;
                LoopExpression l = p as LoopExpression;

                // The climb stops at a Function, so a break inside a function body never targets a
                // loop outside that function and instead reports UnexpectedBreak.
                while (l == null && p != null && !(p is Function)) {
                    p = p.Parent as LogoExpression;
                    l = p as LoopExpression;
                }

                if (l != null) {
                    expression = Expression.Goto(l.ExitTarget);
                }
                else
                {
                    Error = ParserMessages.UnexpectedBreak;
                }
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }

        /// <summary>
        /// Has the shared four-argument factory signature; the enclosed flag is not used by this
        /// statement.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;
        static readonly int hashBreak = Keywords.BREAK.GetHashCode();
    }
}
