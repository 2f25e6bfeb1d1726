/*
 * Builds the expression for five one-argument numeric tests: finite number, NaN, any infinity,
 * positive infinity and negative infinity. Each public delegate calls a factory, and each factory
 * calls the private constructor with a different Function value. The constructor checks that the
 * first token matches one of two names for that test. It then parses one numeric argument and
 * emits a call to a static double predicate, so the result type is Bool. Parse failures are
 * recorded on the expression itself, while exceptions become a null result in the factory.
 */
using System;
using System.Linq.Expressions;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace Logos
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506")]
    public sealed class MathPStatement : LogoExpression
    {
        /// <summary>
        /// Name hash codes are computed once, when the type is initialised. Each test has two
        /// accepted names, and the constructor accepts a first token whose Hash equals either one
        /// of the pair.
        /// </summary>
        private readonly static int hashValidP = Expressions.MathNames.VALIDNUMP.GetHashCode(),
                                    hashValidP1 = Expressions.MathNames.VALIDNUMP1.GetHashCode(),

                                    hashNaNP = Expressions.MathNames.NANP.GetHashCode(),
                                    hashNaNP1 = Expressions.MathNames.NANP1.GetHashCode(),

                                    hashInfP = Expressions.MathNames.INFP.GetHashCode(),
                                    hashInfP1 = Expressions.MathNames.INFP1.GetHashCode(),

                                    hashInfPlusP = Expressions.MathNames.POSINFP.GetHashCode(),
                                    hashInfPlusP1 = Expressions.MathNames.POSINFP1.GetHashCode(),

                                    hashInfMinusP = Expressions.MathNames.NEGINFP.GetHashCode(),
                                    hashInfMinusP1 = Expressions.MathNames.NEGINFP1.GetHashCode();

        /// <summary>
        /// Chooses which name pair the constructor matches and which double predicate it emits.
        /// </summary>
        private enum Function
        {
            IsValid,
            IsNaN,
            IsInf,
            IsPosInf,
            IsNegInf
        }

        /// <summary>
        /// An exception while parsing turns into a null result. ParserStopped is written to the
        /// shared buffer only if the buffer is present and still correct, so any error recorded
        /// earlier is kept. The four factories below follow the same pattern.
        /// </summary>
        private static MathPStatement GetValidImplementation(TokenQueue scan, Parser parent,
                                                ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new MathPStatement(scan, parent, wExpr, Function.IsValid);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private static MathPStatement GetNaNImplementation(TokenQueue scan, Parser parent,
                                                ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new MathPStatement(scan, parent, wExpr, Function.IsNaN);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private static MathPStatement GetInfImplementation(TokenQueue scan, Parser parent,
                                                ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new MathPStatement(scan, parent, wExpr, Function.IsInf);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private static MathPStatement GetPosInfImplementation(TokenQueue scan, Parser parent,
                                                ParameterExpression wExpr, bool enclosed)
                {
            try
            {
                return new MathPStatement(scan, parent, wExpr, Function.IsPosInf);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private static MathPStatement GetNegInfImplementation(TokenQueue scan, Parser parent,
                                                ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new MathPStatement(scan, parent, wExpr, Function.IsNegInf);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        /// <summary>
        /// These public delegates are how callers reach the factories. They are static fields that
        /// are not readonly, so assigning one of them replaces that factory for every caller.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression,
                           bool, LogoExpression> GetValid = GetValidImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression,
                           bool, LogoExpression> GetNaN = GetNaNImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression,
                           bool, LogoExpression> GetInf = GetInfImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression,
                           bool, LogoExpression> GetPosInf = GetPosInfImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression,
                           bool, LogoExpression> GetNegInf = GetNegInfImplementation;

        private MathPStatement(TokenQueue scan, Parser parent,
                                               ParameterExpression wExpr, Function f)
            : base(scan, parent, ReturnType.Null)
        {
            Class = LogoExpression.UiClass.Primitive;

            // These are filled by the switch. IsValid leaves fnName empty because it calls IsNaN
            // and IsInfinity directly when the tree is built below.
            int hash1 = 0, hash2 = 0;
            string fnName = string.Empty;

            switch (f)
            {
                case Function.IsValid:
                    Name = Expressions.MathNames.VALIDNUMP;

                    hash1 = hashValidP;
                    hash2 = hashValidP1;
                    break;
                case Function.IsNaN:
                    Name = Expressions.MathNames.NANP;
                    hash1 = hashNaNP;
                    hash2 = hashNaNP1;
                    fnName = "IsNaN";
                    break;
                case Function.IsInf:
                    Name = Expressions.MathNames.INFP;
                    hash1 = hashInfP;
                    hash2 = hashInfP1;
                    fnName = "IsInfinity";
                    break;
                case Function.IsPosInf:
                    Name = Expressions.MathNames.POSINFP;
                    hash1 = hashInfPlusP;
                    hash2 = hashInfPlusP1;
                    fnName = "IsPositiveInfinity";
                    break;
                case Function.IsNegInf:
                    Name = Expressions.MathNames.NEGINFP;
                    hash1 = hashInfMinusP;
                    hash2 = hashInfMinusP1;
                    fnName = "IsNegativeInfinity";
                    break;
                default:
                    break;
            }

            // FirstToken is read only after this call, so the name check depends on it running
            // first.
            ParseFirstToken();

            if (FirstToken.Hash == hash1 || FirstToken.Hash == hash2)
            {
                var arg = ParseArgExpression(mainInputScan, this, wExpr,
                                             false, CancellationToken.None, FnCallMode.Call, "arg");

                // A null argument means nothing could be parsed as an argument, which is reported
                // as a format error.
                if (arg == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                // The span end and the child list are updated before the type check. A rejected
                // argument is therefore still part of this expression's span and children.
                LastToken = arg.LastToken;
                subexprList.Add(arg);

                // An argument that is wrong or not numeric makes this statement incorrect without
                // adding a new Error message.
                if (!arg.IsCorrect || !IsNumValue(arg))
                {
                    IsCorrect = false;
                    return;
                }

                // The argument is the only child, so its RepCounting flag is copied as is.
                RepCounting = arg.RepCounting;

                var e = ParseNumValue(arg, wExpr);

                if (f == Function.IsValid)
                {
                    // The argument value is stored in a local so it is evaluated once, even though
                    // two predicates test it. For example, 2.0 gives false || false, so the result
                    // is true. NaN makes the first test true, so the result is false, and -∞ makes
                    // IsInfinity true, so the result is also false.
                    var num = Expression.Variable(typeof(double), "num");

                    expression = Expression.Block(typeof(bool), new ParameterExpression[] { num },
                        Expression.Assign(num, e),
                        Expression.Not(Expression.OrElse(
                            Expression.Call(typeof(double).GetMethod("IsNaN", new Type[] { typeof(double) }), num),
                            Expression.Call(typeof(double).GetMethod("IsInfinity", new Type[] { typeof(double) }), num))));
                }
                else
                {
                    // The other three tests map by reflection to the double method of that name.
                    // For example, IsPosInf given -∞ returns false, and IsInf given -∞ returns
                    // true.
                    expression = Expression.Call(typeof(double).GetMethod(fnName, new Type[] { typeof(double) }), e);
                }

                RunType = ReturnType.Bool;
                End = LastToken;
                return;
            }

            // The first token matched neither name for the chosen test.
            Error = ParserMessages.UnexpectedToken;
        }
    }
}
