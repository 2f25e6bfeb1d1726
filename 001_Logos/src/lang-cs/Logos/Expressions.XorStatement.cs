/*
 * Parses an XOR form. It follows the same steps as the AND parser: keyword check, at least two
 * type-checked boolean operands, constant folding while every operand is constant, and extra
 * operands in enclosed form. The difference is that operands combine with exclusive or, which is
 * not short-circuit, so every operand is evaluated. Get wraps the private constructor so that a
 * thrown exception yields null and a stopped-parser message on the scan buffer.
 */
using System;
using System.Linq.Expressions;

namespace Logos
{
    public sealed class XorStatement : LogoExpression
    {
        /// <summary>
        /// Entry point used instead of the constructor; it is assigned GetImplementation, so parse
        /// failures surface as null rather than as exceptions.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get
            = GetImplementation;

        /// <summary>
        /// Compared with FirstToken.Hash to recognise the XOR keyword at the start of the
        /// expression.
        /// </summary>
        private static readonly int hashXor = Expressions.MathNames.XOR.GetHashCode();

        private static XorStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new XorStatement(scan, parent, wExpr, enclosed);
            }
            catch
            {
                // The buffer's error is set only if it is still marked correct, so an error
                // already recorded is not replaced.
                if ((scan.Buffer != null && scan.Buffer.IsCorrect))
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private XorStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = Expressions.MathNames.XOR;

            ParseFirstToken();

            if (FirstToken.Hash == hashXor)
            {
                // A null operand is a format error; a non-null but invalid or non-boolean one only
                // clears IsCorrect below.
                var exp1 = ParseArgExpression(mainInputScan, this, wExpr, false, default(System.Threading.CancellationToken), FnCallMode.Call, "bool");
                if (exp1 == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                subexprList.Add(exp1);

                if (!(exp1.IsCorrect && IsBoolValue(exp1)))
                {
                    IsCorrect = false;
                    return;
                }

                var exp2 = ParseArgExpression(mainInputScan, this, wExpr, false, default(System.Threading.CancellationToken), FnCallMode.Call, "bool");
                if (exp2 == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                // LastToken tracks the latest consumed operand so that End covers the whole form.
                LastToken = exp2.LastToken;
                subexprList.Add(exp2);

                if (!(exp2.IsCorrect && IsBoolValue(exp2)))
                {
                    IsCorrect = false;
                    return;
                }

                RepCounting = exp1.RepCounting || exp2.RepCounting;

                if (exp1.IsConstant && exp2.IsConstant)
                {
                    bool b1, b2;
                    if (!ParseBoolConst(exp1, out b1) || !ParseBoolConst(exp2, out b2))
                    {
                        IsCorrect = false;
                        return;
                    }

                    // Folding example: true and false give true, true and true give false.
                    ConstValue = b1 ^ b2;
                    expression = Expression.Constant(ConstValue, typeof(bool));
                    IsConstant = true;
                }
                else
                {
                    // ExclusiveOr evaluates both operands on every run; there is no short-circuit
                    // as there is in the AND case.
                    expression = Expression.ExclusiveOr(ParseBoolValue(exp1, wExpr), ParseBoolValue(exp2, wExpr));
                }

                // In enclosed form further operands are chained left to right, so the result is
                // true when an odd number of them are true; e.g. true, true, true folds to true.
                if (enclosed)
                {
                    while (mainInputScan.Count > 0)
                    {
                        var exp = ParseArgExpression(mainInputScan, this, wExpr, false, default(System.Threading.CancellationToken), FnCallMode.Call, "bool");
                        if (exp == null)
                        {
                            Error = ParserMessages.ExprFormat;
                            return;
                        }

                        LastToken = exp.LastToken;
                        subexprList.Add(exp);

                        if (!(exp.IsCorrect && IsBoolValue(exp)))
                        {
                            IsCorrect = false;
                            return;
                        }

                        RepCounting |= exp.RepCounting;

                        // Once a non-constant operand has appeared, IsConstant stays false and any
                        // later constant is wrapped into the tree instead of folded.
                        if (IsConstant && exp.IsConstant)
                        {
                            bool b;
                            if (!ParseBoolConst(exp, out b))
                            {
                                IsCorrect = false;
                                return;
                            }

                            ConstValue = (bool)ConstValue ^ b;
                            expression = Expression.Constant(ConstValue, typeof(bool));
                        }
                        else
                        {
                            expression = Expression.ExclusiveOr(expression, ParseBoolValue(exp, wExpr));
                            IsConstant = false;
                        }
                    }
                }

                // Only the successful path sets the Bool run type; failed parses keep the Null
                // type given to the base constructor.
                RunType = ReturnType.Bool;
                End = LastToken;
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }
    }
}
