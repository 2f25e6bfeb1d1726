/*
 * Parses the listview command and builds an expression that calls the static Result when the
 * statement runs. Three arguments are required: a caption string, an items collection and a
 * position collection. In an enclosed call an optional numeric initial value may follow. Result
 * checks the graphics target and reads the position as 2 to 4 numbers. It then creates the list
 * view through the target, with a size of at least 80 by 50, and fills in the items and initial
 * value. The token spans of the items and position arguments are captured while parsing, so
 * run-time errors can point at that source text.
 */
using System;
using System.Threading;
using System.Linq.Expressions;
using Logos.Expressions;
using Logos;


namespace Logos
{
    public sealed class ListViewStatement : LogoExpression
    {
        /// <summary>
        /// Start and end tokens of the position argument, embedded as constants so Result can
        /// report a bad position at its source span.
        /// </summary>
        readonly Token posErrStartToken;
        readonly Token posErrStopToken;
        /// <summary>
        /// Start and end tokens of the items argument, passed to Result in its rangeErr parameters.
        /// </summary>
        readonly Token itemsErrStartToken;
        readonly Token itemsErrStopToken;
        private ListViewStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;

            Name = Logos.Expressions.UiControlCmdNames.LISTVIEW;
            ParseFirstToken();
            if (FirstToken.Hash == hashListView)
            {
                // Arguments are taken from mainInputScan in order. A null result means no
                // expression could be formed and sets ExprFormat. An incorrect argument, or one of
                // the wrong kind, only clears IsCorrect here.
                LogoExpression varTFormal1 = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");
                if (varTFormal1 == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                subexprList.Add(varTFormal1);
                // LastToken is advanced before the type check, so even a rejected statement spans
                // up to the last argument read.
                LastToken = varTFormal1.LastToken;
                if (!varTFormal1.IsCorrect || !IsStringValue(varTFormal1))
                {
                    IsCorrect = false;
                    return;
                }

                LogoExpression varTFormal2 = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");
                if (varTFormal2 == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                LastToken = varTFormal2.LastToken;
                subexprList.Add(varTFormal2);
                if (!varTFormal2.IsCorrect || !IsCollectionValue(varTFormal2))
                {
                    IsCorrect = false;
                    return;
                }

                LogoExpression varTFormal3 = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");
                if (varTFormal3 == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                subexprList.Add(varTFormal3);
                LastToken = varTFormal3.LastToken;
                if (!varTFormal3.IsCorrect || !IsCollectionValue(varTFormal3))
                {
                    IsCorrect = false;
                    return;
                }
                // The statement counts repetitions if any of its arguments does; the optional
                // fourth argument is OR-ed in below.
                RepCounting = varTFormal1.RepCounting || varTFormal2.RepCounting || varTFormal3.RepCounting;
                itemsErrStartToken = varTFormal2.FirstToken;
                itemsErrStopToken = varTFormal2.LastToken;
                posErrStartToken = varTFormal3.FirstToken;
                posErrStopToken = varTFormal3.LastToken;

                Expression initValue;
                // A fourth argument is read only in an enclosed call with tokens left; otherwise
                // the initial value is a null int? and Result skips SetValue.
                if (enclosed && mainInputScan.Count > 0)
                {
                    LogoExpression varTFormal4 = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");
                    if (varTFormal4 == null)
                    {
                        Error = ParserMessages.ExprFormat;
                        return;
                    }
                    LastToken = varTFormal4.LastToken;
                    subexprList.Add(varTFormal4);
                    if (!varTFormal4.IsCorrect || !IsNumValue(varTFormal4))
                    {
                        IsCorrect = false;
                        return;
                    }
                    RepCounting |= varTFormal4.RepCounting;
                    // The int expression is converted to int? to match the initValue parameter of
                    // Result.
                    initValue = Expression.Convert(ParseIntValue(varTFormal4, wExpr), typeof(int?));
                }
                else
                    initValue = Expression.Constant(null, typeof(int?));

                // The arguments must follow the parameter order of Result exactly. The token spans
                // are added as typed Token constants so the compiled call can throw errors that
                // point at the source.
                expression =
                    Expression.Call(m_Result, 
                        wExpr,
                        ParseStringValue(varTFormal1, wExpr, false),
                        ParseCollectionValue(varTFormal2, wExpr),
                        ParseCollectionValue(varTFormal3, wExpr),
                        initValue,
                        Expression.Constant(posErrStartToken, typeof(Token)),
                        Expression.Constant(posErrStopToken, typeof(Token)),
                        Expression.Constant(itemsErrStartToken, typeof(Token)),
                        Expression.Constant(itemsErrStopToken, typeof(Token)));
                RunType = ReturnType.ListView;

                End = LastToken;
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
                return;
            }
        }

        /// <summary>
        /// Runs each time the compiled statement executes. For example, pos [10 20] gives an 80 by
        /// 50 list at 10,20, and [10 20 60 200] gives 80 by 200 because the width is raised to its
        /// minimum. With three numbers the default size is kept, because the size is read only when
        /// pos has four elements.
        /// </summary>
        private static ILogoUiListView Result(Workspace w, string text, ILogoRCollection items, ILogoRCollection pos,
            int? initValue, Token posErrStart, Token posErrStop, Token rangeErrStart, Token rangeErrStop)
        {
            // Without a graphics target no control can be created; the error is stored on the
            // workspace and thrown without a source span.
            if (w.GrfxTarget == null)
            {
                w.Error = ParserMessages.GrfxOutNotDefined;
                throw new LogoRunException(w.Error);
            }

            double[] varValue;
            // A position that cannot be turned into numbers is reported at the position argument's
            // tokens, with the conversion's own message.
            try
            {
                varValue = pos.ToVector();
            }
            catch (Exception e)
            {
                w.Error = e.Message;
                throw new LogoRunException(posErrStart, posErrStop, w.Error);
            }
            if (varValue.Length >= 2 && varValue.Length <= 4)
            {
                int sizeX = 80;
                int sizeY = 50;
                if (pos.Count == 4)
                {
                    // The cast to int truncates, so 100.9 becomes 100 before the minimum of 80 is
                    // applied.
                    sizeX = (int)varValue[2];
                    if (sizeX < 80)
                        sizeX = 80;
                    sizeY = (int)varValue[3];
                    if (sizeY < 50)
                        sizeY = 50;
                }

                ILogoUiListView list =
                    w.GrfxTarget.MakeListView(w, text, (int)varValue[0], (int)varValue[1],
                                                    sizeX, sizeY);

                list.SetItems(items);

                // The selection is passed to SetValue as a double.
                if (initValue != null)
                    list.SetValue((double)initValue.Value);
                return list;
            }
            else
            {
                // A vector shorter than 2 or longer than 4 numbers is reported as a length error
                // with the allowed range "2-4".
                w.Error = string.Format(ParserMessages.CollectionLengthError, "2-4");
                throw new LogoRunException(posErrStart, posErrStop, w.Error);
            }
        }
        private static ListViewStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new ListViewStatement(scan, parent, wExpr, enclosed); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;

                return null;
            }
        }
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;


        /// <summary>
        /// Hash of the listview keyword, compared with the hash of the first token.
        /// </summary>
        static readonly int hashListView = Logos.Expressions.UiControlCmdNames.LISTVIEW.GetHashCode();
        /// <summary>
        /// Result is looked up by name through reflection, so renaming it breaks expression
        /// building, and an overload would make GetMethod throw AmbiguousMatchException.
        /// </summary>
        static readonly System.Reflection.MethodInfo m_Result = typeof(ListViewStatement).GetMethod("Result",
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);

    }
}
