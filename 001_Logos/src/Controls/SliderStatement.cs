/*
 * Parses the slider command and builds an expression that calls the static Result when the
 * statement runs. A caption string and a position collection are required. In an enclosed call, a
 * range collection and then a numeric initial value may follow. Result checks for a graphics
 * target and reads the position as 2 to 4 numbers, then creates the slider through the target. If
 * a range was given, it normalises the bounds and sets the range, step and initial value. Argument
 * token spans are kept as constants so run-time errors point to the position or range in the
 * source.
 */
using System;
using System.Threading;
using System.Linq.Expressions;
using Logos.Expressions;
using Logos;

namespace Logos
{
    public sealed class SliderStatement : LogoExpression
    {
        /// <summary>
        /// Start and end tokens of the position argument, used by Result to locate position errors.
        /// </summary>
        readonly Token posErrStartToken;
        readonly Token posErrStopToken;
        /// <summary>
        /// Start and end tokens of the range argument; they stay null when no range is given, and
        /// Result uses them only when range is non-null.
        /// </summary>
        readonly Token rangeErrStartToken;
        readonly Token rangeErrStopToken;
        private SliderStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;

            Name = Logos.Expressions.UiControlCmdNames.SLIDER;

            ParseFirstToken();
            if (FirstToken.Hash == hashSlider)
            {
                // Arguments are taken from mainInputScan in order. A null result sets ExprFormat,
                // while an incorrect argument or one of the wrong kind only clears IsCorrect.
                LogoExpression varTFormal1 = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");
                if (varTFormal1 == null)
                {
                    this.Error = ParserMessages.ExprFormat;
                    return;
                }
                subexprList.Add(varTFormal1);
                // LastToken advances with each argument read, even when that argument is then
                // rejected.
                this.LastToken = varTFormal1.LastToken;
                if (!varTFormal1.IsCorrect || !IsStringValue(varTFormal1))
                {
                    this.IsCorrect = false;
                    return;
                }

                LogoExpression varTFormal2 = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");
                if (varTFormal2 == null)
                {
                    this.Error = ParserMessages.ExprFormat;
                    return;
                }
                subexprList.Add(varTFormal2);
                this.LastToken = varTFormal2.LastToken;
                if (!varTFormal2.IsCorrect || !IsCollectionValue(varTFormal2))
                {
                    this.IsCorrect = false;
                    return;
                }
                // The statement counts repetitions if any argument does; the optional arguments
                // are OR-ed in below.
                RepCounting = varTFormal1.RepCounting || varTFormal2.RepCounting;
                posErrStartToken = varTFormal2.FirstToken;
                posErrStopToken = varTFormal2.LastToken;

                Expression valPos, varTFormal3;
                // The optional arguments are read only in an enclosed call with tokens left. An
                // initial value can only follow a range, so a lone number here is taken as the
                // range and fails IsCollectionValue.
                if (enclosed && mainInputScan.Count > 0)
                {
                    LogoExpression varTFormal4 = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");
                    if (varTFormal4 == null)
                    {
                        this.Error = ParserMessages.ExprFormat;
                        return;
                    }
                    this.LastToken = varTFormal4.LastToken;
                    subexprList.Add(varTFormal4);
                    if (!varTFormal4.IsCorrect || !IsCollectionValue(varTFormal4))
                    {
                        this.IsCorrect = false;
                        return;
                    }
                    RepCounting |= varTFormal4.RepCounting;
                    rangeErrStartToken = varTFormal4.FirstToken;
                    rangeErrStopToken = varTFormal4.LastToken;
                    // The range expression is built here, not inside the call below, so that a
                    // null result can stop parsing.
                    valPos = ParseCollectionValue(varTFormal4, wExpr);
                    if (valPos == null)
                    {
                        this.IsCorrect = false;
                        return;
                    }

                    if (mainInputScan.Count > 0)
                    {
                        LogoExpression varTFormal5 = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");
                        if (varTFormal5 == null)
                        {
                            this.Error = ParserMessages.ExprFormat;
                            return;
                        }
                        this.LastToken = varTFormal5.LastToken;
                        subexprList.Add(varTFormal5);
                        if (!varTFormal5.IsCorrect || !IsNumValue(varTFormal5))
                        {
                            this.IsCorrect = false;
                            return;
                        }
                        RepCounting |= varTFormal5.RepCounting;
                        // The number is converted to double? to match the initValue parameter of
                        // Result.
                        varTFormal3 = Expression.Convert(ParseNumValue(varTFormal5, wExpr), typeof(double?));
                    }
                    else
                        varTFormal3 = Expression.Constant(null, typeof(double?));
                }
                else
                {
                    // Without optional arguments the range and initial value are typed null
                    // constants, so Result skips the whole range setup.
                    varTFormal3 = Expression.Constant(null, typeof(double?));
                    valPos = Expression.Constant(null, typeof(ILogoRCollection));
                    rangeErrStartToken = null;
                    rangeErrStopToken = null;
                }

                // The arguments must follow the parameter order of Result exactly; the range token
                // constants may hold null.
                this.expression =
                    Expression.Call(m_Result,
                        wExpr,
                        ParseStringValue(varTFormal1, wExpr, false),
                        ParseCollectionValue(varTFormal2, wExpr),
                        valPos,
                        varTFormal3,
                        Expression.Constant(posErrStartToken, typeof(Token)),
                        Expression.Constant(posErrStopToken, typeof(Token)),
                        Expression.Constant(rangeErrStartToken, typeof(Token)),
                        Expression.Constant(rangeErrStopToken, typeof(Token)));

                RunType = ReturnType.Slider;

                this.End = LastToken;

            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
                return;
            }
        }

        /// <summary>
        /// Worked example: pos [0 0 200] gives a slider 200 wide and 50 high. With pos [0 0 90 300]
        /// the width is raised to 120 and the height stays 50, because the fourth number is never
        /// read. A range of [10 0 2] gives step 2 and is swapped to 0..10. A range of [5 5] becomes
        /// 0..5.
        /// </summary>
        private static ILogoUiSlider Result(Workspace w, string text, ILogoRCollection pos, ILogoRCollection range, 
            double? initValue, Token posErrStart, Token posErrStop, Token rangeErrStart, Token rangeErrStop)
        {
            // Without a graphics target no control can be created; the error is stored on the
            // workspace and thrown without a source span.
            if (w.GrfxTarget == null)
            {
                w.Error = ParserMessages.GrfxOutNotDefined;
                throw new LogoRunException(w.Error);
            }


            double[] varValue;
            try
            {
                // A position that cannot be turned into numbers is reported at the position
                // tokens, with the conversion's message.
                varValue = pos.ToVector();
            }
            catch (Exception e)
            {
                w.Error = e.Message;
                throw new LogoRunException(posErrStart, posErrStop, w.Error);
            }
            if (varValue.Length >= 2 && varValue.Length <= 4)
            {
                // The height is fixed at 50; the width defaults to 120 and is raised to 120 if a
                // smaller, int-truncated third number is given.
                int sizeX = 120;
                int sizeY = 50;
                if (pos.Count > 2)
                {
                    sizeX = (int)varValue[2];
                    if (sizeX < 120)
                        sizeX = 120;
                }

                ILogoUiSlider slider =
                    w.GrfxTarget.MakeSlider(w, text, (int)varValue[0], (int)varValue[1], 
                                                    sizeX, sizeY);

                if (range != null)
                {
                    // A step of 0 is passed unless a positive third number is given; a zero or
                    // negative third number is ignored.
                    double varStep = 0;


                    try
                    {
                        // varValue is reused for the range numbers, since the position numbers are
                        // no longer needed once the slider exists.
                        varValue = range.ToVector();
                    }
                    catch (Exception e)
                    {
                        w.Error = e.Message;
                        throw new LogoRunException(rangeErrStart, rangeErrStop, w.Error);
                    }
                    if (varValue.Length == 2 || varValue.Length == 3)
                    {
                        if (varValue.Length == 3 && varValue[2] > 0)
                            varStep = varValue[2];

                        // Equal bounds have their lower bound set to 0. For example, [5 5] gives
                        // 0..5, [0 0] stays 0..0, and [-3 -3] becomes 0,-3, which the swap below
                        // turns into -3..0.
                        if (varValue[0] == varValue[1])
                            varValue[0] = 0;
                        // Reversed bounds are swapped so that SetRange always receives the lower
                        // bound first.
                        if (varValue[0] > varValue[1])
                        {
                            double swap = varValue[0];
                            varValue[0] = varValue[1];
                            varValue[1] = swap;
                        }

                        slider.SetRange(varValue[0], varValue[1], varStep);

                        // The initial value is applied only inside the range branch, after
                        // SetRange, so that it falls within the bounds just set.
                        if (initValue != null)
                            slider.SetValue(initValue.Value);
                    }
                    else
                    {
                        // A range of fewer than 2 or more than 3 numbers is reported at the range
                        // tokens as a length error with "2,3".
                        w.Error = string.Format(ParserMessages.CollectionLengthError, "2,3");
                        throw new LogoRunException(rangeErrStart, rangeErrStop, w.Error);
                    }
                }
                return slider;
            }
            else
            {
                // A position vector outside 2 to 4 numbers is reported at the position tokens.
                w.Error = string.Format(ParserMessages.CollectionLengthError, "2-4");
                throw new LogoRunException(posErrStart, posErrStop, w.Error);
            }
        }

        private static SliderStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new SliderStatement(scan, parent, wExpr, enclosed); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;

                return null;
            }
        }
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;
        
        /// <summary>
        /// Hash of the slider keyword, compared with the hash of the first token.
        /// </summary>
        static readonly int hashSlider = Logos.Expressions.UiControlCmdNames.SLIDER.GetHashCode();

        /// <summary>
        /// Result is found by name through reflection, so renaming it breaks expression building,
        /// and an overload would make GetMethod throw AmbiguousMatchException.
        /// </summary>
        static readonly System.Reflection.MethodInfo m_Result = typeof(SliderStatement).GetMethod("Result",
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);

    }
}
