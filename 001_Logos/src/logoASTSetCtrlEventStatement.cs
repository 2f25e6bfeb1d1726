/*
 * Parses the two event-binding commands, which attach a list or function to a UI control's click
 * or change event. Two factory delegates share one constructor, and an Event value selects the
 * command name, the expected hash and the interface method to call. The constructor reads a
 * control argument and then a code argument, validates both, and builds a call to the selected
 * method on the control with the compiled code.
 */
using System;
using System.Linq.Expressions;

namespace Logos
{
    public sealed class SetControlEventStatement : LogoExpression
    {
        /// <summary>
        /// Factory for the click binding. It passes Event.Click to the shared constructor.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetClick = new Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>(GetClickImplementation);
        private static readonly int hashSetOnClick = Logos.Expressions.UiControlCmdNames.SETONCLICK.GetHashCode();
        /// <summary>
        /// Factory for the change binding. It passes Event.Change to the shared constructor.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetChange = new Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>(GetChangeImplementation);
        private static readonly int hashSetOnChange = Logos.Expressions.UiControlCmdNames.SETONCHANGE.GetHashCode();

        private enum Event { Click, Change };

        private static SetControlEventStatement GetClickImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new SetControlEventStatement(scan, parent, wExpr, Event.Click);
            }
            catch
            {
                // Preserves an earlier buffer error and otherwise reports ParserStopped.
                if ((scan.Buffer != null) && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private static SetControlEventStatement GetChangeImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new SetControlEventStatement(scan, parent, wExpr, Event.Change);
            }
            catch
            {
                if ((scan.Buffer != null) && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private SetControlEventStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, Event e)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            String methodName = String.Empty;
            int cmdHash = 0;
            switch (e)
            {
                case Event.Click:
                    Name = Logos.Expressions.UiControlCmdNames.SETONCLICK;
                    cmdHash = hashSetOnClick;
                    methodName = "SetOnClick";
                    break;
                case Event.Change:
                    Name = Logos.Expressions.UiControlCmdNames.SETONCHANGE;
                    cmdHash = hashSetOnChange;
                    methodName = "SetOnChange";
                    break;
            }

            ParseFirstToken();
            // The first token must match the command selected by the factory. For example, the
            // change factory given the click word reports UnexpectedToken.
            if (FirstToken.Hash == cmdHash)
            {
                LogoExpression ctrl = ParseArgExpression(mainInputScan, this, wExpr, false);
                if (ctrl == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                LastToken = ctrl.LastToken;
                subexprList.Add(ctrl);
                // The code argument is not read unless the first argument is a UI control value.
                if (!ctrl.IsCorrect || !LogoExpression.IsUiControlValue(ctrl))
                {
                    IsCorrect = false;
                    return;
                }

                LogoExpression code = ParseArgExpression(mainInputScan, this, wExpr, false);
                if (code == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                // BreakStackIdx is set before the code's validity is checked, as is also done for
                // the button's click code.
                code.BreakStackIdx = true;
                LastToken = code.LastToken;
                subexprList.Add(code);
                End = LastToken;
                // The code argument must be a list or a function; anything else marks the node
                // incorrect.
                if (!code.IsCorrect || !LogoExpression.IsListOrFuncValue(code))
                {
                    IsCorrect = false;
                    return;
                }

                RepCounting = ctrl.RepCounting || code.RepCounting;
                // Converted with the same call the button command uses for its click code. A null
                // result means it could not be compiled.
                Expression ecode = LogoExpression.ParseListOrFuncValue(code, wExpr, true);
                if (ecode == null)
                {
                    IsCorrect = false;
                    return;
                }

                // The method name is resolved by reflection on ILogoUiControl, so it must match an
                // interface member taking the compiled code expression.
                expression = Expression.Call(LogoExpression.ParseUiControlValue(ctrl, wExpr),
                    typeof(ILogoUiControl).GetMethod(methodName), ecode);
            }
            else
                Error = ParserMessages.UnexpectedToken;
        }
    }
}
