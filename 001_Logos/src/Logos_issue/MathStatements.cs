/*
 * Three parsers for the Logo math operators sign, sum and difference turn tokens into LINQ
 * expression trees that yield a double. Each class has a static Get delegate that wraps its
 * private constructor: any exception is caught, recorded on the queue's buffer, and turned into a
 * null result. Each constructor reads the first token and checks its hash against the operator
 * name. It then parses numeric arguments from mainInputScan and adds each one to subexprList. When
 * all arguments are constant, the result is folded into a constant during parsing; otherwise a
 * Call, Add or Subtract node is built over ParseNumValue of each argument.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;

namespace Logos
{
    /// <summary>
    /// Represents the parsing of the 'sign' math operator
    /// </summary>
    public sealed class SignStatement : LogoExpression
    {
        /// <summary>
        /// Get is a public static field that points at GetImplementation by default, so callers
        /// reach this parser through a delegate with the shared four-argument shape.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        /// <summary>
        /// Computed once and compared with FirstToken.Hash, so the operator is recognised by hash
        /// equality alone.
        /// </summary>
        static readonly int hashSign = Expressions.MathNames.SIGN.GetHashCode();

        /// <summary>
        /// The explicit double parameter type picks one overload out of Math.Sign's several;
        /// looking it up by name alone would be ambiguous.
        /// </summary>
        static readonly MethodInfo m_Sign = typeof(Math).GetMethod("Sign", new Type[] { typeof(double) });

        static SignStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new SignStatement(scan, parent, wExpr);
            }
            catch (Exception)
            {
                // Only a buffer that is still marked correct gets ParserStopped, so an earlier,
                // more specific error is not overwritten.
                if ((scan.Buffer != null) && (scan.Buffer.IsCorrect == true))
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private SignStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = Expressions.MathNames.SIGN;

            // Must run before FirstToken is read below.
            ParseFirstToken();

            if (FirstToken.Hash == SignStatement.hashSign)
            {
                // The enclosed flag is ignored for sign; exactly one argument is parsed.
                var arg = ParseArgExpression(mainInputScan, this, wExpr, false, new CancellationToken(), FnCallMode.Call, "arg");
                if(arg == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                // The node's last token comes from the argument, so End covers the whole call.
                LastToken= arg.LastToken;
                subexprList.Add(arg);

                // The argument is already in subexprList when this check fails; this node is
                // marked incorrect without setting an Error of its own.
                if (arg.IsCorrect == false || IsNumValue(arg) == false)
                {
                    IsCorrect = false;
                    return;
                }

                // Propagates the argument's RepCounting flag to this node.
                RepCounting = arg.RepCounting;

                if (arg.IsConstant)
                {
                    double x;
                    if (ParseNumConst(arg,out x) == false)
                    {
                        IsCorrect = false;
                        return;
                    }
                    // Math.Sign returns an int, for example -1 for -3.5, which is stored as -1.0.
                    ConstValue = (double)Math.Sign(x);
                    expression = Expression.Constant(ConstValue, typeof(double));
                    IsConstant = true;
                }
                else
                {
                    // Convert is needed because Math.Sign returns int while this node must produce
                    // a double.
                    expression = Expression.Convert(Expression.Call(m_Sign, ParseNumValue(arg, wExpr)), typeof(double));
                }

                RunType = ReturnType.Double;
                End = LastToken;
            }

            else
                Error = ParserMessages.UnexpectedToken;
        }
    }
    
    /// <summary>
    /// Represents the parsing of the 'sum' math operator
    /// </summary>
    public sealed class SumStatement : LogoExpression
    {
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        static readonly int hashSum = Expressions.MathNames.SUM.GetHashCode();

        static SumStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new SumStatement(scan, parent, wExpr, enclosed);
            }
            catch (Exception)
            {
                if ((scan.Buffer != null) && (scan.Buffer.IsCorrect == true))
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        /// <summary>
        /// Unlike sign and difference, sum uses enclosed to decide whether it accepts more than two
        /// operands.
        /// </summary>
        private SumStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr,bool enclosed)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = Expressions.MathNames.SUM;

            ParseFirstToken();

            if (FirstToken.Hash == SumStatement.hashSum)
            {
                var arg1 = ParseArgExpression(mainInputScan, this, wExpr, false, new CancellationToken(), FnCallMode.Call, "arg");
                if (arg1 == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                // Added before validation, so a faulty operand is still recorded among the
                // subexpressions.
                subexprList.Add(arg1);

                if (arg1.IsCorrect == false || IsNumValue(arg1) == false)
                {
                    IsCorrect = false;
                    return;
                }

                var arg2 = ParseArgExpression(mainInputScan, this, wExpr, false, new CancellationToken(), FnCallMode.Call, "arg");
                if (arg2 == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                LastToken = arg2.LastToken;
                subexprList.Add(arg2);

                if (arg2.IsCorrect == false || IsNumValue(arg2) == false)
                {
                    IsCorrect = false;
                    return;
                }

                // True if either operand uses RepCounting.
                RepCounting = arg1.RepCounting || arg2.RepCounting;

                if (arg1.IsConstant && arg2.IsConstant)
                {
                    double x1, x2;
                    if (ParseNumConst(arg1,out x1) == false || ParseNumConst(arg2,out x2) == false)
                    {
                        IsCorrect = false;
                        return;
                    }
                    // Folded at parse time, for example sum 2 3 gives the constant 5.0.
                    ConstValue = x1 + x2;
                    // ConstValue holds a double here, so the constant node is typed double.
                    expression = Expression.Constant(ConstValue);
                    IsConstant = true;
                }
                else
                {
                    expression = Expression.Add(ParseNumValue(arg1, wExpr), ParseNumValue(arg2, wExpr));
                }

                // When enclosed is true, further operands are parsed until mainInputScan is empty;
                // otherwise sum takes exactly two.
                if(enclosed)
                    while(mainInputScan.Count > 0)
                    {
                        var arg = ParseArgExpression(mainInputScan, this, wExpr, false, new CancellationToken(), FnCallMode.Call, "arg");
                        if (arg == null)
                        {
                            Error = ParserMessages.ExprFormat;
                            return;
                        }
                        LastToken = arg.LastToken;

                        subexprList.Add(arg);
                        if (arg.IsCorrect == false || IsNumValue(arg) == false)
                        {
                            IsCorrect = false;
                            return;
                        }
                        // Once any operand uses RepCounting, the flag stays set.
                        RepCounting |= arg.RepCounting;
                        // Folding continues only while every operand so far is constant. For sum 1
                        // 2 x 4 with enclosed set, 1 and 2 fold to 3. Then Add(3, x) is built, and
                        // the 4 becomes Add(Add(3, x), 4) rather than being folded.
                        if(IsConstant && arg.IsConstant)
                        {
                            double x;
                            if(ParseNumConst(arg,out x) == false)
                            {
                                IsCorrect = false;
                                return;
                            }
                            ConstValue = (double)ConstValue + x;
                            expression = Expression.Constant(ConstValue);
                        }
                        else
                        {
                            // Wrapping the existing tree nests the additions left to right;
                            // IsConstant is cleared so later constants are not folded into a
                            // non-constant tree.
                            expression = Expression.Add(expression,ParseNumValue(arg, wExpr));
                            IsConstant = false;
                        }
                    }

                // RunType and End are set only when every operand parsed correctly.
                RunType = ReturnType.Double;
                End = LastToken;
            }

            else
                Error = ParserMessages.UnexpectedToken;
        }
    }

    /// <summary>
    /// Represents the parsing of the 'difference' math operator
    /// </summary>
    public sealed class DiffStatement : LogoExpression
    {
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        static readonly int hashDiff = Expressions.MathNames.DIFFERENCE.GetHashCode();

        static DiffStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                // No enclosed flag is passed, so difference always takes exactly two operands.
                return new DiffStatement(scan, parent, wExpr);
            }
            catch (Exception)
            {
                if ((scan.Buffer != null) && (scan.Buffer.IsCorrect == true))
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private DiffStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = Expressions.MathNames.DIFFERENCE;

            ParseFirstToken();

            if (FirstToken.Hash == DiffStatement.hashDiff)
            {
                var arg1 = ParseArgExpression(mainInputScan, this, wExpr, false, new CancellationToken(), FnCallMode.Call, "arg");
                if (arg1 == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                subexprList.Add(arg1);

                if (arg1.IsCorrect == false || IsNumValue(arg1) == false)
                {
                    IsCorrect = false;
                    return;
                }

                var arg2 = ParseArgExpression(mainInputScan, this, wExpr, false, new CancellationToken(), FnCallMode.Call, "arg");
                if (arg2 == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                // End will span up to the second operand.
                LastToken = arg2.LastToken;
                
                subexprList.Add(arg2);

                if (arg2.IsCorrect == false || IsNumValue(arg2) == false)
                {
                    IsCorrect = false;
                    return;
                }

                RepCounting = arg1.RepCounting || arg2.RepCounting;

                if (arg1.IsConstant && arg2.IsConstant)
                {
                    double x1, x2;
                    if (ParseNumConst(arg1,out x1) == false || ParseNumConst(arg2,out x2) == false)
                    {
                        IsCorrect = false;
                        return;
                    }
                    // Operand order matters: difference 7 2 gives 5.0, while difference 2 7 gives
                    // -3.0.
                    ConstValue = x1 - x2;
                    expression = Expression.Constant(ConstValue);
                    IsConstant = true;
                }
                else
                {
                    // Computed at run time as first minus second, each converted through
                    // ParseNumValue.
                    expression = Expression.Subtract(ParseNumValue(arg1, wExpr), ParseNumValue(arg2, wExpr));
                }

                RunType = ReturnType.Double;
                End = LastToken;
            }

            else
                Error = ParserMessages.UnexpectedToken;
        }
    }
}
