using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using Logos.Expressions;

namespace Logos
{
    /// <summary>
    /// Parses the square-root primitive: it checks the keyword, reads one numeric argument, and
    /// produces either a folded double constant or an expression tree that takes the square root at
    /// run time.
    /// </summary>
    public sealed class SqrtStatement : LogoExpression
    {
        /// <summary>
        /// The hash of the keyword name, compared with the first token's Hash to confirm that the
        /// construct really starts with the square-root keyword.
        /// </summary>
        private static readonly int hashSqrt = MathNames.SQRT.GetHashCode();

        /// <summary>
        /// Public so that PowerStatement can reuse it for an exponent of 0.5, which it turns into a
        /// plain square-root call.
        /// </summary>
        public static readonly MethodInfo m_Sqrt = typeof(Math).GetMethod("Sqrt", new Type[] { typeof(double) });

        /// <summary>
        /// Entry delegate with the shared parser signature; the enclosed flag is accepted but not
        /// used by this construct.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        /// <summary>
        /// Wraps the constructor so that any exception during parsing returns null instead of
        /// propagating. The buffer is marked ParserStopped only if it has no error yet, so an
        /// earlier, more specific message is not overwritten.
        /// </summary>
        static SqrtStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new SqrtStatement(scan, parent, wExpr);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        SqrtStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = MathNames.SQRT;


            // Reads the leading token into FirstToken; everything after it depends on that token
            // matching the keyword hash.
            ParseFirstToken();

            if (FirstToken.Hash == hashSqrt)
            {
                var arg = ParseArgExpression(mainInputScan, this, wExpr);

                // A null argument means nothing parseable followed the keyword, so a format error
                // is recorded on this node itself.
                if (arg == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                // LastToken is taken from the argument before validation so that the node's span
                // covers the argument even when the argument fails.
                LastToken = arg.LastToken;

                subexprList.Add(arg);

                // A faulty or non-numeric argument only clears IsCorrect and sets no message of
                // its own.
                if (!arg.IsCorrect || !IsNumValue(arg))
                {
                    IsCorrect = false;
                    return;
                }

                // Inherits the argument's RepCounting flag unchanged.
                RepCounting = arg.RepCounting;

                // static arg value can be processed on parsing level
                if (arg.IsConstant)
                {
                    double argv;
                    // ParseNumConst extracts the folded double; if that fails, the node is marked
                    // incorrect without a new message.
                    if (!ParseNumConst(arg, out argv))
                    {
                        IsCorrect = false;
                        return;
                    }

                    // With Inf/NaN disallowed, a negative constant is rejected at parse time, for
                    // example sqrt of -4. With Inf/NaN allowed, Math.Sqrt(-4) simply folds to NaN.
                    if (!Configuration.AllowInfNaN && argv < 0)
                    {
                        Error = ParserMessages.ExpectedNonNegative;
                        return;
                    }

                    ConstValue = Math.Sqrt(argv);

                    // The folded result replaces the whole subtree, so nothing is evaluated at run
                    // time and IsConstant lets enclosing expressions fold further.
                    expression = Expression.Constant(ConstValue, typeof(double));
                    IsConstant = true;
                }
                else
                {
                    // Inf/-Inf/NaN are all accepted
                    if (Configuration.AllowInfNaN)
                        expression = Expression.Call(m_Sqrt, ParseNumValue(arg, wExpr));
                    else
                    {
                        // A block-local variable holds the argument so it is evaluated once; the
                        // block's value is this variable after the conditional. A NaN argument
                        // fails the >= 0 test and takes the error branch. The error branch stores
                        // the message in the workspace, then throws a LogoRunException that spans
                        // the argument's tokens and carries the message read back from the
                        // workspace.
                        var varval = Expression.Variable(typeof(double), "val");

                        expression = Expression.Block(typeof(double), new ParameterExpression[] { varval },
                            Expression.Assign(varval, ParseNumValue(arg, wExpr)),
                            Expression.IfThenElse(
                                Expression.GreaterThanOrEqual(varval, Expression.Constant(0.0, typeof(double))),
                                Expression.Assign(varval, Expression.Call(m_Sqrt, varval)),
                                Expression.Block(
                                    Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(ParserMessages.ExpectedNonNegative, typeof(string))),
                                    Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(arg.FirstToken, typeof(Token)), Expression.Constant(arg.LastToken, typeof(Token)), Expression.Call(wExpr, Workspace.m_getError))))),
                            varval);
                    }
                }

                // RunType is set only on the successful paths; every early return above leaves it
                // at the Null passed to the base constructor.
                RunType = ReturnType.Double;

                End = LastToken;
            }
            else
            {
                // The first token was not this construct's keyword.
                Error = ParserMessages.UnexpectedToken;
            }
        }
    }

    /// <summary>
    /// Parses exponentiation, either as the two-argument power primitive or from an already-parsed
    /// infix "a^b" node. Both forms feed their two operands to PreparePower, which folds or
    /// specialises the result.
    /// </summary>
    public sealed class PowerStatement : LogoExpression
    {
        /// <summary>
        /// Records which syntax produced the node; ToString uses it to print either "a^b" or the
        /// base function form.
        /// </summary>
        private enum Mode { Function, PowInfix };

        /// <summary>
        /// The infix operator text, also used by ToString to rebuild the infix form.
        /// </summary>
        public static readonly string PowSymbol = "^";

        public static readonly int PowSymbolHash = PowSymbol.GetHashCode();

        readonly Mode mode;

        private static readonly int hashPower = MathNames.POWER.GetHashCode();

        private static readonly MethodInfo m_Pow = typeof(Math).GetMethod("Pow", new Type[] { typeof(double), typeof(double) });

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        static PowerStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new PowerStatement(scan, parent, wExpr);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        /// <summary>
        /// Builds a power node from an infix node by adopting its operands, token span and
        /// RepCounting. No parsing happens here. PreparePower reads subexprList[0] and [1], so the
        /// infix node has to supply both operands.
        /// </summary>
        public PowerStatement(TokenQueue scan, InfixStatement powInfix, ParameterExpression wExpr) : base(scan, powInfix.Parent, ReturnType.Null)
        {
            Name = MathNames.POWER;

            mode = Mode.PowInfix;

            subexprList.AddRange(powInfix.Subexpr);

            FirstToken = powInfix.FirstToken;
            Begin = powInfix.Begin;
            LastToken = powInfix.LastToken;
            End = powInfix.End;
            RepCounting = powInfix.RepCounting;

            if (!PreparePower(wExpr))
            {
                IsCorrect = false;
                return;
            }

            RunType = ReturnType.Double;
        }

        /// <summary>
        /// Function form: the keyword followed by base and exponent, each parsed and validated in
        /// order before PreparePower runs.
        /// </summary>
        PowerStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr) : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = MathNames.POWER;

            mode = Mode.Function;

            ParseFirstToken();

            if (FirstToken.Hash == hashPower)
            {
                var arg0 = ParseArgExpression(mainInputScan, this, wExpr);

                if (arg0 == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                subexprList.Add(arg0);

                if (!arg0.IsCorrect || !IsNumValue(arg0))
                {
                    IsCorrect = false;
                    return;
                }

                // The exponent is parsed only after the base has been accepted; a failing base
                // returns before the exponent is read.
                var arg1 = ParseArgExpression(mainInputScan, this, wExpr);

                if (arg1 == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                LastToken = arg1.LastToken;

                subexprList.Add(arg1);

                if (!arg1.IsCorrect || !IsNumValue(arg1))
                {
                    IsCorrect = false;
                    return;
                }

                // The node has RepCounting if either operand has it.
                RepCounting = arg0.RepCounting || arg1.RepCounting;

                if (!PreparePower(wExpr))
                {
                    IsCorrect = false;
                    return;
                }

                RunType = ReturnType.Double;

                End = LastToken;
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }

        /// <summary>
        /// Chooses how to compute base^exponent from which operands are constant. Both constant:
        /// fold now. Only the exponent constant: emit a specialised tree. Otherwise: a general
        /// Math.Pow call, guarded at run time unless Inf/NaN are allowed. It returns false only
        /// when a constant cannot be read or a constant case is rejected.
        /// </summary>
        private bool PreparePower(ParameterExpression wExpr)
        {
            var arg1 = subexprList[0];
            var arg2 = subexprList[1];

            // static args values can be processed on parsing level
            if (arg1.IsConstant && arg2.IsConstant)
            {
                double b, e;
                if (!ParseNumConst(arg1, out b) || !ParseNumConst(arg2, out e)) return false;

                if (b >= 0) ConstValue = Math.Pow(b, e);
                else
                {
                    // A negative base with a fractional exponent would give NaN, so it is rejected
                    // when Inf/NaN are disallowed. Example: b = -2, e = 2.5 gives 2.5 - 2 = 0.5,
                    // which is an error on the exponent. With e = -3 the difference is 0, and the
                    // result folds to Math.Pow(-2, -3) = -0.125.
                    if (!Configuration.AllowInfNaN && (e - (int)e) != 0)
                    {
                        arg2.Error = ParserMessages.ExpectedInteger;
                        return false;
                    }
                    else ConstValue = Math.Pow(b, e);
                }

                expression = Expression.Constant(ConstValue, typeof(double));
                IsConstant = true;
            }
            else
            {
                // The base is dynamic and the exponent is known, so small integer exponents become
                // multiplications. The base is stored in v1 so it is evaluated once.
                if (!arg1.IsConstant && arg2.IsConstant)
                {
                    var varval = Expression.Variable(typeof(double), "v1");

                    double exponent;
                    if (!ParseNumConst(arg2, out exponent)) return false;

                    if (exponent == 2)
                    {
                        expression = Expression.Block(typeof(double), new ParameterExpression[] { varval }, Expression.Assign(varval, ParseNumValue(arg1, wExpr)), Expression.Multiply(varval, varval));
                    }
                    else if (exponent == 3)
                    {
                        expression = Expression.Block(typeof(double), new ParameterExpression[] { varval }, Expression.Assign(varval, ParseNumValue(arg1, wExpr)), Expression.Multiply(varval, Expression.Multiply(varval, varval)));
                    }
                    else if (exponent == 4)
                    {
                        // Exponent 4 squares v1 in place and then squares it again: x = 3 gives 9,
                        // then 81.
                        expression = Expression.Block(typeof(double), new ParameterExpression[] { varval }, Expression.Assign(varval, ParseNumValue(arg1, wExpr)), Expression.Assign(varval, Expression.Multiply(varval, varval)), Expression.Multiply(varval, varval));
                    }
                    else if (exponent == 0)
                    {
                        // Any base to the power 0 folds to 1.0. The base expression is left out of
                        // the tree entirely, so it is never evaluated at run time.
                        ConstValue = 1.0;
                        IsConstant = true;
                        expression = Expression.Constant(1.0, typeof(double));
                    }
                    else if (exponent == -1)
                    {
                        // Exponent -1 is a division; a zero base gives an infinity from
                        // floating-point division without any check.
                        expression = Expression.Divide(Expression.Constant(1.0, typeof(double)), ParseNumValue(arg1, wExpr));
                    }
                    else if (exponent == 0.5 && Configuration.AllowInfNaN)
                    {
                        // The 0.5 shortcut is taken only when Inf/NaN are allowed, because a
                        // negative base then yields NaN without error. Otherwise 0.5 falls through
                        // to the guarded branch below.
                        expression = Expression.Call(SqrtStatement.m_Sqrt, ParseNumValue(arg1, wExpr));
                    }
                    else if (Configuration.AllowInfNaN || exponent - (int)exponent == 0)
                    {
                        expression = Expression.Call(m_Pow, ParseNumValue(arg1, wExpr), Expression.Constant(exponent, typeof(double)));
                    }
                    else
                    {
                        // A fractional constant exponent with Inf/NaN disallowed: a non-negative
                        // base uses Math.Pow; any other base, NaN included, raises ExpectedInteger
                        // at run time, reported against the exponent's tokens.
                        expression = Expression.Block(typeof(double), new ParameterExpression[] { varval },
                                Expression.Assign(varval, ParseNumValue(arg1, wExpr)),
                                Expression.IfThenElse(
                                    Expression.GreaterThanOrEqual(varval, Expression.Constant(0.0, typeof(double))),
                                    Expression.Assign(varval, Expression.Call(m_Pow, varval, Expression.Constant(exponent, typeof(double)))),
                                    Expression.Block(
                                        Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(ParserMessages.ExpectedInteger, typeof(string))),
                                        Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(arg2.FirstToken, typeof(Token)), Expression.Constant(arg2.LastToken, typeof(Token)), Expression.Call(wExpr, Workspace.m_getError))))),
                                varval);
                    }
                }
                else
                {
                    // Inf/-Inf/NaN are all accepted
                    if (Configuration.AllowInfNaN)
                        expression = Expression.Call(m_Pow, ParseNumValue(arg1, wExpr), ParseNumValue(arg2, wExpr));
                    else
                    {
                        // Both operands are dynamic, or only the base is constant. Each operand is
                        // evaluated once into its own variable. The exponent's integrality is
                        // tested by converting to int and back. A base below zero with, for
                        // example, exponent 1.5 gives 1.5 - 1 = 0.5, so the code raises the
                        // ExpectedInteger runtime error. With exponent 2 the difference is 0 and
                        // Math.Pow runs.
                        var varval1 = Expression.Variable(typeof(double), "v1");
                        var varval2 = Expression.Variable(typeof(double), "v2");
                        var varres  = Expression.Variable(typeof(double));

                        expression = Expression.Block(typeof(double), new ParameterExpression[] { varval1, varval2, varres },
                            Expression.Assign(varval1, ParseNumValue(arg1, wExpr)),
                            Expression.Assign(varval2, ParseNumValue(arg2, wExpr)),
                            Expression.IfThenElse(
                                Expression.GreaterThanOrEqual(varval1, Expression.Constant(0.0, typeof(double))),
                                Expression.Assign(varres, Expression.Call(m_Pow, varval1, varval2)),
                                Expression.IfThenElse(
                                    Expression.Equal(Expression.Subtract(varval2, Expression.Convert(Expression.Convert(varval2, typeof(int)), typeof(double))), Expression.Constant(0.0, typeof(double))),
                                    Expression.Assign(varres, Expression.Call(m_Pow, varval1, varval2)),
                                    Expression.Block(
                                        Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(ParserMessages.ExpectedInteger, typeof(string))),
                                        Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(arg2.FirstToken, typeof(Token)), Expression.Constant(arg2.LastToken, typeof(Token)), Expression.Call(wExpr, Workspace.m_getError)))))),
                            varres);
                    }
                }
            }

            return true;
        }

        public override string ToString()
        {
            if (mode == Mode.PowInfix)
            {
                string res;
                // With anything other than exactly two operands, the node prints as a
                // parenthesised error marker instead of the infix form.
                if (subexprList.Count == 2) res = subexprList[0].ToString() + PowSymbol + subexprList[1].ToString();
                else return '(' + ParserMessages.ErrorStatement + ')';

                // Parentheses are added only when the node was written enclosed in the source.
                if (!IsEnclosed) return res;
                else return '(' + res + ')';
            }

            return base.ToString();
        }
    }

    /// <summary>
    /// Parses the exponential primitive on one numeric argument, folding it to a constant when the
    /// argument is constant and otherwise emitting a Math.Exp call.
    /// </summary>
    public sealed class ExpStatement : LogoExpression
    {
        private static readonly int hashExp = MathNames.EXP.GetHashCode();

        private static readonly MethodInfo m_Exp = typeof(Math).GetMethod("Exp", new Type[] { typeof(double) });

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        static ExpStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new ExpStatement(scan, parent, wExpr);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        /// <summary>
        /// Follows the same keyword check, argument parse and validation sequence as the
        /// square-root primitive, but with no domain check, because Math.Exp accepts every double.
        /// </summary>
        ExpStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr) : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = MathNames.EXP;


            ParseFirstToken();

            if (FirstToken.Hash == hashExp)
            {
                var arg = ParseArgExpression(mainInputScan, this, wExpr);

                if (arg == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                LastToken = arg.LastToken;

                subexprList.Add(arg);

                if (!arg.IsCorrect || !IsNumValue(arg))
                {
                    IsCorrect = false;
                    return;
                }

                RepCounting = arg.RepCounting;

                // static arg value can be processed on parsing level
                if (arg.IsConstant)
                {
                    double argv;
                    if (!ParseNumConst(arg, out argv))
                    {
                        IsCorrect = false;
                        return;
                    }

                    // Folding uses Math.Exp directly, so a large argument such as 1000 folds to
                    // positive infinity whatever the Inf/NaN setting.
                    ConstValue = Math.Exp(argv);

                    expression = Expression.Constant(ConstValue, typeof(double));
                    IsConstant = true;
                }
                else
                {
                    // The runtime path has no guard; the argument is passed straight to Math.Exp.
                    expression = Expression.Call(m_Exp, ParseNumValue(arg, wExpr));
                }

                RunType = ReturnType.Double;

                End = LastToken;
            }
            else
            {
                // The first token was not the exponential keyword.
                Error = ParserMessages.UnexpectedToken;
            }
        }
    }
}
