/*
 * Parses the checked-state query, which takes one checkbox argument and produces a boolean at
 * runtime. The argument is checked to be a checkbox value, and its expression is then wrapped in a
 * call to its GetState method.
 */
using System;
using System.Linq.Expressions;
using Logos.Expressions;
using System.Reflection;

namespace Logos
{
    public sealed class GetChkBoxStateStatement : LogoExpression
    {
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = new Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>(GetImplementation);
        private static readonly int hashCheckedP = Logos.Expressions.UiControlCmdNames.CHECKEDP.GetHashCode();
        private static readonly int hashCheckedP1 = Logos.Expressions.UiControlCmdNames.CHECKEDP1.GetHashCode();

        private static GetChkBoxStateStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new GetChkBoxStateStatement(scan, parent, wExpr);
            }
            catch
            {
                // Keeps any earlier buffer error and only falls back to ParserStopped.
                if ((scan.Buffer != null) && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private GetChkBoxStateStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = UiControlCmdNames.CHECKEDP;
            ParseFirstToken();
            if (FirstToken.Hash == hashCheckedP1 || FirstToken.Hash == hashCheckedP)
            {
                LogoExpression ctrl = ParseArgExpression(mainInputScan, this, wExpr, false);
                if (ctrl == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                subexprList.Add(ctrl);
                LastToken = ctrl.LastToken;
                // End is set before the argument is validated, so even an invalid argument extends
                // the node's source range.
                End = LastToken;

                // A non-checkbox argument marks the node incorrect and leaves RunType at Null.
                if (!ctrl.IsCorrect || !LogoExpression.IsChkBoxValue(ctrl))
                {
                    IsCorrect = false;
                    return;
                }

                RepCounting = ctrl.RepCounting;
                // GetState is resolved by reflection on ILogoUiChkBox and called on the parsed
                // checkbox expression. The result is typed Bool.
                expression = Expression.Call(LogoExpression.ParseChkBoxValue(ctrl, wExpr), typeof(ILogoUiChkBox).GetMethod("GetState"));
                RunType = ReturnType.Bool;
            }
            else
                Error = ParserMessages.UnexpectedToken;
        }
    }
}
