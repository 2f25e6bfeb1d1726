/*
 * Parses the bitwise OR primitive and builds an expression tree for it. After matching the leading
 * token, it reads two numeric operands, and more while input remains when enclosed is set. It ORs
 * their integer values and converts the result to double. While every operand is constant, the OR
 * is folded at parse time into ConstValue and an int constant node. From the first non-constant
 * operand onward, it chains Expression.Or nodes instead. Errors set Error or IsCorrect and return
 * early, and the Get delegate turns any thrown exception into a null result.
 */
using System;
using System.Text;
using System.Linq.Expressions;
using System.Threading;

namespace Logos
{
    public sealed class BitOrStatement : LogoExpression
    {
        /// <summary>
        /// Factory delegate with the parser's shared signature. The enclosed flag lets the
        /// constructor consume every remaining operand instead of exactly two.
        /// </summary>
        public static System.Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        private static BitOrStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new BitOrStatement(scan, parent, wExpr, enclosed);
            }
            catch
            {
                // The ParserStopped message is written only while the buffer is still marked
                // correct, so an earlier, more specific error message is kept.
                if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private BitOrStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = Expressions.MathNames.BITOR;

            ParseFirstToken();
            // The token is recognised by comparing its hash with the precomputed hash of the
            // primitive's name (hashOr).
            if (FirstToken.Hash == hashOr)
            {
                LogoExpression arg = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");
                if (arg == null)
                {
                    Error = ParserMessages.ExprFormat; return;
                }
                // The operand is recorded in subexprList before its numeric check, so a failing
                // operand is still listed.
                subexprList.Add(arg);

                if (!arg.IsCorrect || !LogoExpression.IsNumValue(arg))
                {
                    IsCorrect = false; return;
                }

                LogoExpression arg2 = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");
                if (arg2 == null)
                {
                    Error = ParserMessages.ExprFormat; return;
                }
                // LastToken follows the last consumed operand, so End covers the whole call.
                LastToken = arg2.LastToken;
                subexprList.Add(arg2);

                if (!arg2.IsCorrect || !LogoExpression.IsNumValue(arg2))
                {
                    IsCorrect = false; return;
                }

                // The repetition-counting flag is set if either operand carries it.
                RepCounting = arg.RepCounting || arg2.RepCounting;
                int result = 0;
                // Constant folding example: operands 5 and 3 give 5 | 3 = 7, stored as ConstValue
                // 7.0 and as an int constant node.
                if (arg.IsConstant && arg2.IsConstant)
                {
                    int c1;
                    int c2;
                    // A constant that ParseIntConst cannot turn into an int makes the whole
                    // statement incorrect.
                    if (!LogoExpression.ParseIntConst(arg, out c1) || !LogoExpression.ParseIntConst(arg2, out c2))
                    {
                        IsCorrect = false; return;
                    }
                    result = (c1 | c2);
                    ConstValue = (double)result;
                    expression = System.Linq.Expressions.Expression.Constant(result, typeof(int));
                    IsConstant = true;
                }
                else expression = Expression.Or(LogoExpression.ParseIntValue(arg, wExpr), LogoExpression.ParseIntValue(arg2, wExpr));

                if (enclosed)
                {
                    // Each extra operand is ORed into the running result until mainInputScan is
                    // empty.
                    while (mainInputScan.Count > 0)
                    {
                        arg = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");
                        if (arg == null)
                        {
                            Error = ParserMessages.ExprFormat; return;
                        }
                        LastToken = arg.LastToken;
                        subexprList.Add(arg);

                        if (!arg.IsCorrect || !LogoExpression.IsNumValue(arg))
                        {
                            IsCorrect = false; return;
                        }
                        RepCounting |= arg.RepCounting;
                        // Folding continues only while everything so far was constant. Once
                        // IsConstant is false, later constants are joined through Expression.Or as
                        // well.
                        if (IsConstant && arg.IsConstant)
                        {
                            int c2;
                            if (!LogoExpression.ParseIntConst(arg, out c2))
                            {
                                IsCorrect = false; return;
                            }
                            result |= c2;
                            ConstValue = (double)result;
                            expression = System.Linq.Expressions.Expression.Constant(result, typeof(int));
                        }
                        else
                        {
                            expression = Expression.Or(expression, LogoExpression.ParseIntValue(arg, wExpr));
                            IsConstant = false;
                        }
                    }
                }

                // The tree computes an int, so it is converted here to match RunType Double.
                expression = Expression.Convert(expression, typeof(double));
                RunType = ReturnType.Double;
                End = LastToken;
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }

        private static readonly int hashOr = Expressions.MathNames.BITOR.GetHashCode();
    }
}
