/*
 * Parses the get-value command, which takes one UI control argument and reads its current value at
 * runtime. After checking that the argument is a control value, it builds a call to the control's
 * GetValue method and marks the result as a generic value.
 */
using System;
using System.Linq.Expressions;
using Logos.Expressions;
using System.Reflection;

namespace Logos
{
    public sealed class GetControlValueStatement : LogoExpression
    {
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = new Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>(GetImplementation);
        /// <summary>
        /// Hash of the command word, compared against the first parsed token.
        /// </summary>
        private static readonly int hashGetValue = Logos.Expressions.UiControlCmdNames.GETVALUE.GetHashCode();

        private static GetControlValueStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new GetControlValueStatement(scan, parent, wExpr);
            }
            catch
            {
                // Records ParserStopped only when the buffer is otherwise error-free.
                if ((scan.Buffer != null) && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private GetControlValueStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = UiControlCmdNames.GETVALUE;
            ParseFirstToken();
            if (FirstToken.Hash == hashGetValue)
            {
                LogoExpression ctrl = ParseArgExpression(mainInputScan, this, wExpr, false);
                if (ctrl == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                subexprList.Add(ctrl);
                LastToken = ctrl.LastToken;
                // End covers the argument even when the validity check below fails.
                End = LastToken;

                // Any argument that is not a UI control value marks the node incorrect, without
                // building an expression.
                if (!ctrl.IsCorrect || !LogoExpression.IsUiControlValue(ctrl))
                {
                    IsCorrect = false;
                    return;
                }

                RepCounting = ctrl.RepCounting;
                // GetValue is resolved by reflection on ILogoUiControl and invoked on the control
                // expression. RunType Var marks the result as an untyped value.
                expression = Expression.Call(LogoExpression.ParseUiControlValue(ctrl, wExpr), typeof(ILogoUiControl).GetMethod("GetValue"));
                RunType = ReturnType.Var;
            }
            else
                Error = ParserMessages.UnexpectedToken;
        }
    }
}
