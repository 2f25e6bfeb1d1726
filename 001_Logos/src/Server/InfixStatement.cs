/*
 * Parses one prefix or infix operator application and turns it into a LINQ expression tree node.
 * The entry delegate Get constructs an InfixStatement. The constructor takes the operator token
 * from the scan queue, parses the right operand while the operator's priority is pushed, and then
 * dispatches on the token's hash to a ParseBinary or ParseUnary handler. Each handler checks
 * operand types, folds the result into ConstValue when both sides are constants, and otherwise
 * builds an Expression that runs against the workspace parameter wExpr. Power and reference
 * operators are only validated here; Get then replaces the node with a PowerStatement or
 * ItemStatement.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
namespace Logos
{
    /// <summary>
    /// A node for one operator application. For the binary form, subexprList holds the left operand
    /// and then the right one; for the prefix form it holds only the operand.
    /// </summary>
    public sealed class InfixStatement : LogoExpression
    {
        /// <summary>
        /// The constructor's dispatch compares Symbol.Hash against these values. A token is
        /// recognised as an operator only when its hash equals one of them, so these strings set
        /// the accepted spellings.
        /// </summary>
        static readonly int hashPlus = "+".GetHashCode();
        static readonly int hashMinus = "-".GetHashCode();
        static readonly int hashStar = "*".GetHashCode();
        static readonly int hashDiv = "/".GetHashCode();
        static readonly int hashMod = "%".GetHashCode();
        /// <summary>
        /// Taken from PowerStatement, so the dispatch here and the prototype check in
        /// GetImplementation test the same value.
        /// </summary>
        static readonly int hashPow = PowerStatement.PowSymbolHash;
        static readonly int hashBitAnd = "&".GetHashCode();
        static readonly int hashBitOr = "|".GetHashCode();
        static readonly int hashLess = "<".GetHashCode();
        static readonly int hashLessEq = "<=".GetHashCode();
        static readonly int hashGt = ">".GetHashCode();
        static readonly int hashGtEq = ">=".GetHashCode();
        /// <summary>
        /// Equality is a single '='; the ':=' spelling below is assignment.
        /// </summary>
        static readonly int hashEq = "=".GetHashCode();
        /// <summary>
        /// Not-equal is spelled '&lt;&gt;'. A '!' token on its own is the prefix logical not.
        /// </summary>
        static readonly int hashNotEq = "<>".GetHashCode();
        static readonly int hashNot = "!".GetHashCode();
        static readonly int hashAnd = "&&".GetHashCode();
        static readonly int hashOr = "||".GetHashCode();
        static readonly int hashAssign = ":=".GetHashCode();
        static readonly int hashPlusAssign = "+=".GetHashCode();
        static readonly int hashMinusAssign = "-=".GetHashCode();
        static readonly int hashMulAssign = "*=".GetHashCode();
        static readonly int hashDivAssign = "/=".GetHashCode();
        /// <summary>
        /// The dispatch maps '&amp;=' to Mul|Bitwise and '|=' to Add|Bitwise, and
        /// ParseBinaryMathInPlace turns those pairs into integer and/or.
        /// </summary>
        static readonly int hashAndAssign = "&=".GetHashCode();
        static readonly int hashOrAssign = "|=".GetHashCode();
        /// <summary>
        /// Shared with ItemStatement for the same reason as hashPow.
        /// </summary>
        static readonly int hashRef = ItemStatement.RefSymbolHash;
        static readonly int hashAt = "@".GetHashCode();

        /// <summary>
        /// The operator token taken from the scan buffer at construction. Its Hash drives the
        /// dispatch, and its CodeLower feeds the priority lookup and ToString.
        /// </summary>
        public Token Symbol { get; private set; }
        /// <summary>
        /// True when a left operand was supplied, meaning the operator is used infix rather than as
        /// a prefix.
        /// </summary>
        private bool binary;
        /// <summary>
        /// Set only by ParseBinaryPower and ParseBinaryRef, after they validate the operands. It
        /// tells GetImplementation to wrap this node in a replacement statement instead of
        /// returning it.
        /// </summary>
        private bool prototype;

        /// <summary>
        /// A public, writable delegate, so callers run whatever is stored here; that is
        /// GetImplementation unless it is reassigned. The arguments are the token queue, the parent
        /// parser, the left operand already parsed (null for prefix use) and the workspace
        /// parameter of the tree.
        /// </summary>
        public static Func<TokenQueue, Parser, LogoExpression, ParameterExpression, LogoExpression> Get = GetImplementation;
		/// <summary>
		/// Returns one of three things: this node, a replacement node for the power and reference
		/// operators, or null when construction throws or a prototype symbol has no replacement.
		/// </summary>
		static LogoExpression GetImplementation(TokenQueue scan, Parser parent, LogoExpression lhe, ParameterExpression wExpr)
        {
			try
            {				
                // All operand parsing and type checking happen inside this constructor call. The
                // code below only decides which node to hand back.
                InfixStatement im = new InfixStatement(scan, parent, lhe, wExpr);
				if (im.prototype)
                {
                    // The replacement constructors receive this node, whose subexprList already
                    // holds both checked operands.
                    if (im.Symbol.Hash == ItemStatement.RefSymbolHash)
                    {
                        return new ItemStatement(scan, im, wExpr);
                    }
                    if (im.Symbol.Hash == PowerStatement.PowSymbolHash)
                    {
                        return new PowerStatement(scan, im, wExpr);
                    }
                    return null;
                }
                else
                {
                    // A non-prototype node is returned even when it is marked incorrect, so
                    // callers must check IsCorrect themselves.
                    return im;
                }
            }
            catch
            {
                // ParserStopped is recorded only if the buffer has no earlier error, so a more
                // specific message already set on the buffer is kept. The null result tells the
                // caller that no node was built.
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }
        
        /// <summary>
        /// Consumes the operator token and parses the right operand. It then fills expression,
        /// RunType and the constant fields through the matching handler. The node starts as
        /// ReturnType.Null and keeps that type wherever no handler sets another.
        /// </summary>
        private InfixStatement(TokenQueue scan, Parser parent, LogoExpression lhe, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
			// A generic name used in messages until the dispatch below replaces it with the
			// operator-specific name.
			Name = ParserMessages.InfixOperatorStatement;
            // BufferFront is called only when nothing is buffered, before FlushBuffer takes the
            // operator token.
            if (mainInputScan.Buffer == null)
                mainInputScan.BufferFront();
            Symbol = mainInputScan.FlushBuffer();
            // Only infix-class tokens are treated as operators. Any other token yields
            // UnexpectedToken, with the node spanning just that token.
            if (Symbol.Class == Token.TClass.Infix)
            {
                if (lhe != null)
                {
                    binary = true;
                    // The symbol's binary priority is pushed for the duration of the right-operand
                    // parse and popped right after it.
                    infixLevel.Push(Symbols.InfixPriority(Symbol.CodeLower));
                    // The node's span starts at the left operand's first token. LastToken moves to
                    // the right operand's end once that operand is parsed.
                    FirstToken = lhe.FirstToken;
                    LastToken = Symbol;
                    subexprList.Add(lhe);
                    // A faulty left operand stops construction here, before the right operand is
                    // parsed, with only lhe in subexprList.
                    if (!lhe.IsCorrect)
                    {
                        IsCorrect = false;
                        return;
                    }
                }
                else
                {
                    binary = false;
                    // Prefix use looks up its priority under a key made from 'u' and the symbol.
                    // This keeps the unary and binary forms of the same symbol, such as '-', on
                    // separate entries.
                    infixLevel.Push(Symbols.InfixPriority('u' + Symbol.CodeLower));
                    FirstToken = Symbol;
                    LastToken = Symbol;
                }
                // Begin is set before the right operand is parsed, so the child parse already sees
                // this node's start token.
                Begin = FirstToken;
                // The right operand is parsed with this node as its parent while the pushed
                // priority is in effect.
                LogoExpression rhe = ParseExpression(mainInputScan, this, wExpr);
                infixLevel.Pop();
                if (rhe == null)
                {
                    // With no right operand, the span stays on the operator token and the error is
                    // ExpectedRhValue.
                    LastToken = Symbol;
                    Error = ParserMessages.ExpectedRhValue;
                    return;
                }
                // A newline in the right-operand position is flagged on that operand. If that
                // clears its IsCorrect, the check below stops construction.
                if (rhe.RunType == ReturnType.Newline)
                {
                    rhe.Error = ParserMessages.UnexpectedEnd;
                }
                // From here on, the node spans from its first token to the end of the right
                // operand.
                LastToken = rhe.LastToken;
                // Both operands are now in subexprList, which ToString relies on to print the
                // binary form.
                subexprList.Add(rhe);
                if (!rhe.IsCorrect)
                {
                    IsCorrect = false;
                    return;
                }
                // Each branch sets the node's name and calls the binary or unary handler.
                // Operators without a prefix form report ExpectedLhValue when used with no left
                // operand; for example, '* 3' fails this way.
                int iSymHash = Symbol.Hash;
                // Math & similar operators
                if (iSymHash == hashPlus)
                {
                    // '+' and '-' are the only symbols that have both a binary and a unary
                    // handler.
                    Name = "op_plus";
                    if (binary)
                        ParseBinaryPlus(lhe, rhe, wExpr);
                    else
                        ParseUnaryPlus(rhe, wExpr);
                }
                else if (iSymHash == hashMinus)
                {
                    Name = "op_minus";
                    if (binary)
                        ParseBinaryMinus(lhe, rhe, wExpr);
                    else
                        ParseUnaryMinus(rhe, wExpr);
                }
                else if (iSymHash == hashStar)
                {
                    Name = "op_star";
                    if (binary)
                        ParseBinaryStar(lhe, rhe, wExpr);
                    else
                        Error = ParserMessages.ExpectedLhValue;
                }
                else if (iSymHash == hashDiv)
                {
                    Name = "op_div";
                    if (binary)
                        ParseBinaryDivision(lhe, rhe, wExpr);
                    else
                        Error = ParserMessages.ExpectedLhValue;
                }
                else if (iSymHash == hashMod)
                {
                    Name = "op_modulo";
                    if (binary)
                        ParseBinaryModuloFp(lhe, rhe, wExpr);
                    else
                        Error = ParserMessages.ExpectedLhValue;
                }
                else if (iSymHash == hashPow)
                {
                    Name = "op_power";
                    if (binary)
                        ParseBinaryPower(lhe, rhe, wExpr);
                    else
                        Error = ParserMessages.ExpectedLhValue;
                }
                // Binary operators
                else if (iSymHash == hashBitAnd)
                {
                    Name = "op_bitand";
                    if (binary)
                        ParseBinaryBitAnd(lhe, rhe, wExpr);
                    else
                        Error = ParserMessages.ExpectedLhValue;
                }
                else if (iSymHash == hashBitOr)
                {
                    Name = "op_bitor";
                    if (binary)
                        ParseBinaryBitOr(lhe, rhe, wExpr);
                    else
                        Error = ParserMessages.ExpectedLhValue;
                }
                else if (iSymHash == hashNot)
                {
                    // '!' is prefix only. When it has a left operand, the error is placed on that
                    // left operand as UnexpectedValue.
                    Name = "op_not";
                    if (!binary)
                        ParseUnaryNot(rhe, wExpr);
                    else
                    {
                        lhe.Error = ParserMessages.UnexpectedValue;
                        IsCorrect = false;
                    }
                }
                // Boolean expression operators
                else if (iSymHash == hashLess)
                {
                    Name = "op_less";
                    if (binary)
                        ParseBinaryLess(lhe, rhe, wExpr);
                    else
                        Error = ParserMessages.ExpectedLhValue;
                }
                else if (iSymHash == hashLessEq)
                {
                    Name = "op_lesseq";
                    if (binary)
                        ParseBinaryLessEqual(lhe, rhe, wExpr);
                    else
                        Error = ParserMessages.ExpectedLhValue;
                }
                else if (iSymHash == hashGt)
                {
                    Name = "op_greater";
                    if (binary)
                        ParseBinaryGreater(lhe, rhe, wExpr);
                    else
                        Error = ParserMessages.ExpectedLhValue;
                }
                else if (iSymHash == hashGtEq)
                {
                    Name = "op_greatereq";
                    if (binary)
                        ParseBinaryGreaterEqual(lhe, rhe, wExpr);
                    else
                        Error = ParserMessages.ExpectedLhValue;
                }
                else if (iSymHash == hashEq)
                {
                    Name = "op_equal";
                    if (binary)
                        ParseBinaryEqual(lhe, rhe, wExpr);
                    else
                        Error = ParserMessages.ExpectedLhValue;
                }
                else if (iSymHash == hashNotEq)
                {
                    Name = "op_notequal";
                    if (binary)
                        ParseBinaryNotEqual(lhe, rhe, wExpr);
                    else
                        Error = ParserMessages.ExpectedLhValue;
                }
                else if (iSymHash == hashAnd)
                {
                    Name = "op_and";
                    if (binary)
                        ParseBinaryAnd(lhe, rhe, wExpr);
                    else
                        Error = ParserMessages.ExpectedLhValue;
                }
                else if (iSymHash == hashOr)
                {
                    Name = "op_or";
                    if (binary)
                        ParseBinaryOr(lhe, rhe, wExpr);
                    else
                        Error = ParserMessages.ExpectedLhValue;
                }
                // Reference and assign operators
                else if (iSymHash == hashRef)
                {
                    // Reference needs a left operand; its handler only validates the operands, and
                    // GetImplementation builds the ItemStatement.
                    Name = "op_ref";
                    if (binary)
                        ParseBinaryRef(lhe, rhe, wExpr);
                    else
                        Error = ParserMessages.ExpectedLhValue;
                }
                else if (iSymHash == hashAssign)
                {
                    // Plain assignment also takes the value from the right operand; the node's
                    // type becomes Null when it stores into a named variable.
                    Name = "op_assign";
                    if (binary)
                        ParseBinaryAssign(lhe, rhe, wExpr);
                    else
                        Error = ParserMessages.ExpectedLhValue;
                }
                else if (iSymHash == hashPlusAssign)
                {
                    Name = "op_plus_assign";
                    if (binary)
                        ParseBinaryMathInPlace(lhe, rhe, wExpr, InPlaceOp.Add);
                    else
                        Error = ParserMessages.ExpectedLhValue;
                }
                else if (iSymHash == hashMinusAssign)
                {
                    Name = "op_minus_assign";
                    if (binary)
                        ParseBinaryMathInPlace(lhe, rhe, wExpr, InPlaceOp.Sub);
                    else
                        Error = ParserMessages.ExpectedLhValue;
                }
                else if (iSymHash == hashMulAssign)
                {
                    Name = "op_mul_assign";
                    if (binary)
                        ParseBinaryMathInPlace(lhe, rhe, wExpr, InPlaceOp.Mul);
                    else
                        Error = ParserMessages.ExpectedLhValue;
                }
                else if (iSymHash == hashDivAssign)
                {
                    Name = "op_div_assign";
                    if (binary)
                        ParseBinaryMathInPlace(lhe, rhe, wExpr, InPlaceOp.Div);
                    else
                        Error = ParserMessages.ExpectedLhValue;
                }
                else if (iSymHash == hashAndAssign)
                {
                    Name = "op_and_assign";
                    // '&=' passes Mul|Bitwise and '|=' passes Add|Bitwise. The Bitwise flag
                    // selects integer operands, and the arithmetic flag chooses And or Or in
                    // ParseBinaryMathInPlace.
                    if (binary)
                        ParseBinaryMathInPlace(lhe, rhe, wExpr, InPlaceOp.Mul | InPlaceOp.Bitwise);
                    else
                        Error = ParserMessages.ExpectedLhValue;
                }
                else if (iSymHash == hashOrAssign)
                {
                    Name = "op_or_assign";
                    if (binary)
                        ParseBinaryMathInPlace(lhe, rhe, wExpr, InPlaceOp.Add | InPlaceOp.Bitwise);
                    else
                        Error = ParserMessages.ExpectedLhValue;
                }
                else if (iSymHash == hashAt)
                {
                    // '@' sends a member call, given on the left, to an object given on the right.
                    Name = "op_at";
                    if (binary)
                        ParseBinaryAt(lhe, rhe, wExpr);
                    else
                        Error = ParserMessages.ExpectedLhValue;
                }
                else
                    Error = ParserMessages.UndefinedSymbol;
                // End is set only on this path, after the dispatch; the early returns above leave
                // it unchanged.
                End = LastToken;
            }
            else
            {
                // A non-operator token spans just itself, so the error points at that single
                // token.
                FirstToken = Symbol;
                LastToken = Symbol;
                Error = ParserMessages.UnexpectedToken;
            }
        }

        // Math & similar operators
        // ---------
        private void ParseBinaryPlus(LogoExpression lhe, LogoExpression rhe, ParameterExpression wExpr)
        {
            // Both operands must be numeric. Two constants fold at parse time; for example, 2 + 3
            // becomes the double constant 5. Otherwise an Add node is built over the double values
            // from ParseNumValue.
            if (IsNumValue(lhe) && IsNumValue(rhe))
            {
                // The node counts repetition if either operand does. The same rule is repeated in
                // every handler below.
                RepCounting = lhe.RepCounting || rhe.RepCounting;
                if (lhe.IsConstant && rhe.IsConstant)
                {
                    double left, right;
                    // If ParseNumConst cannot read a constant as a number, the node is marked
                    // incorrect and no expression is built.
                    if (!ParseNumConst(lhe, out left) || !ParseNumConst(rhe, out right))
                    {
                        IsCorrect = false;
                        return;
                    }
                    ConstValue = left + right;
                    // A folded result is kept both in ConstValue and as a typed constant
                    // expression. IsConstant lets an enclosing operator fold further, so 1 + 2 + 3
                    // folds to 6.
                    expression = Expression.Constant(ConstValue, typeof(double));
                    IsConstant = true;
                }
                else
                {
                    expression = Expression.Add(ParseNumValue(lhe, wExpr), ParseNumValue(rhe, wExpr));
                }
                // The result is always a double, even when both operands were read from strings or
                // variables.
                RunType = ReturnType.Double;
            }
            else
                IsCorrect = false;
        }

        /// <summary>
        /// Unary plus only checks that the operand is numeric and passes its value through; for
        /// example, +4 folds to 4.
        /// </summary>
        private void ParseUnaryPlus(LogoExpression rhe, ParameterExpression wExpr)
        {
            if (IsNumValue(rhe))
            {
                RepCounting = rhe.RepCounting;
                if (rhe.IsConstant)
                {
                    double right;
                    if (!ParseNumConst(rhe, out right))
                    {
                        IsCorrect = false;
                        return;
                    }
                    ConstValue = right;
                    expression = Expression.Constant(ConstValue, typeof(double));
                    IsConstant = true;
                }
                else
                {
                    expression = ParseNumValue(rhe, wExpr);
                }
                RunType = ReturnType.Double;
            }
            else
                IsCorrect = false;
        }

        /// <summary>
        /// Same shape as ParseBinaryPlus but with subtraction; for example, 7 - 10 folds to -3.
        /// </summary>
        private void ParseBinaryMinus(LogoExpression lhe, LogoExpression rhe, ParameterExpression wExpr)
        {
            if (IsNumValue(lhe) && IsNumValue(rhe))
            {
                RepCounting = lhe.RepCounting || rhe.RepCounting;
                if (lhe.IsConstant && rhe.IsConstant)
                {
                    double left, right;
                    if (!ParseNumConst(lhe, out left) || !ParseNumConst(rhe, out right))
                    {
                        IsCorrect = false;
                        return;
                    }
                    ConstValue = left - right;
                    expression = Expression.Constant(ConstValue, typeof(double));
                    IsConstant = true;
                }
                else
                {
                    expression = Expression.Subtract(ParseNumValue(lhe, wExpr), ParseNumValue(rhe, wExpr));
                }
                RunType = ReturnType.Double;
            }
            else
                IsCorrect = false;
        }

        /// <summary>
        /// Negation. A constant operand folds, so -(2) becomes -2; otherwise an Expression.Negate
        /// node is built over the double value.
        /// </summary>
        private void ParseUnaryMinus(LogoExpression rhe, ParameterExpression wExpr)
        {
            if (IsNumValue(rhe))
            {
                RepCounting = rhe.RepCounting;
                if (rhe.IsConstant)
                {
                    double right;
                    if (!ParseNumConst(rhe, out right))
                    {
                        IsCorrect = false;
                        return;
                    }
                    ConstValue = -right;
                    expression = Expression.Constant(ConstValue, typeof(double));
                    IsConstant = true;
                }
                else
                {
                    expression = Expression.Negate(ParseNumValue(rhe, wExpr));
                }
                RunType = ReturnType.Double;
            }
            else
                IsCorrect = false;
        }

        /// <summary>
        /// Multiplication, folded for constants as in ParseBinaryPlus; for example, 4 * 2.5 gives
        /// 10.
        /// </summary>
        private void ParseBinaryStar(LogoExpression lhe, LogoExpression rhe, ParameterExpression wExpr)
        {
            if (IsNumValue(lhe) && IsNumValue(rhe))
            {
                RepCounting = lhe.RepCounting || rhe.RepCounting;
                if (lhe.IsConstant && rhe.IsConstant)
                {
                    double left, right;
                    if (!ParseNumConst(lhe, out left) || !ParseNumConst(rhe, out right))
                    {
                        IsCorrect = false;
                        return;
                    }
                    ConstValue = left * right;
                    expression = Expression.Constant(ConstValue, typeof(double));
                    IsConstant = true;
                }
                else
                {
                    expression = Expression.Multiply(ParseNumValue(lhe, wExpr), ParseNumValue(rhe, wExpr));
                }
                RunType = ReturnType.Double;
            }
            else
                IsCorrect = false;
        }

        /// <summary>
        /// Division. Its zero-divisor handling depends on Configuration.AllowInfNaN, both at parse
        /// time and at run time.
        /// </summary>
        private void ParseBinaryDivision(LogoExpression lhe, LogoExpression rhe, ParameterExpression wExpr)
        {
            if (IsNumValue(lhe) && IsNumValue(rhe))
            {
                RepCounting = lhe.RepCounting || rhe.RepCounting;
                if (lhe.IsConstant && rhe.IsConstant)
                {
                    double left, right;
                    if (!ParseNumConst(lhe, out left) || !ParseNumConst(rhe, out right))
                    {
                        IsCorrect = false;
                        return;
                    }
                    // With AllowInfNaN off, a constant zero divisor is rejected at parse time and
                    // the error goes on the right operand. With it on, 1 / 0 folds to positive
                    // infinity and 0 / 0 to NaN, as IEEE doubles do.
                    if (!Configuration.AllowInfNaN && right == 0)
                    {
                        rhe.Error = ParserMessages.DivideByZero;
                        IsCorrect = false;
                        return;
                    }
                    ConstValue = left / right;
                    expression = Expression.Constant(ConstValue, typeof(double));
                    IsConstant = true;
                }
                else
                {
                    // With AllowInfNaN on, the plain Divide node returns Infinity or NaN for a
                    // zero divisor at run time. Otherwise a guarded block is built.
                    if (Configuration.AllowInfNaN)
                    {
                        expression = Expression.Divide(ParseNumValue(lhe, wExpr), ParseNumValue(rhe, wExpr));
                    }
                    else
                    {
                        // The divisor is evaluated into var first, so in this form the right
                        // operand runs before the left. A zero divisor sets the workspace error to
                        // DivideByZero and throws LogoRunException, spanning the right operand's
                        // tokens and carrying the message read back from the workspace. On
                        // success, var is reused to hold the quotient, which is the block's value.
                        ParameterExpression var = Expression.Variable(typeof(double));
                        expression = Expression.Block(typeof(double), new ParameterExpression[] { var },
                            Expression.Assign(var, ParseNumValue(rhe, wExpr)),
                            Expression.IfThenElse(
                                Expression.NotEqual(var, Expression.Constant(0d, typeof(double))),
                                Expression.Assign(var, Expression.Divide(ParseNumValue(lhe, wExpr), var)),
                                Expression.Block(
                                    Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(ParserMessages.DivideByZero, typeof(string))),
                                    Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str,
                                        Expression.Constant(rhe.FirstToken, typeof(Token)), Expression.Constant(rhe.LastToken, typeof(Token)),
                                        Expression.Call(wExpr, Workspace.m_getError))))),
                            var);
                    }
                }
                RunType = ReturnType.Double;
            }
            else
                IsCorrect = false;
        }

        /// <summary>
        /// Floating-point remainder with C# rules: the sign follows the dividend. For example, -7 %
        /// 3 folds to -1, and 7.5 % 2 folds to 1.5.
        /// </summary>
        private void ParseBinaryModuloFp(LogoExpression lhe, LogoExpression rhe, ParameterExpression wExpr)
        {
            if (IsNumValue(lhe) && IsNumValue(rhe))
            {
                RepCounting = lhe.RepCounting || rhe.RepCounting;
                if (lhe.IsConstant && rhe.IsConstant)
                {
                    double left, right;
                    if (!ParseNumConst(lhe, out left) || !ParseNumConst(rhe, out right))
                    {
                        IsCorrect = false;
                        return;
                    }
                    ConstValue = left % right;
                    expression = Expression.Constant(ConstValue, typeof(double));
                    IsConstant = true;
                }
                else
                {
                    // The runtime node divides doubles the same way as the constant fold above.
                    expression = Expression.Modulo(ParseNumValue(lhe, wExpr), ParseNumValue(rhe, wExpr));
                }
                RunType = ReturnType.Double;
            }
            else
                IsCorrect = false;
        }

        /// <summary>
        /// Only validates the operands and sets prototype. No expression is built here;
        /// GetImplementation replaces the node with a PowerStatement.
        /// </summary>
        private void ParseBinaryPower(LogoExpression lhe, LogoExpression rhe, ParameterExpression wExpr)
        {
            if (IsNumValue(lhe) && IsNumValue(rhe))
            {
                RepCounting = lhe.RepCounting || rhe.RepCounting;
                prototype = true;
            }
            else
                IsCorrect = false;
        }

        // Binary operators
        // ---------
        private void ParseBinaryBitAnd(LogoExpression lhe, LogoExpression rhe, ParameterExpression wExpr)
        {
            // Bitwise and. Constants are read with ParseIntConst and folded; for example, 6 & 3
            // gives 2, stored as the double 2.0. Otherwise both operands go through ParseIntValue,
            // and the int result is converted back to double, so RunType stays Double.
            if (IsNumValue(lhe) && IsNumValue(rhe))
            {
                RepCounting = lhe.RepCounting || rhe.RepCounting;
                if (lhe.IsConstant && rhe.IsConstant)
                {
                    int left, right;
                    if (!ParseIntConst(lhe, out left) || !ParseIntConst(rhe, out right))
                    {
                        IsCorrect = false;
                        return;
                    }
                    int resint = left & right;
                    // The folded result is widened back to double so that it matches the
                    // non-constant branch's type.
                    ConstValue = (double)resint;
                    expression = Expression.Constant(ConstValue, typeof(double));
                    IsConstant = true;
                }
                else
                {
                    expression = Expression.Convert(Expression.And(ParseIntValue(lhe, wExpr), ParseIntValue(rhe, wExpr)), typeof(double));
                }
                RunType = ReturnType.Double;
            }
            else
                IsCorrect = false;
        }

        /// <summary>
        /// Bitwise or, mirroring ParseBinaryBitAnd; for example, 5 | 2 gives 7.0.
        /// </summary>
        private void ParseBinaryBitOr(LogoExpression lhe, LogoExpression rhe, ParameterExpression wExpr)
        {
            if (IsNumValue(lhe) && IsNumValue(rhe))
            {
                RepCounting = lhe.RepCounting || rhe.RepCounting;
                if (lhe.IsConstant && rhe.IsConstant)
                {
                    int left, right;
                    if (!ParseIntConst(lhe, out left) || !ParseIntConst(rhe, out right))
                    {
                        IsCorrect = false;
                        return;
                    }
                    int resint = left | right;
                    ConstValue = (double)resint;
                    expression = Expression.Constant(ConstValue, typeof(double));
                    IsConstant = true;
                }
                else
                {
                    expression = Expression.Convert(Expression.Or(ParseIntValue(lhe, wExpr), ParseIntValue(rhe, wExpr)), typeof(double));
                }
                RunType = ReturnType.Double;
            }
            else
                IsCorrect = false;
        }

        // Boolean expression operators
        // ---------
        private void ParseBinaryLess(LogoExpression lhe, LogoExpression rhe, ParameterExpression wExpr)
        {
            // Numeric comparison that produces Bool; for example, 2 < 3 folds to true.
            // Non-constant operands compare the doubles from ParseNumValue. The three comparisons
            // that follow use the same pattern.
            if (IsNumValue(lhe) && IsNumValue(rhe))
            {
                RepCounting = lhe.RepCounting || rhe.RepCounting;
                if (lhe.IsConstant && rhe.IsConstant)
                {
                    double left, right;
                    if (!ParseNumConst(lhe, out left) || !ParseNumConst(rhe, out right))
                    {
                        IsCorrect = false;
                        return;
                    }
                    ConstValue = left < right;
                    expression = Expression.Constant(ConstValue, typeof(bool));
                    IsConstant = true;
                }
                else
                {
                    expression = Expression.LessThan(ParseNumValue(lhe, wExpr), ParseNumValue(rhe, wExpr));
                }
                RunType = ReturnType.Bool;
            }
            else
                IsCorrect = false;
        }

        /// <summary>
        /// The inclusive form; for example, 3 &lt;= 3 folds to true.
        /// </summary>
        private void ParseBinaryLessEqual(LogoExpression lhe, LogoExpression rhe, ParameterExpression wExpr)
        {
            if (IsNumValue(lhe) && IsNumValue(rhe))
            {
                RepCounting = lhe.RepCounting || rhe.RepCounting;
                if (lhe.IsConstant && rhe.IsConstant)
                {
                    double left, right;
                    if (!ParseNumConst(lhe, out left) || !ParseNumConst(rhe, out right))
                    {
                        IsCorrect = false;
                        return;
                    }
                    ConstValue = left <= right;
                    expression = Expression.Constant(ConstValue, typeof(bool));
                    IsConstant = true;
                }
                else
                {
                    expression = Expression.LessThanOrEqual(ParseNumValue(lhe, wExpr), ParseNumValue(rhe, wExpr));
                }
                RunType = ReturnType.Bool;
            }
            else
                IsCorrect = false;
        }

        /// <summary>
        /// Greater-than. If either side is NaN, the result is false, as IEEE double comparison
        /// gives.
        /// </summary>
        private void ParseBinaryGreater(LogoExpression lhe, LogoExpression rhe, ParameterExpression wExpr)
        {
            if (IsNumValue(lhe) && IsNumValue(rhe))
            {
                RepCounting = lhe.RepCounting || rhe.RepCounting;
                if (lhe.IsConstant && rhe.IsConstant)
                {
                    double left, right;
                    if (!ParseNumConst(lhe, out left) || !ParseNumConst(rhe, out right))
                    {
                        IsCorrect = false;
                        return;
                    }
                    ConstValue = left > right;
                    expression = Expression.Constant(ConstValue, typeof(bool));
                    IsConstant = true;
                }
                else
                {
                    expression = Expression.GreaterThan(ParseNumValue(lhe, wExpr), ParseNumValue(rhe, wExpr));
                }
                RunType = ReturnType.Bool;
            }
            else
                IsCorrect = false;
        }

        /// <summary>
        /// Greater-or-equal; for example, 3 &gt;= 2.5 folds to true.
        /// </summary>
        private void ParseBinaryGreaterEqual(LogoExpression lhe, LogoExpression rhe, ParameterExpression wExpr)
        {
            if (IsNumValue(lhe) && IsNumValue(rhe))
            {
                RepCounting = lhe.RepCounting || rhe.RepCounting;
                if (lhe.IsConstant && rhe.IsConstant)
                {
                    double left, right;
                    if (!ParseNumConst(lhe, out left) || !ParseNumConst(rhe, out right))
                    {
                        IsCorrect = false;
                        return;
                    }
                    ConstValue = left >= right;
                    expression = Expression.Constant(ConstValue, typeof(bool));
                    IsConstant = true;
                }
                else
                {
                    expression = Expression.GreaterThanOrEqual(ParseNumValue(lhe, wExpr), ParseNumValue(rhe, wExpr));
                }
                RunType = ReturnType.Bool;
            }
            else
                IsCorrect = false;
        }

        /// <summary>
        /// Equality for any value type, in one of three ways. Matching scalar constants fold;
        /// operands of the same known type get a typed Equal; and a runtime DynamicEqual over
        /// objects handles differing types or a Var operand. Unlike the numeric handlers, it sets
        /// RepCounting and RunType at the end, and skips them when the types are not comparable.
        /// </summary>
        private void ParseBinaryEqual(LogoExpression lhe, LogoExpression rhe, ParameterExpression wExpr)
        {
            // static check for empty and newline inputs
            if (lhe.RunType == ReturnType.Empty)
            {
                // An operand that yields no value cannot be compared, so the error is placed on
                // that operand.
                lhe.Error = ParserMessages.ExpectedValue;
                IsCorrect = false;
                return;
            }
            if (rhe.RunType == ReturnType.Empty)
            {
                rhe.Error = ParserMessages.ExpectedValue;
                IsCorrect = false;
                return;
            }
            // A newline on the right marks the operator's first token and clears LastToken.
            if (rhe.RunType == ReturnType.Newline)
            {
                FirstToken.Error = ParserMessages.UnexpectedEnd;
                LastToken = null;
                IsCorrect = false;
                return;
            }

            // Folding applies only when both constants share the Double, String or Bool type.
            if (lhe.IsConstant && rhe.IsConstant && lhe.RunType == rhe.RunType &&
                (lhe.RunType == ReturnType.Double || lhe.RunType == ReturnType.String || lhe.RunType == ReturnType.Bool))
            {
                // Folding uses dynamic ==, so doubles compare numerically, strings by value and
                // case-sensitively, and bools by value. For example, 2 = 2 gives true.
                ConstValue = (dynamic)lhe.ConstValue == (dynamic)rhe.ConstValue;
                expression = Expression.Constant(ConstValue, typeof(bool));
                IsConstant = true;
            }
            else if (lhe.RunType != ReturnType.Var && lhe.RunType == rhe.RunType)
            {
                ParameterExpression lvar = null;
                ParameterExpression rvar = null;
                switch (lhe.RunType)
                {
                    case ReturnType.Bool:
                        lvar = Expression.Variable(typeof(bool));
                        rvar = Expression.Variable(typeof(bool));
                        break;
                    case ReturnType.Double:
                        lvar = Expression.Variable(typeof(double));
                        rvar = Expression.Variable(typeof(double));
                        break;
                    case ReturnType.String:
                        lvar = Expression.Variable(typeof(string));
                        rvar = Expression.Variable(typeof(string));
                        break;
                    case ReturnType.List:
                        lvar = Expression.Variable(typeof(LogoList));
                        rvar = Expression.Variable(typeof(LogoList));
                        break;
                    case ReturnType.Array:
                        lvar = Expression.Variable(typeof(LogoArray));
                        rvar = Expression.Variable(typeof(LogoArray));
                        break;
                    case ReturnType.PList:
                        lvar = Expression.Variable(typeof(LogoDictionary));
                        rvar = Expression.Variable(typeof(LogoDictionary));
                        break;
                    case ReturnType.Turtle:
                        lvar = Expression.Variable(typeof(TurtleControl));
                        rvar = Expression.Variable(typeof(TurtleControl));
                        break;
                    // Any other shared type, such as Null on both sides, is reported as
                    // TypesNotComparable. The method returns before RepCounting and RunType are
                    // set.
                    default:
                        Error = Logos.Variables.VariableMessages.TypesNotComparable;
                        return;
                }
                // If an operand can output a block, its value is stored first and ThrowIfOutputReq
                // runs right after that operand, before the other side is evaluated. Operands that
                // cannot output a block are used inline.
                if (!lhe.CanOutputBlock && !rhe.CanOutputBlock)
                {
                    expression = Expression.Equal(lhe.Expr, rhe.Expr);
                }
                else if (lhe.CanOutputBlock && !rhe.CanOutputBlock)
                {
                    expression = Expression.Block(typeof(bool), new ParameterExpression[] { lvar },
                        Expression.Assign(lvar, lhe.Expr),
                        ThrowIfOutputReq(wExpr, lhe),
                        Expression.Equal(lvar, rhe.Expr));
                }
                else if (!lhe.CanOutputBlock && rhe.CanOutputBlock)
                {
                    expression = Expression.Block(typeof(bool), new ParameterExpression[] { rvar },
                        Expression.Assign(rvar, rhe.Expr),
                        ThrowIfOutputReq(wExpr, rhe),
                        Expression.Equal(lhe.Expr, rvar));
                }
                else
                {
                    // With both operands able to output a block, the left is evaluated and checked
                    // fully before the right is evaluated.
                    expression = Expression.Block(typeof(bool), new ParameterExpression[] { lvar, rvar },
                        Expression.Assign(lvar, lhe.Expr),
                        ThrowIfOutputReq(wExpr, lhe),
                        Expression.Assign(rvar, rhe.Expr),
                        ThrowIfOutputReq(wExpr, rhe),
                        Expression.Equal(lvar, rvar));
                }
            }
            else
            {
                // For mixed or Var types, each side is boxed to object and passed through
                // ProcessPromise. It is then checked by ThrowIfOutputReq when it can output a
                // block, and by ThrowIfNull, before Variable.DynamicEqual decides at run time. An
                // example is a Var holding 2 compared with the constant 2.
                ParameterExpression lobj = Expression.Variable(typeof(object));
                ParameterExpression robj = Expression.Variable(typeof(object));
                var expStmt = new List<Expression>();
                expStmt.Add(Expression.Assign(lobj, Expression.Convert(lhe.Expr, typeof(object))));
                // The promise step runs before the null check, so the null check applies to the
                // value after ProcessPromise.
                expStmt.Add(ProcessPromise(lobj));
                if (lhe.CanOutputBlock)
                    expStmt.Add(ThrowIfOutputReq(wExpr, lhe));
                expStmt.Add(ThrowIfNull(lobj, wExpr, lhe));
                expStmt.Add(Expression.Assign(robj, Expression.Convert(rhe.Expr, typeof(object))));
                expStmt.Add(ProcessPromise(robj));
                if (rhe.CanOutputBlock)
                    expStmt.Add(ThrowIfOutputReq(wExpr, rhe));
                expStmt.Add(ThrowIfNull(robj, wExpr, rhe));
                // DynamicEqual is found by name through reflection each time a node of this kind
                // is built.
                expStmt.Add(Expression.Call(typeof(Variable).GetMethod("DynamicEqual"), lobj, robj));
                expression = Expression.Block(typeof(bool), new ParameterExpression[] { lobj, robj }, expStmt);
            }

            RepCounting = lhe.RepCounting || rhe.RepCounting;
            RunType = ReturnType.Bool;
        }

        /// <summary>
        /// Builds the equality node and inverts it. A folded constant is negated; otherwise the
        /// built expression is wrapped in Not. If ParseBinaryEqual left expression null, as on its
        /// error paths, nothing is wrapped.
        /// </summary>
        private void ParseBinaryNotEqual(LogoExpression lhe, LogoExpression rhe, ParameterExpression wExpr)
        {
            ParseBinaryEqual(lhe, rhe, wExpr);
            if (IsConstant)
            {
                ConstValue = !(dynamic)ConstValue;
                expression = Expression.Constant(ConstValue, typeof(bool));
            }
            else if (expression != null)
                expression = Expression.Not(expression);
        }

        /// <summary>
        /// Logical and over Bool operands. Constants fold, so true &amp;&amp; false gives false.
        /// Otherwise AndAlso short-circuits, and the right operand is not evaluated when the left
        /// is false.
        /// </summary>
        private void ParseBinaryAnd(LogoExpression lhe, LogoExpression rhe, ParameterExpression wExpr)
        {
            if (IsBoolValue(lhe) && IsBoolValue(rhe))
            {
                RepCounting = lhe.RepCounting || rhe.RepCounting;
                if (lhe.IsConstant && rhe.IsConstant)
                {
                    bool left, right;
                    if (!ParseBoolConst(lhe, out left) || !ParseBoolConst(rhe, out right))
                    {
                        IsCorrect = false;
                        return;
                    }
                    ConstValue = left && right;
                    expression = Expression.Constant(ConstValue, typeof(bool));
                    IsConstant = true;
                }
                else
                {
                    expression = Expression.AndAlso(ParseBoolValue(lhe, wExpr), ParseBoolValue(rhe, wExpr));
                }
                RunType = ReturnType.Bool;
            }
            else
                IsCorrect = false;
        }

        /// <summary>
        /// Logical or. OrElse skips the right operand when the left is true, and constants fold;
        /// for example, false || true gives true.
        /// </summary>
        private void ParseBinaryOr(LogoExpression lhe, LogoExpression rhe, ParameterExpression wExpr)
        {
            if (IsBoolValue(lhe) && IsBoolValue(rhe))
            {
                RepCounting = lhe.RepCounting || rhe.RepCounting;
                if (lhe.IsConstant && rhe.IsConstant)
                {
                    bool left, right;
                    if (!ParseBoolConst(lhe, out left) || !ParseBoolConst(rhe, out right))
                    {
                        IsCorrect = false;
                        return;
                    }
                    ConstValue = left || right;
                    expression = Expression.Constant(ConstValue, typeof(bool));
                    IsConstant = true;
                }
                else
                {
                    expression = Expression.OrElse(ParseBoolValue(lhe, wExpr), ParseBoolValue(rhe, wExpr));
                }
                RunType = ReturnType.Bool;
            }
            else
                IsCorrect = false;
        }

        /// <summary>
        /// Logical negation of a Bool operand, not a bitwise complement; for example, !true folds
        /// to false.
        /// </summary>
        private void ParseUnaryNot(LogoExpression rhe, ParameterExpression wExpr)
        {
            if (IsBoolValue(rhe))
            {
                RepCounting = rhe.RepCounting;
                if (rhe.IsConstant)
                {
                    bool right;
                    if (!ParseBoolConst(rhe, out right))
                    {
                        IsCorrect = false;
                        return;
                    }
                    ConstValue = !right;
                    expression = Expression.Constant(ConstValue, typeof(bool));
                    IsConstant = true;
                }
                else
                {
                    expression = Expression.Not(ParseBoolValue(rhe, wExpr));
                }
                RunType = ReturnType.Bool;
            }
            else
                IsCorrect = false;
        }

        // Reference and assignment operators
        // ---------
        private void ParseBinaryRef(LogoExpression lhe, LogoExpression rhe, ParameterExpression wExpr)
        {
            // The left side must be a string or collection, and the index must be numeric. The
            // method sets IsReference and prototype so GetImplementation builds an ItemStatement;
            // no expression is built here.
            if (IsStringOrCollectionValue(lhe, true) && IsNumValue(rhe))
            {
                RepCounting = lhe.RepCounting || rhe.RepCounting;
                IsReference = true;
                prototype = true;
            }
            else
                IsCorrect = false;
        }

        /// <summary>
        /// Renders the node as source-like text, such as 'a + b' or '-x'. If the operand count does
        /// not match the form, as after a parse error, it prints the symbol followed by the error
        /// text in parentheses. IsEnclosed adds outer parentheses.
        /// </summary>
        public override string ToString()
        {
            string exStr;
            if (binary)
            {
                // A binary node whose right operand failed to parse has only one entry, so it
                // takes the error form.
                if (subexprList.Count == 2)
                {
                    exStr = subexprList[0].ToString() + ' ' + Symbol.CodeLower + ' ' + subexprList[1].ToString();
                }
                else
                {// Error
                    exStr = Symbol.CodeLower + '(' + ParserMessages.ErrorStatement + ')';
                }
            }
            else
            {
                if (subexprList.Count == 1)
                {
                    exStr = Symbol.CodeLower + subexprList[0].ToString() ;
                }
                else
                {// Error
                    exStr = Symbol.CodeLower + '(' + ParserMessages.ErrorStatement + ')';
                }
            }
            return IsEnclosed ? '(' + exStr + ')' : exStr;
        }

        /// <summary>
        /// Assignment. Empty and newline right operands are rejected first. A left operand with
        /// IsReference must be a writable collection and goes through
        /// SetItemStatement.PrepareSetValue with InPlaceOp.Assign. A string left operand is a
        /// variable name, and MakeVarStatement builds the store.
        /// </summary>
        private void ParseBinaryAssign(LogoExpression lhe, LogoExpression rhe, ParameterExpression wExpr)
        {
            if (rhe.RunType == ReturnType.Empty)
            {
                rhe.Error = ParserMessages.ExpectedValue;
                IsCorrect = false;
                return;
            }
            if (rhe.RunType == ReturnType.Newline)
            {
                rhe.Error = ParserMessages.UnexpectedEnd;
                IsCorrect = false;
                return;
            }
            RepCounting = lhe.RepCounting || rhe.RepCounting;
            // The reference check comes before the string check, so an indexed item is written as
            // an element and is not treated as a variable name.
            if (lhe.IsReference)
            {
                if (IsRWCollectionValue(lhe))
                {
                    expression = SetItemStatement.PrepareSetValue(lhe, 0, 1, rhe, wExpr, InPlaceOp.Assign);
                }
                else
                    IsCorrect = false;
            }
            else if (IsStringValue(lhe))
            {
                // Two setter methods are passed, one taking an extra int and one without it, and
                // MakeVarStatement chooses between them.
                expression = MakeVarStatement.MakeExpression(this, wExpr, Workspace.m_SetVariable_str_int_o, Workspace.m_SetVariable_str_o);
                RunType = ReturnType.Null;
            }
            else
            {
                IsCorrect = false;
            }
        }

        /// <summary>
        /// Compound assignment, such as '+='. It uses the same rejection and reference path as
        /// ParseBinaryAssign, but with the given op. For a variable name, it looks up the variable,
        /// combines the variable's value with the right operand, and writes the result back.
        /// </summary>
        private void ParseBinaryMathInPlace(LogoExpression lhe, LogoExpression rhe, ParameterExpression wExpr, InPlaceOp op)
        {
            if (rhe.RunType == ReturnType.Empty)
            {
                rhe.Error = ParserMessages.ExpectedValue;
                IsCorrect = false;
                return;
            }
            if (rhe.RunType == ReturnType.Newline)
            {
                rhe.Error = ParserMessages.UnexpectedEnd;
                IsCorrect = false;
                return;
            }
            RepCounting = lhe.RepCounting || rhe.RepCounting;
            if (lhe.IsReference)
            {
                if (IsRWCollectionValue(lhe))
                {
                    expression = SetItemStatement.PrepareSetValue(lhe, 0, 1, rhe, wExpr, op);
                }
                else
                    IsCorrect = false;
            }
            else if (IsStringValue(lhe))
            {
                // process right operand
                Expression exRhs = null;
                int intVal = 0;
                double dblVal = 0.0;
                // Bitwise ops need an int right operand; the others need a double. A constant is
                // read once, here; for example, '|= 2' yields the int constant 2. A constant that
                // cannot be read marks the node incorrect.
                if (((op & InPlaceOp.Bitwise) == InPlaceOp.Bitwise))
                {
                    if (rhe.IsConstant)
                    {
                        if (ParseIntConst(rhe, out intVal))
                        {
                            exRhs = Expression.Constant(intVal, typeof(int));
                        }
                        else
                        {
                            IsCorrect = false;
                            return;
                        }
                    }
                    else
                    {
                        exRhs = ParseIntValue(rhe, wExpr);
                    }
                }
                else
                {
                    if (rhe.IsConstant)
                    {
                        if (ParseNumConst(rhe, out dblVal))
                        {
                            exRhs = Expression.Constant(dblVal, typeof(double));
                        }
                        else
                        {
                            IsCorrect = false;
                            return;
                        }
                    }
                    else
                    {
                        exRhs = ParseNumValue(rhe, wExpr);
                    }
                }
                // prepare container
                ParameterExpression iiref = Expression.Variable(typeof(Variable));
                // The block runs these statements: look up the variable, reject a null lookup,
                // then store the new value.
                var expStmt = new List<Expression>();
                // A constant name is looked up with its lower-cased hash computed at parse time,
                // while the original spelling is still passed in. A computed name uses the
                // overload that takes no hash.
                if (lhe.IsConstant)
                {
                    string cstStr = lhe.ConstValue as string;
                    var cstLstr = cstStr.ToLower();
                    int hash = cstLstr.GetHashCode();
                    expStmt.Add(
                        Expression.Assign(iiref,
                            Expression.Call(wExpr,
                                Workspace.m_Variable_str_int_bool,
                                Expression.Constant(cstStr, typeof(string)),
                                Expression.Constant(hash, typeof(int)),
                                Expression.Constant(false, typeof(bool)))));
                }
                else
                {
                    expStmt.Add(
                        Expression.Assign(iiref,
                            Expression.Call(
                                wExpr,
                                Workspace.m_Variable_str_bool,
                                ParseStringValue(lhe, wExpr, false),
                                Expression.Constant(false, typeof(bool)))));
                }
                // If the lookup yields null, ThrowIfNull raises an error before Value is read.
                expStmt.Add(ThrowIfNull(iiref, wExpr, lhe));
                Expression exe = null;
                // For example, x holding 3 with '+=' 2 reads 3 through ParseNumFromObj and stores
                // 5. With '|=' 2 and x holding 5, it computes 5 | 2 = 7 and stores 7.0.
                switch (op)
                {
                    case InPlaceOp.Add:
                        exe = Expression.Add(ParseNumFromObj(Expression.Property(iiref, "Value"), lhe, wExpr), exRhs);
                        break;
                    case InPlaceOp.Sub:
                        exe = Expression.Subtract(ParseNumFromObj(Expression.Property(iiref, "Value"), lhe, wExpr), exRhs);
                        break;
                    case InPlaceOp.Mul:
                        exe = Expression.Multiply(ParseNumFromObj(Expression.Property(iiref, "Value"), lhe, wExpr), exRhs);
                        break;
                    case InPlaceOp.Div:
                        if (Configuration.AllowInfNaN)
                        {
                            exe = Expression.Divide(ParseNumFromObj(Expression.Property(iiref, "Value"), lhe, wExpr), exRhs);
                        }
                        else
                        {
                            // dblVal is set only for constant right operands of non-bitwise ops,
                            // which includes division. A constant zero is rejected here at parse
                            // time.
                            if (rhe.IsConstant && dblVal == 0)
                            {
                                rhe.Error = ParserMessages.DivideByZero;
                                IsCorrect = false;
                                return;
                            }
                            // A runtime guard like the one in ParseBinaryDivision, except that the
                            // block's value is the quotient boxed to object.
                            ParameterExpression var = Expression.Variable(typeof(double));
                            exe = Expression.Block(typeof(object), new ParameterExpression[] { var },
                                Expression.Assign(var, exRhs),
                                Expression.IfThenElse(
                                    Expression.NotEqual(var, Expression.Constant(0d, typeof(double))),
                                    Expression.Assign(var, Expression.Divide(ParseNumFromObj(Expression.Property(iiref, "Value"), lhe, wExpr), var)),
                                    Expression.Block(
                                        Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(ParserMessages.DivideByZero, typeof(string))),
                                        Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str,
                                            Expression.Constant(rhe.FirstToken, typeof(Token)), Expression.Constant(rhe.LastToken, typeof(Token)),
                                            Expression.Call(wExpr, Workspace.m_getError))))),
                                Expression.Convert(var, typeof(object)));
                        }
                        break;
                    case InPlaceOp.Bitwise | InPlaceOp.Add:
                        // Bitwise results are widened back to double, so the variable holds a
                        // double afterwards, just as after the arithmetic forms.
                        exe = Expression.Convert(Expression.Or(ParseIntFromObj(Expression.Property(iiref, "Value"), lhe, wExpr), exRhs), typeof(double));
                        break;
                    case InPlaceOp.Bitwise | InPlaceOp.Mul:
                        exe = Expression.Convert(Expression.And(ParseIntFromObj(Expression.Property(iiref, "Value"), lhe, wExpr), exRhs), typeof(double));
                        break;
                    default:
                        break;
                }
                // The combined value is boxed and written back through the variable's Value
                // property. The lookup temporary is scoped to this block.
                expStmt.Add(Expression.Assign(Expression.Property(iiref, "Value"), Expression.Convert(exe, typeof(object))));
                expression = Expression.Block(new ParameterExpression[] { iiref }, expStmt);
                RunType = ReturnType.Null;
            }
            else
                IsCorrect = false;
        }

        /// <summary>
        /// A member call on an object. The right operand is the target. The left operand must be a
        /// member function call or a member action call, which ConvertToMemberCall turns into a
        /// task. Anything else reports OperationNotSupported on the left operand.
        /// </summary>
        private void ParseBinaryAt(LogoExpression lhe, LogoExpression rhe, ParameterExpression wExpr)
        {
            if (IsObjectValue(rhe))
            {
                RepCounting = lhe.RepCounting || rhe.RepCounting;
                // The target object is converted before the kind of the left operand is checked,
                // so it is built for both call kinds.
                var exRhs = ParseObjectValue(rhe, wExpr);
                IMemberFunctionCall fnCall = lhe as IMemberFunctionCall;
                if (fnCall != null)
                {
                    FunctionTask task;
                    try
                    {
                        // A failed conversion marks the node incorrect without setting a message.
                        task = fnCall.ConvertToMemberCall();
                    }
                    catch
                    {
                        IsCorrect = false;
                        return;
                    }
                    // With PreferRemoteCall, the call's result passes through
                    // Variable.m_GetValueCopy together with the workspace's Parent and a null
                    // list. Otherwise the result is only converted to object.
                    if ((task.CallMode & MemberCallMode.PreferRemoteCall) == MemberCallMode.PreferRemoteCall)
                    {
                        expression = Expression.Call(Variable.m_GetValueCopy,
                            Expression.Call(exRhs, m_Execute_FnCall_obj, Expression.Constant(task, typeof(FunctionTask)), lhe.Expr),
                            Expression.Property(wExpr, "Parent"), Expression.Constant(null, typeof(System.Collections.Generic.List<object>)));
                    }
                    else
                    {
                        expression = Expression.Convert(
                            Expression.Call(exRhs, m_Execute_FnCall_obj, Expression.Constant(task, typeof(FunctionTask)), lhe.Expr), typeof(object));
                    }
                    // CanPromise is copied from the left call. The node's type is Var because the
                    // result's type is known only at run time.
                    CanPromise = lhe.CanPromise;
                    RunType = ReturnType.Var;
                    return;
                }
                IMemberActionCall actCall = lhe as IMemberActionCall;
                if (actCall != null)
                {
                    ActionTask task;
                    try
                    {
                        task = actCall.ConvertToMemberCall();
                    }
                    catch
                    {
                        IsCorrect = false;
                        return;
                    }
                    // Action calls yield no value, so the node's type is Null.
                    expression = Expression.Call(exRhs, m_Execute_ActCall_obj, Expression.Constant(task, typeof(ActionTask)), lhe.Expr);
                    RunType = ReturnType.Null;
                    return;
                }
                // Only function or action calls can be sent with '@'; any other left operand ends
                // here.
                lhe.Error = ParserMessages.OperationNotSupported;
                IsCorrect = false;

            }
            else
                IsCorrect = false;
        }
    }
}
