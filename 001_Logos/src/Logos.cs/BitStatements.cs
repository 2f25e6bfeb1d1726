/*
 * Builds parse nodes for the bitwise primitives xor, and, not and a signed shift. Each constructor
 * checks the leading token against a precomputed name hash, then parses numeric arguments from
 * mainInputScan and records them in subexprList. It produces a LINQ expression whose runtime value
 * is a double. When every argument is constant, the integer result is folded at parse time into
 * ConstValue and a constant expression. Otherwise the operation is built as a tree over
 * ParseIntValue conversions. Failures set Error or IsCorrect and return early; the static Get
 * delegates turn a thrown exception into a null node.
 */
using Logos.Expressions;
using System;
using System.Linq.Expressions;
using System.Text;

namespace Logos
{
	public sealed class BitXorStatement : LogoExpression
	{

		/// <summary>
		/// Shared factory signature for statement nodes; for xor the enclosed flag decides whether
		/// arguments beyond the second are consumed.
		/// </summary>
		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;
		static BitXorStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			try
			{
				return new BitXorStatement(scan, parent, wExpr, enclosed);
			}
			catch
			{
				// The ParserStopped message is written only while the buffer is still marked
				// correct, so an earlier, more specific error is not overwritten.
				if (scan.Buffer != null)
					if (scan.Buffer.IsCorrect)
						scan.Buffer.Error = ParserMessages.ParserStopped;
				return null;
			}
		}
		/// <summary>
		/// Computed once so the constructor can match FirstToken by its Hash rather than by text.
		/// </summary>
		static readonly int hashXor = MathNames.BITXOR.GetHashCode();
		BitXorStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
			: base(scan, parent, ReturnType.Null)
		{
			Class = UiClass.Primitive;
			Name = MathNames.BITXOR;
			// ParseFirstToken fills FirstToken; a token that is not the xor name skips the whole
			// block and ends in UnexpectedToken.
			ParseFirstToken();
			if (FirstToken.Hash == hashXor)
			{
				LogoExpression arg0 = ParseArgExpression(mainInputScan, this, wExpr);
				if (arg0 == null)
				{
					// A null argument means nothing parseable followed, so a format error is
					// reported; a parsed but invalid argument only clears IsCorrect below.
					Error = ParserMessages.ExprFormat;
					return;
				}
				subexprList.Add(arg0);
				if (!arg0.IsCorrect || !IsNumValue(arg0))
				{
					IsCorrect = false;
					return;
				}
				LogoExpression arg1 = ParseArgExpression(mainInputScan, this, wExpr);
				if (arg1 == null)
				{
					Error = ParserMessages.ExprFormat;
					return;
				}
				// LastToken tracks the last consumed argument so End covers the whole call.
				LastToken = arg1.LastToken;
				subexprList.Add(arg1);
				if (!arg1.IsCorrect || !IsNumValue(arg1))
				{
					IsCorrect = false;
					return;
				}
				RepCounting = arg0.RepCounting || arg1.RepCounting;
				// Declared outside the constant branch so the enclosed loop can keep folding into
				// the same running value.
				int argInt0 = 0;
				if (arg0.IsConstant && arg1.IsConstant)
				{
					int argInt1;
					if (!ParseIntConst(arg0, out argInt0)) { IsCorrect = false; return; }
					if (!ParseIntConst(arg1, out argInt1)) { IsCorrect = false; return; }
					// For example, 6 xor 3 is binary 110 ^ 011 = 101, giving 5 and ConstValue 5.0.
					argInt0 ^= argInt1;
					ConstValue = (double)argInt0;
					// Kept int-typed so later ExclusiveOr steps combine int operands; the
					// conversion to double happens once at the end.
					expression = Expression.Constant(argInt0, typeof(int));
					IsConstant = true;
				}
				else
					expression = Expression.ExclusiveOr(ParseIntValue(arg0, wExpr), ParseIntValue(arg1, wExpr));
				if (enclosed)
				{
					// The enclosed form consumes every remaining token as an argument: 1, 2, 4
					// folds as 1^2 = 3, then 3^4 = 7.
					while (mainInputScan.Count > 0)
					{
						LogoExpression argN = ParseArgExpression(mainInputScan, this, wExpr);
						if (argN == null)
						{
							Error = ParserMessages.ExprFormat;
							return;
						}
						LastToken = argN.LastToken;
						subexprList.Add(argN);
						if (!argN.IsCorrect || !IsNumValue(argN))
						{
							IsCorrect = false;
							return;
						}
						RepCounting |= argN.RepCounting;
						// Folding continues only while all earlier arguments were constant; once
						// one is not, every later argument joins the tree, even constant ones, and
						// IsConstant stays false.
						if (IsConstant && argN.IsConstant)
						{
							int argNInt;
							if (!ParseIntConst(argN, out argNInt)) { IsCorrect = false; return; }
							argInt0 ^= argNInt;
							ConstValue = (double)argInt0;
							expression = Expression.Constant(argInt0, typeof(int));
						}
						else
						{
							expression = Expression.ExclusiveOr(expression, ParseIntValue(argN, wExpr));
							IsConstant = false;
						}
					}
				}
				// Applied in both the folded and the tree case, so the node's value is always a
				// double even though the work is done in int.
				expression = Expression.Convert(expression, typeof(double));
				RunType = ReturnType.Double;
				End = LastToken;
				return;
			}
			Error = ParserMessages.UnexpectedToken;
		}
	}

	/// <summary>
	/// Same structure as the xor node with bitwise and: 12 and 10 is 1100 &amp; 1010 = 1000, giving
	/// 8.0; the enclosed form folds further arguments the same way, so 12, 10, 9 gives 8 &amp; 9 =
	/// 8.
	/// </summary>
	public sealed class BitAndStatement : LogoExpression
	{

		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;
		static BitAndStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			try
			{
				return new BitAndStatement(scan, parent, wExpr, enclosed);
			}
			catch
			{
				if (scan.Buffer != null)
					if (scan.Buffer.IsCorrect)
						scan.Buffer.Error = ParserMessages.ParserStopped;
				return null;
			}
		}
		static readonly int hashAnd = MathNames.BITAND.GetHashCode();
		BitAndStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
			: base(scan, parent, ReturnType.Null)
		{
			Class = UiClass.Primitive;
			Name = MathNames.BITAND;
			ParseFirstToken();
			if (FirstToken.Hash == hashAnd)
			{
				LogoExpression arg0 = ParseArgExpression(mainInputScan, this, wExpr);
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
				LogoExpression arg1 = ParseArgExpression(mainInputScan, this, wExpr);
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
				RepCounting = arg0.RepCounting || arg1.RepCounting;
				int argInt0 = 0;
				if (arg0.IsConstant && arg1.IsConstant)
				{
					int argInt1;
					if (!ParseIntConst(arg0, out argInt0)) { IsCorrect = false; return; }
					if (!ParseIntConst(arg1, out argInt1)) { IsCorrect = false; return; }
					// The int result is kept in argInt0 so the enclosed loop can continue folding
					// from it.
					argInt0 &= argInt1;
					ConstValue = (double)argInt0;
					expression = Expression.Constant(argInt0, typeof(int));
					IsConstant = true;
				}
				else
					expression = Expression.And(ParseIntValue(arg0, wExpr), ParseIntValue(arg1, wExpr));
				if (enclosed)
				{
					while (mainInputScan.Count > 0)
					{
						LogoExpression argN = ParseArgExpression(mainInputScan, this, wExpr);
						if (argN == null)
						{
							Error = ParserMessages.ExprFormat;
							return;
						}
						LastToken = argN.LastToken;
						subexprList.Add(argN);
						if (!argN.IsCorrect || !IsNumValue(argN))
						{
							IsCorrect = false;
							return;
						}
						RepCounting |= argN.RepCounting;
						if (IsConstant && argN.IsConstant)
						{
							int argNInt;
							if (!ParseIntConst(argN, out argNInt)) { IsCorrect = false; return; }
							argInt0 &= argNInt;
							ConstValue = (double)argInt0;
							expression = Expression.Constant(argInt0, typeof(int));
						}
						else
						{
							// The running expression is still int-typed here; the double
							// conversion at the end wraps the finished chain.
							expression = Expression.And(expression, ParseIntValue(argN, wExpr));
							IsConstant = false;
						}
					}
				}
				expression = Expression.Convert(expression, typeof(double));
				RunType = ReturnType.Double;
				End = LastToken;
				return;
			}
			Error = ParserMessages.UnexpectedToken;
		}
	}

	/// <summary>
	/// Takes exactly one argument; the enclosed flag is accepted by Get but not passed to the
	/// constructor, so no further arguments are read.
	/// </summary>
	public sealed class BitNotStatement : LogoExpression
	{

		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;
		static BitNotStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			try
			{
				return new BitNotStatement(scan, parent, wExpr);
			}
			catch
			{
				if (scan.Buffer != null)
					if (scan.Buffer.IsCorrect)
						scan.Buffer.Error = ParserMessages.ParserStopped;
				return null;
			}
		}
		static readonly int hashNot = MathNames.BITNOT.GetHashCode();
		BitNotStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
			: base(scan, parent, ReturnType.Null)
		{
			Class = UiClass.Primitive;
			Name = MathNames.BITNOT;
			ParseFirstToken();
			if (FirstToken.Hash == hashNot)
			{
				LogoExpression arg = ParseArgExpression(mainInputScan, this, wExpr);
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
				int argInt0;
				if (arg.IsConstant)
				{
					if (!ParseIntConst(arg, out argInt0)) { IsCorrect = false; return; }
					// Complement in two's complement: ~5 is -6, so ConstValue becomes -6.0; unlike
					// xor and and, the constant is stored directly as a double.
					ConstValue = (double)~argInt0;
					expression = Expression.Constant(ConstValue, typeof(double));
					IsConstant = true;
				}
				else
					expression = Expression.Convert(Expression.Not(ParseIntValue(arg, wExpr)), typeof(double));
				RunType = ReturnType.Double;
				End = LastToken;
				return;
			}
			Error = ParserMessages.UnexpectedToken;
		}
	}

	/// <summary>
	/// Shifts the first argument by the second, where a negative count shifts right by its
	/// magnitude.
	/// </summary>
	public sealed class LShiftStatement : LogoExpression
	{

		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;
		static LShiftStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			try
			{
				return new LShiftStatement(scan, parent, wExpr);
			}
			catch
			{
				if (scan.Buffer != null)
					if (scan.Buffer.IsCorrect)
						scan.Buffer.Error = ParserMessages.ParserStopped;
				return null;
			}
		}
		static readonly int hashLShift = MathNames.LSHIFT.GetHashCode();
		LShiftStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
			: base(scan, parent, ReturnType.Null)
		{
			Class = UiClass.Primitive;
			Name = MathNames.LSHIFT;
			ParseFirstToken();
			if (FirstToken.Hash == hashLShift)
			{
				LogoExpression arg0 = ParseArgExpression(mainInputScan, this, wExpr);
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
				LogoExpression arg1 = ParseArgExpression(mainInputScan, this, wExpr);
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
				RepCounting = arg0.RepCounting || arg1.RepCounting;
				int argInt0;
				int argInt1;
				if (arg0.IsConstant && arg1.IsConstant)
				{
					if (!ParseIntConst(arg0, out argInt0)) { IsCorrect = false; return; }
					if (!ParseIntConst(arg1, out argInt1)) { IsCorrect = false; return; }
					// Worked cases: 3 with 2 gives 3 << 2 = 12; -8 with -1 gives -8 >> 1 = -4,
					// since right shift on int keeps the sign; a count of 0 leaves the value
					// unchanged.
					if (argInt1 > 0)
						ConstValue = (double)(argInt0 << argInt1);
					else if (argInt1 < 0)
						ConstValue = (double)(argInt0 >> -argInt1);
					else
						ConstValue = (double)argInt0;
					expression = Expression.Constant(ConstValue, typeof(double));
					IsConstant = true;
				}
				else
				{
					// The temporary holds the shift count so the second argument is evaluated
					// once; the first argument appears in both branches but only one branch runs.
					ParameterExpression argInt = Expression.Variable(typeof(int));
					// The runtime test uses >= 0, so a zero count takes the left-shift branch,
					// which matches the constant path's unchanged result; the block's final
					// Convert supplies its double value.
					expression = Expression.Block(typeof(double), new ParameterExpression[] { argInt },
						Expression.Assign(argInt, ParseIntValue(arg1, wExpr)),
						Expression.IfThenElse(
							Expression.GreaterThanOrEqual(argInt, Expression.Constant(0, typeof(int))),
							Expression.Assign(argInt, Expression.LeftShift(ParseIntValue(arg0, wExpr), argInt)),
							Expression.Assign(argInt, Expression.RightShift(ParseIntValue(arg0, wExpr), Expression.Negate(argInt)))),
						Expression.Convert(argInt, typeof(double)));
				}
				RunType = ReturnType.Double;
				End = LastToken;
				return;
			}
			Error = ParserMessages.UnexpectedToken;
		}
	}
}
