/*
 * Parses the set-value command, which takes a UI control and a value and calls the control's
 * SetValue at runtime. The control must be a UI control value, and the value may be anything
 * except a void or newline result. The call is wrapped in a try/catch expression, so any exception
 * during SetValue is stored in the workspace error and rethrown as a LogoRunException spanning the
 * value's tokens.
 */
using System;
using System.Linq.Expressions;
using Logos.Expressions;
using System.Reflection;

namespace Logos
{
    public sealed class SetControlValueStatement : LogoExpression
    {
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = new Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>(GetImplementation);
        private static readonly int hashSetValue = Logos.Expressions.UiControlCmdNames.SETVALUE.GetHashCode();

        private static SetControlValueStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new SetControlValueStatement(scan, parent, wExpr);
            }
            catch
            {
                // Keeps an earlier buffer error and falls back to ParserStopped only when there is
                // none.
                if ((scan.Buffer != null) && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private SetControlValueStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = UiControlCmdNames.SETVALUE;
            ParseFirstToken();
            if (FirstToken.Hash == hashSetValue)
            {
                LogoExpression ctrl = ParseArgExpression(mainInputScan, this, wExpr, false);
                if (ctrl == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                LastToken = ctrl.LastToken;
                subexprList.Add(ctrl);
                // The value is not parsed when the control argument fails this check.
                if (!ctrl.IsCorrect || !LogoExpression.IsUiControlValue(ctrl))
                {
                    IsCorrect = false;
                    return;
                }

                LogoExpression value = ParseArgExpression(mainInputScan, this, wExpr, false);
                if (value == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                subexprList.Add(value);
                LastToken = value.LastToken;
                // End is updated before the value checks, so it covers the value even if they
                // fail.
                End = LastToken;
                if (!value.IsCorrect)
                {
                    IsCorrect = false;
                    return;
                }
                // A command that returns nothing cannot supply a value, so the error is attached
                // to the value node itself.
                if (value.RunType == ReturnType.Void)
                {
                    value.Error = ParserMessages.ExpectedValue;
                    IsCorrect = false;
                    return;
                }
                // Hitting the end of a line where a value was expected reports UnexpectedEnd on
                // the value.
                if (value.RunType == ReturnType.Newline)
                {
                    value.Error = ParserMessages.UnexpectedEnd;
                    IsCorrect = false;
                    return;
                }

                RepCounting = ctrl.RepCounting || value.RepCounting;

                ParameterExpression ex = Expression.Variable(typeof(Exception), "ex");
                // The value is converted to object because SetValue is called with an object
                // argument; this boxes value types such as numbers.
                MethodCallExpression me = Expression.Call(LogoExpression.ParseUiControlValue(ctrl, wExpr),
                    typeof(ILogoUiControl).GetMethod("SetValue"),
                    Expression.Convert(value.Expr, typeof(object)));

                // In the catch block, the exception message is first stored through m_setError and
                // then read back through m_getError for the new LogoRunException. The exception is
                // built with the value's first and last tokens, so the error highlights the value
                // argument. RunType is left at the Null set by the base constructor.
                this.expression = Expression.TryCatch(me,
                    Expression.Catch(ex,
                    Expression.Block(
                    Expression.Call(wExpr, Workspace.m_setError, Expression.Property(ex, "Message")),
                    Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(value.FirstToken, typeof(Token)),
                                                    Expression.Constant(value.LastToken, typeof(Token)),
                                                    Expression.Call(wExpr, Workspace.m_getError))))));
            }
            else
                Error = ParserMessages.UnexpectedToken;
        }
    }
}
