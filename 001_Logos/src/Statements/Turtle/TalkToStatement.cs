/*
 * Parses TTO or TALKTO followed by one turtle argument into an expression that makes that turtle
 * current. At run time, if TurtleControl's SetCurrentTo returns false, the expression records
 * TurtleNotChanged as the workspace error and throws a LogoRunException spanning the statement.
 * The enclosed flag is ignored, so only one argument is ever read.
 */
using System;
using System.Linq.Expressions;

namespace Logos
{
    /// <summary>
    /// Change current turtle to turtle number n.
    /// </summary>
    public sealed class TalkToStatement : LogoExpression { 
        // returns null on any error

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
            Get = GetImplementation;

        /// <summary>
        /// The enclosed parameter is not passed on, so the statement always reads one argument.
        /// </summary>
        private static TalkToStatement GetImplementation(TokenQueue scan, Parser parent,
                ParameterExpression wExpr, bool enclosed)
        {
            try {
                return new TalkToStatement(scan, parent, wExpr);
            } catch {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) {
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                }
                return null;
            }
        }

        private static readonly int hashTto = Keywords.TTO.GetHashCode();
        private static readonly int hashTalkTo = Keywords.TALKTO.GetHashCode();

        private TalkToStatement(TokenQueue scan, Parser parent,
                ParameterExpression wExpr) : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Keyword;
            Name = Keywords.TALKTO;

            ParseFirstToken();

            // Both spellings are accepted, but Name is always set to TALKTO.
            if ( (FirstToken.Hash == hashTto) || (FirstToken.Hash == hashTalkTo) ) {
                LogoExpression expr = ParseArgExpression(mainInputScan, this,
                        wExpr, false, default(System.Threading.CancellationToken));
                if (expr == null) {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                // The argument is recorded and the span extended before validation, so an error
                // covers the whole statement.
                subexprList.Add(expr);
                LastToken = expr.LastToken;
                End = LastToken;

                // The argument must parse correctly and be a turtle value; otherwise the statement
                // is marked incorrect and no expression is built.
                if (!expr.IsCorrect || !IsTurleValue(expr)) {
                    IsCorrect = false;
                    return;
                }

                RepCounting = expr.RepCounting;
                Expression tex = ParseTurtleValue(expr, wExpr);

                // The error text is set with m_setError before the throw, so m_getError, read
                // inside the exception constructor, returns that message.
                expression = Expression.IfThen(Expression.IsFalse(Expression.Call(
                    TurtleControl.m_SetCurrentTo_TCtrl, tex)),
                    Expression.Block(Expression.Call(wExpr,
                    Workspace.m_setError, Expression.Constant(TurtleCtrlNames.TurtleNotChanged,
                    typeof(string))),
                    Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str,
                    Expression.Constant(FirstToken, typeof(Token)),
                    Expression.Constant(LastToken, typeof(Token)),
                    Expression.Call(wExpr, Workspace.m_getError)))));
            }
            else {
                Error = ParserMessages.UnexpectedToken;
            }
        }
    }
}
