/*
 * Parses the checkbox command into an expression tree that creates a checkbox on the workspace's
 * graphics target. The constructor reads a string caption, then a position collection, then, only
 * for an enclosed command with tokens left, a boolean giving the initial checked state. Each
 * argument is checked before the next one is read, and any failure returns early. The tree calls
 * the private static Result through reflection with the evaluated values and the position
 * argument's token range, and Result converts the collection to coordinates and an optional size.
 */
using System;
using System.Linq.Expressions;
using Logos.Expressions;
using System.Reflection;

namespace Logos
{
    public sealed class ChkBoxStatement : LogoExpression
    {
        /// <summary>
        /// Public factory delegate. Exceptions from the constructor become a null result here.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = new Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>(GetImplementation);
        private static readonly int hashChkBox = Logos.Expressions.UiControlCmdNames.CHECKBOX.GetHashCode();
        private static readonly MethodInfo m_Result = typeof(ChkBoxStatement).GetMethod("Result", BindingFlags.Static | BindingFlags.NonPublic);
        /// <summary>
        /// Token range of the position argument, kept so runtime errors can point back to it.
        /// </summary>
        readonly Token posErrStartToken;
        readonly Token posErrStopToken;

        private static ChkBoxStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new ChkBoxStatement(scan, parent, wExpr, enclosed);
            }
            catch
            {
                // Sets ParserStopped only if no error was recorded earlier, so the first error is
                // preserved.
                if ((scan.Buffer != null) && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private ChkBoxStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = UiControlCmdNames.CHECKBOX;
            ParseFirstToken();
            // A mismatched first word sets UnexpectedToken and builds no expression.
            if (FirstToken.Hash == hashChkBox)
            {
                LogoExpression desc = ParseArgExpression(mainInputScan, this, wExpr, false);
                if (desc == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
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

                Expression exprCheck;

                // The initial state is optional. Without it, a false constant is passed, so the
                // box starts unchecked.
                if (enclosed && (mainInputScan.Count > 0))
                {
                    LogoExpression check = ParseArgExpression(mainInputScan, this, wExpr, false);
                    if (check == null)
                    {
                        Error = ParserMessages.ExprFormat;
                        return;
                    }
                    LastToken = check.LastToken;
                    subexprList.Add(check);

                    // The third argument must be a boolean value; otherwise the node is marked
                    // incorrect.
                    if (!check.IsCorrect || !LogoExpression.IsBoolValue(check))
                    {
                        IsCorrect = false;
                        return;
                    }

                    RepCounting |= check.RepCounting;

                    // A null conversion result marks the node incorrect instead of building a call
                    // with a missing argument.
                    exprCheck = LogoExpression.ParseBoolValue(check, wExpr);
                    if (exprCheck == null)
                    {
                        IsCorrect = false;
                        return;
                    }
                }
                else
                    exprCheck = Expression.Constant(false, typeof(bool));

                // The order is workspace, caption, collection, state, start token, stop token,
                // matching Result's signature.
                expression = Expression.Call(m_Result, wExpr,
                    LogoExpression.ParseStringValue(desc, wExpr, false),
                    LogoExpression.ParseCollectionValue(pos, wExpr),
                    exprCheck,
                    Expression.Constant(posErrStartToken, typeof(Token)),
                    Expression.Constant(posErrStopToken, typeof(Token)));

                // Reached only when every argument passed, so a failed parse keeps the Null return
                // type.
                RunType = ReturnType.ChkBox;
                End = LastToken;
            }
            else
                Error = ParserMessages.UnexpectedToken;
        }

        private static ILogoUiChkBox Result(Workspace w, String text, ILogoRCollection pos, Boolean state,
            Token posErrStart, Token posErrStop)
        {
            // Without a graphics target, the run stops with a plain LogoRunException that has no
            // token range.
            if (w.GrfxTarget == null)
            {
                w.Error = ParserMessages.GrfxOutNotDefined;
                throw new LogoRunException(w.Error);
            }

            double[] posV;
            try
            {
                // If the collection cannot become a number vector, the exception message is stored
                // in w.Error and the run exception points at the position argument.
                posV = pos.ToVector();
            }
            catch (Exception ex)
            {
                w.Error = ex.Message;
                throw new LogoRunException(posErrStart, posErrStop, w.Error);
            }

            // Two values give only x and y, with -1 passed for the size. Four values add width and
            // height, for example [5 5 100 20].
            if (posV.Length == 2 || posV.Length == 4)
            {
                int width = -1;
                int height = -1;
                if (pos.Count == 4)
                {
                    width = (int)posV[2];
                    height = (int)posV[3];
                }

                return w.GrfxTarget.MakeChkBox(w, text, (int)posV[0], (int)posV[1], width, height, state);
            }
            else
            {
                // Lengths other than 2 or 4 raise CollectionLengthError.
                w.Error = String.Format(ParserMessages.CollectionLengthError, "2,4");
                throw new LogoRunException(posErrStart, posErrStop, w.Error);
            }
        }
    }
}
