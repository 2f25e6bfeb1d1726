/*
 * Builds the expression for the "or" primitive, which reads two boolean arguments. When enclosed
 * is true, it keeps reading more arguments until mainInputScan is empty. Arguments that are all
 * constant fold into one constant. Otherwise the arguments are chained with OrElse, which
 * evaluates from left to right and stops at the first true. Any failed argument stops parsing, and
 * the factory turns exceptions into a null result.
 */
using System;
using System.Linq.Expressions;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace Logos
{
    [SuppressMessage("Microsoft.Maintainability", "CA1502")]
    [SuppressMessage("Microsoft.Maintainability", "CA1506")]
    public sealed class OrStatement : LogoExpression
    {
        private readonly static int hashOr = Expressions.MathNames.OR.GetHashCode();

        public static Func<TokenQueue, Parser, ParameterExpression,
                           bool, LogoExpression> Get = GetImplementation;

        /// <summary>
        /// The enclosed flag is passed straight to the constructor, where it alone decides whether
        /// more than two arguments are read.
        /// </summary>
        private static OrStatement GetImplementation(TokenQueue scan, Parser parent,
                                                     ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new OrStatement(scan, parent, wExpr, enclosed);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private OrStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
            : base(scan, parent, ReturnType.Null)
        {
            Class = LogoExpression.UiClass.Primitive;
            Name = Expressions.MathNames.OR;

            ParseFirstToken();

            if (FirstToken.Hash == hashOr)
            {
                var arg = ParseArgExpression(mainInputScan, this, wExpr,
                                             false, CancellationToken.None, FnCallMode.Call, "bool");

                if (arg == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                // The first argument is added to the children, but LastToken is moved only by
                // later arguments.
                subexprList.Add(arg);

                if (!arg.IsCorrect || !IsBoolValue(arg))
                {
                    IsCorrect = false;
                    return;
                }

                var arg2 = ParseArgExpression(mainInputScan, this, wExpr,
                                              false, CancellationToken.None, FnCallMode.Call, "bool");

                if (arg2 == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                LastToken = arg2.LastToken;
                subexprList.Add(arg2);

                if (!arg2.IsCorrect || !IsBoolValue(arg2))
                {
                    IsCorrect = false;
                    return;
                }

                // The result counts repetition if either argument does.
                RepCounting = arg.RepCounting || arg2.RepCounting;

                // Folding happens only when both arguments are constant. For example, false and
                // true give the constant true. If only one is constant, both are kept as OrElse
                // operands.
                if (arg.IsConstant && arg2.IsConstant)
                {
                    bool argValue, arg2Value;

                    if (!ParseBoolConst(arg, out argValue) || !ParseBoolConst(arg2, out arg2Value))
                    {
                        IsCorrect = false;
                        return;
                    }

                    ConstValue = argValue || arg2Value;
                    expression = Expression.Constant(ConstValue, typeof(bool));
                    IsConstant = true;
                }
                else expression = Expression.OrElse(ParseBoolValue(arg, wExpr),
                                                    ParseBoolValue(arg2, wExpr));

                // Arguments beyond the first two are read one at a time until the input queue is
                // empty. A null or non-boolean argument stops parsing at once.
                if (enclosed)
                {
                    while (mainInputScan.Count > 0)
                    {
                        arg = ParseArgExpression(mainInputScan, this, wExpr,
                                                 false, CancellationToken.None, FnCallMode.Call, "bool");

                        if (arg == null)
                        {
                            Error = ParserMessages.ExprFormat;
                            return;
                        }

                        LastToken = arg.LastToken;
                        subexprList.Add(arg);

                        if (!arg.IsCorrect || !IsBoolValue(arg))
                        {
                            IsCorrect = false;
                            return;
                        }

                        RepCounting |= arg.RepCounting;

                        // Folding continues only while every argument so far has been constant.
                        // For example, (or false false true) gives false, then false, then true.
                        // After the first argument that is not constant, IsConstant becomes false,
                        // so later constant arguments are chained too.
                        if (IsConstant && arg.IsConstant)
                        {
                            bool argValue;

                            if (!ParseBoolConst(arg, out argValue))
                            {
                                IsCorrect = false;
                                return;
                            }

                            ConstValue = (bool)ConstValue || argValue;
                            expression = Expression.Constant(ConstValue, typeof(bool));
                        }
                        else
                        {
                            // Each new argument wraps the chain on the left, building ((a || b) ||
                            // c), which keeps left-to-right short-circuit order.
                            expression = Expression.OrElse(expression, ParseBoolValue(arg, wExpr));
                            IsConstant = false;
                        }
                    }
                }

                // Whatever the number of arguments, the result type is Bool, and End is the last
                // argument's last token.
                RunType = ReturnType.Bool;
                End = LastToken;
                return;
            }

            // The first token was not the "or" name.
            Error = ParserMessages.UnexpectedToken;
        }
    }
}
