using Logos.Expressions;
using d = System.Diagnostics.Debug;
using How = Logos.ParserMessages;
using LogoParams = System.Tuple<Logos.LogoExpression, System.Linq.Expressions.ParameterExpression>;
using System;
using System.Linq.Expressions;

namespace Logos
{
    /// <summary>
    /// The INT primitive method of the Logo language.
    /// </summary>
    public sealed class IntStatement : LogoExpression
    {
        /// <summary>
        /// Factory the parser calls to try INT at the current token. An exception from the
        /// constructor marks the buffer as stopped and yields null.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        private static LogoExpression GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new IntStatement(scan, parent, wExpr);
            }
            catch
            {
                // Clean up any partial tokenization done by this failed attempt to parse.
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;

                // Return null result from this construction 
                return null;
            }
        }

        private IntStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = MathNames.INT;

            ParseFirstToken();
            // Only the INT word is accepted; any other first token leaves UnexpectedToken as the
            // error.
            if (FirstToken.Hash == hashInt)
            {
                // Parse the argument as an expression.
                LogoExpression firstVal = ParseArgExpression(mainInputScan, this, wExpr, false, default(System.Threading.CancellationToken), FnCallMode.Call, "arg") as LogoExpression;
                if (firstVal == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                LastToken = firstVal.LastToken;
                subexprList.Add(firstVal);

                if (!firstVal.IsCorrect || !IsNumValue(firstVal))
                    { IsCorrect = false; return; }

                // Copy rtChanged flag to indicate if caching is invalid.
                RepCounting = firstVal.RepCounting;

                if (firstVal.IsConstant)
                {
                    // We can evaluate this at construction-time and store it.
                    double v;
                    if (!ParseNumConst(firstVal, out v))
                        { IsCorrect = false; return; }

                    // Do the evaluation and store the ConstValue.
                    ConstValue = (double)(int)v;

                    // Convert the constant to C# code.
                    expression = Expression.Constant(ConstValue, typeof(double));
                    IsConstant = true;
                }
                else
                {
                    // Same double-to-int-to-double chain as the constant path, so folded and
                    // run-time results agree.
                    expression = Expression.Convert( Expression.Convert(ParseNumValue(firstVal, wExpr), typeof(int)), typeof(double));
                }
                RunType = ReturnType.Double;
                End = LastToken;
                return;
            }

            // Bad first word
            Error = How.UnexpectedToken;
        }


        // *** Data

        private static readonly int hashInt = MathNames.INT.GetHashCode();
    }
}
