/*
 * Parses the label command into an expression tree that creates a text label on the workspace's
 * graphics target. It reads a string caption and then a position collection, checking each before
 * moving on and returning early on any failure. The tree calls the private static Result through
 * reflection with the workspace, caption, collection and the position argument's first and last
 * tokens, which Result uses to tie runtime errors to the source.
 */
using System;
using System.Linq.Expressions;
using Logos.Expressions;
using System.Reflection;

namespace Logos
{
    public sealed class LabelStatement : LogoExpression
    {
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = new Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>(GetImplementation);
        private static readonly int hashLabel = Logos.Expressions.UiControlCmdNames.LABEL.GetHashCode();
        private static readonly MethodInfo m_Result = typeof(LabelStatement).GetMethod("Result", BindingFlags.Static | BindingFlags.NonPublic);
        /// <summary>
        /// Position argument boundaries, captured during parsing for runtime error reporting.
        /// </summary>
        readonly Token posErrStartToken;
        readonly Token posErrStopToken;

        private static LabelStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new LabelStatement(scan, parent, wExpr);
            }
            catch
            {
                // Preserves an existing buffer error and only sets ParserStopped otherwise.
                if ((scan.Buffer != null) && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private LabelStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = UiControlCmdNames.LABEL;
            ParseFirstToken();
            if (FirstToken.Hash == hashLabel)
            {
                LogoExpression desc = ParseArgExpression(mainInputScan, this, wExpr, false);
                if (desc == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                subexprList.Add(desc);
                LastToken = desc.LastToken;

                // The caption must be a string value. The position is not read if this fails.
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

                // Combines RepCounting from both arguments.
                RepCounting = desc.RepCounting || pos.RepCounting;

                posErrStartToken = pos.FirstToken;
                posErrStopToken = pos.LastToken;

                // The arguments are passed in Result's parameter order: workspace, text,
                // collection, start token, stop token.
                expression = Expression.Call(m_Result, wExpr,
                    LogoExpression.ParseStringValue(desc, wExpr, false),
                    LogoExpression.ParseCollectionValue(pos, wExpr),
                    Expression.Constant(posErrStartToken, typeof(Token)),
                    Expression.Constant(posErrStopToken, typeof(Token)));

                // Set only after every check passed.
                RunType = ReturnType.Label;
                End = LastToken;
            }
            else
                Error = ParserMessages.UnexpectedToken;
        }

        private static ILogoUiLabel Result(Workspace w, String text, ILogoRCollection pos,
            Token posErrStart, Token posErrStop)
        {
            // Without a graphics target, the run fails with no token range attached.
            if (w.GrfxTarget == null)
            {
                w.Error = ParserMessages.GrfxOutNotDefined;
                throw new LogoRunException(w.Error);
            }

            double[] posV;
            try
            {
                // A ToVector failure becomes a run error spanning the position argument.
                posV = pos.ToVector();
            }
            catch (Exception ex)
            {
                w.Error = ex.Message;
                throw new LogoRunException(posErrStart, posErrStop, w.Error);
            }

            // Two values place the label with -1 for width and height. Four values also size it,
            // for example [0 0 120 16].
            if (posV.Length == 2 || posV.Length == 4)
            {
                int width = -1;
                int height = -1;
                if (pos.Count == 4)
                {
                    width = (int)posV[2];
                    height = (int)posV[3];
                }

                return w.GrfxTarget.MakeLabel(w, text, (int)posV[0], (int)posV[1], width, height);
            }
            else
            {
                // Other lengths report CollectionLengthError with "2,4".
                w.Error = String.Format(ParserMessages.CollectionLengthError, "2,4");
                throw new LogoRunException(posErrStart, posErrStop, w.Error);
            }
        }
    }
}
