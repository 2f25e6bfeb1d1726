/*
 * Parses the button command into an expression tree that, when run, creates a button on the
 * workspace's graphics target. The constructor reads the arguments in order: a string caption,
 * then a collection giving position and optional size, then, only when the command is enclosed and
 * tokens remain, a list or function to run on click. Each argument is checked before the next one
 * is read, and any failed check returns early. The tree calls the private static Result through
 * reflection, passing the evaluated arguments and the position argument's token range, and Result
 * validates the collection and builds the control.
 */
using System;
using System.Linq.Expressions;
using Logos.Expressions;
using System.Reflection;

namespace Logos
{
    public sealed class ButtonStatement : LogoExpression
    {
        /// <summary>
        /// Public entry point used by the parser. It wraps GetImplementation, so a constructor
        /// exception reaches the caller as a null result rather than as a thrown exception.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = new Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>(GetImplementation);
        /// <summary>
        /// Compared with the first token's hash to confirm that the command word really is the
        /// button command.
        /// </summary>
        private static readonly int hashButton = Logos.Expressions.UiControlCmdNames.BUTTON.GetHashCode();
        private static readonly MethodInfo m_Result = typeof(ButtonStatement).GetMethod("Result", BindingFlags.Static | BindingFlags.NonPublic);
        /// <summary>
        /// First and last token of the position argument. They are embedded as constants so runtime
        /// errors about the collection point at that argument.
        /// </summary>
        readonly Token posErrStartToken;
        readonly Token posErrStopToken;

        private static ButtonStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new ButtonStatement(scan, parent, wExpr, enclosed);
            }
            catch
            {
                // Writes the stopped message only when the buffer has no error yet, so an earlier,
                // more specific error is not overwritten.
                if ((scan.Buffer != null) && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private ButtonStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = UiControlCmdNames.BUTTON;
            ParseFirstToken();
            // Any other first word leaves this node with an UnexpectedToken error and no
            // expression.
            if (FirstToken.Hash == hashButton)
            {
                LogoExpression desc = ParseArgExpression(mainInputScan, this, wExpr, false);
                if (desc == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                // The caption is added to subexprList before its validity check, so it is kept
                // even when the check below fails.
                subexprList.Add(desc);
                LastToken = desc.LastToken;

                if (!desc.IsCorrect || !LogoExpression.IsStringValue(desc))
                {
                    IsCorrect = false;
                    return;
                }

                RepCounting = desc.RepCounting;

                LogoExpression pos = ParseArgExpression(mainInputScan, this, wExpr, false);
                if (pos == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                subexprList.Add(pos);
                LastToken = pos.LastToken;

                if (!pos.IsCorrect || !LogoExpression.IsCollectionValue(pos))
                {
                    IsCorrect = false;
                    return;
                }

                RepCounting = desc.RepCounting || pos.RepCounting;

                posErrStartToken = pos.FirstToken;
                posErrStopToken = pos.LastToken;

                Expression exprCodeParsed;

                // The click code is optional. It is read only for an enclosed command that still
                // has tokens; otherwise a null constant is passed and Result skips SetOnClick.
                if (enclosed && (mainInputScan.Count > 0))
                {
                    LogoExpression code = ParseArgExpression(mainInputScan, this, wExpr, false);
                    if (code == null)
                    {
                        Error = ParserMessages.ExprFormat;
                        return;
                    }
                    code.BreakStackIdx = true;
                    LastToken = code.LastToken;
                    subexprList.Add(code);

                    if (!code.IsCorrect || !LogoExpression.IsListOrFuncValue(code))
                    {
                        IsCorrect = false;
                        return;
                    }

                    RepCounting |= code.RepCounting;

                    // A null result means the list or function could not be turned into an
                    // expression, so the node is marked incorrect.
                    exprCodeParsed = LogoExpression.ParseListOrFuncValue(code, wExpr, true);
                    if (exprCodeParsed == null)
                    {
                        IsCorrect = false;
                        return;
                    }
                }
                else
                    exprCodeParsed = Expression.Constant(null, typeof(Object));

                // The arguments must match Result's parameter order exactly: workspace, text,
                // collection, code, start token, stop token.
                expression = Expression.Call(m_Result, wExpr,
                    LogoExpression.ParseStringValue(desc, wExpr, false),
                    LogoExpression.ParseCollectionValue(pos, wExpr),
                    exprCodeParsed,
                    Expression.Constant(posErrStartToken, typeof(Token)),
                    Expression.Constant(posErrStopToken, typeof(Token)));

                // RunType and End are set only on this success path. Every early return leaves the
                // Null type given to the base constructor.
                RunType = ReturnType.Button;
                End = LastToken;
            }
            else
                Error = ParserMessages.UnexpectedToken;
        }

        /// <summary>
        /// Runs at execution time and returns the control made by the graphics target.
        /// </summary>
        private static ILogoUiButton Result(Workspace w, String text, ILogoRCollection pos, Object code,
            Token posErrStart, Token posErrStop)
        {
            // Fails before touching the position when there is no graphics target. This exception
            // carries no token range.
            if (w.GrfxTarget == null)
            {
                w.Error = ParserMessages.GrfxOutNotDefined;
                throw new LogoRunException(w.Error);
            }

            double[] posV;
            try
            {
                // A conversion failure from ToVector is recorded in w.Error and rethrown with the
                // position argument's token range.
                posV = pos.ToVector();
            }
            catch (Exception ex)
            {
                w.Error = ex.Message;
                throw new LogoRunException(posErrStart, posErrStop, w.Error);
            }

            // Accepts x y or x y width height. For example, [10 20] gives width and height of -1,
            // while [10.7 20 80 30] gives x 10 (the cast truncates), y 20, width 80 and height 30.
            if (posV.Length == 2 || posV.Length == 4)
            {
                int width = -1;
                int height = -1;
                if (pos.Count == 4)
                {
                    width = (int)posV[2];
                    height = (int)posV[3];
                }

                ILogoUiButton result = w.GrfxTarget.MakeButton(w, text, (int)posV[0], (int)posV[1], width, height);
                if (code != null)
                    result.SetOnClick(code);
                return result;
            }
            else
            {
                // Any other length, for example 3, reports CollectionLengthError with the allowed
                // lengths "2,4".
                w.Error = String.Format(ParserMessages.CollectionLengthError, "2,4");
                throw new LogoRunException(posErrStart, posErrStop, w.Error);
            }
        }
    }
}
