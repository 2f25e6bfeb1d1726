/*
 * Parses a Logo IF or IFELSE form into a node whose expression tree tests a condition and runs one
 * of up to two run blocks. The two factory delegates wrap the constructor and turn any thrown
 * exception into errors on the token buffer plus a null result. The constructor reads the keyword,
 * a "bool" argument, a true block and, when enclosed, an optional false block, ORing each part's
 * RepCounting into its own. A constant condition picks its branch at parse time; otherwise the
 * runtime test depends on the condition's RunType and accepts bool values or strings matching the
 * TRUE/FALSE keywords, throwing LogoRunException for anything else.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;

namespace Logos
{
	public sealed class IfStatement : LogoExpression
	{
		/// <summary>
		/// Computed once so the constructor can accept either keyword by comparing FirstToken.Hash
		/// against these two values.
		/// </summary>
		private static readonly int hashIf = Keywords.IF.GetHashCode();
		private static readonly int hashIfElse = Keywords.IFELSE.GetHashCode();

		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetIf = GetIfImplementation;
		/// <summary>
		/// On an exception, and only while the buffer is still marked correct, the buffer gets the
		/// exception message when it is non-empty and then ParserStopped; the caller sees null
		/// either way.
		/// </summary>
		static IfStatement GetIfImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			try
			{
				return new IfStatement(scan, parent, wExpr, enclosed);
			}
			catch (Exception exc)
			{
				if (scan.Buffer != null && scan.Buffer.IsCorrect)
				{
					if (exc.Message != string.Empty)
					{
						scan.Buffer.Error = exc.Message;
					}
					scan.Buffer.Error = ParserMessages.ParserStopped;
				}

				return null;
			}
		}

		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetIfElse = GetIfElseImplementation;
		static IfStatement GetIfElseImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			try
			{
				// Passes true for enclosed whatever the caller gave, so an IFELSE node may always
				// take a false block.
				return new IfStatement(scan, parent, wExpr, true);
			}
			catch (Exception exc)
			{
				if (scan.Buffer != null && scan.Buffer.IsCorrect)
				{
					if (exc.Message != string.Empty)
					{
						scan.Buffer.Error = exc.Message;
					}
					scan.Buffer.Error = ParserMessages.ParserStopped;
				}

				return null;
			}
		}

		IfStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed = false): base(scan, parent, ReturnType.Null)
		{
			Class = UiClass.Keyword;
			ParseFirstToken();

			// Any other first token leaves the node with an error and no expression.
			if (FirstToken.Hash!=hashIf && FirstToken.Hash != hashIfElse)
			{
				Error = ParserMessages.UnexpectedToken;
				return;
			}

			Name = FirstToken.CodeLower;

			// Parses the condition as one argument of kind "bool"; a null result means no usable
			// expression could be read at all.
			LogoExpression boolExpr = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "bool");
			if (boolExpr == null)
			{
				Error = ParserMessages.ExprFormat;
				return;
			}

			// LastToken is moved forward as each part is consumed so the node spans everything it
			// parsed.
			LastToken = boolExpr.LastToken;
			subexprList.Add(boolExpr);

			// A condition that parsed but cannot yield a bool marks this node incorrect without a
			// separate message.
			if (!boolExpr.IsCorrect || !IsBoolValue(boolExpr))
			{
				IsCorrect = false;
				return;
			}

			// Add rep counting stuff from boolExpr
			RepCounting = boolExpr.RepCounting;

			LogoExpression trueStatement = RunStatement.GetRunBlock(mainInputScan, this, wExpr);
			if (trueStatement == null)
			{
				Error = ParserMessages.ExprFormat;
				return;
			}
			// When enclosed, LastToken is left for the false block to set; if no false block
			// follows, it stays at the condition's last token.
			if (!enclosed)
			{
				LastToken = trueStatement.LastToken;
			}
			subexprList.Add(trueStatement);

			if (!trueStatement.IsCorrect)
			{
				IsCorrect = false;
				return;
			}
			// Add rep counting stuff from trueStatement
			RepCounting |= trueStatement.RepCounting;

			LogoExpression falseStatement = null;
			// if we are in an if (parenthesized) statement then we might have an else block
			if (enclosed)
			{
				// The false block is read only if tokens remain, so an enclosed form with a single
				// block behaves like IF.
				if (mainInputScan.Count > 0)
				{
					falseStatement = RunStatement.GetRunBlock(mainInputScan, this, wExpr);
					if (falseStatement == null)
					{
						Error = ParserMessages.ExprFormat;
						return;
					}
					LastToken = falseStatement.LastToken;
					subexprList.Add(falseStatement);

					if (!falseStatement.IsCorrect)
					{
						IsCorrect = false;
						return;
					}
					// Add rep counting stuff from falseStatement
					RepCounting |= falseStatement.RepCounting;
				}
			}

			// Code to Throw
			Expression throwCallExpr = Expression.Block(Expression.IfThen(Expression.Equal(Expression.Property(wExpr, "Error"), Expression.Constant(string.Empty, typeof(string))), 
					Expression.Assign(Expression.Property(wExpr, "Error"), Expression.Constant(ParserMessages.ExpectedBoolEquivalent, typeof(string)))), 
				Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, 
					   Expression.Constant(boolExpr.FirstToken, typeof(Token)),
					   Expression.Constant(boolExpr.LastToken, typeof(Token)),
					   Expression.Property(wExpr, "Error")))
					);

			// From here, the bool expr is trivial, so we can enumerate the cases
			if (boolExpr.IsConstant)
			{
				// A constant condition needs no runtime test: only the chosen branch's expression
				// is kept.
				bool boolVal;
				if (!ParseBoolConst(boolExpr, out boolVal))
				{
					IsCorrect = false;
					return;
				}

				if (boolVal)
				{
					expression = trueStatement.Expr;
				}
				else if (falseStatement != null)
				{
					expression = falseStatement.Expr;
				}
				else
				{
					// A false constant with no else block compiles to a no-op.
					expression = Expression.Empty();
				}
			}
			else
			{
				Expression conditionExpr = null;
				Expression statementExpr = null;
				ParameterExpression block = null;
				// Shared by the Var and String cases to hold the condition as a string for keyword
				// comparison.
				ParameterExpression strVariable = Expression.Variable(typeof(string)); // for bool output and run types;

				// From here, we're going to construct different ifs depending on the typeof(bool) expr
				switch (boolExpr.RunType)
				{
					case ReturnType.Bool:
					{
						block = Expression.Variable(typeof(bool));
						// When the condition can output a block, its value is first stored in
						// block (see the final assembly below) and the test reads that variable
						// instead of re-evaluating boolExpr.Expr.
						conditionExpr = (boolExpr.CanOutputBlock) ? (Expression)block : (Expression)boolExpr.Expr;
						if (falseStatement != null)
						{
							statementExpr = Expression.IfThenElse(conditionExpr, trueStatement.Expr, falseStatement.Expr);
						}
						else
						{
							statementExpr = Expression.IfThen(conditionExpr, trueStatement.Expr);
						}
						break;
					}
					case ReturnType.Var:
					{
						// The condition's type is only known at runtime: the value is passed
						// through ProcessPromise and ThrowIfNull, then a boxed bool is used
						// directly and a string is compared to the keywords. A number, for
						// example, fails the TypeAs string check and reaches throwCallExpr, which
						// fills wExpr.Error with ExpectedBoolEquivalent only if it is empty and
						// throws with the condition's token span.
						block = Expression.Variable(typeof(object));
						conditionExpr = (boolExpr.CanOutputBlock) ? (Expression)block : (Expression)boolExpr.Expr;
						ParameterExpression objectVariable = Expression.Variable(typeof(object));
						if (falseStatement != null)
						{
							statementExpr = Expression.Block(new[] { objectVariable },
								Expression.Assign(objectVariable, conditionExpr),
								ProcessPromise(objectVariable),
								ThrowIfNull(objectVariable, wExpr, boolExpr),
								Expression.IfThenElse(Expression.TypeIs(objectVariable, typeof(bool)),
									Expression.IfThenElse(Expression.Convert(objectVariable, typeof(bool)), trueStatement.Expr, falseStatement.Expr),
									Expression.Block(new[] { strVariable },
										Expression.Assign(strVariable, Expression.TypeAs(objectVariable, typeof(string))),
										Expression.IfThenElse(Expression.NotEqual(strVariable, Expression.Constant(null)), 
											Expression.Block(
												Expression.Assign(strVariable, Expression.Call(strVariable, typeof(string).GetMethod("ToLower", Type.EmptyTypes))),
												Expression.IfThenElse(Expression.Equal(strVariable, Expression.Constant(Keywords.TRUE)),
													trueStatement.Expr,
													Expression.IfThenElse(Expression.Equal(strVariable, Expression.Constant(Keywords.FALSE)),
														falseStatement.Expr,
														throwCallExpr))),
											throwCallExpr))));
						}
						else
						{
							// Without an else block, a string equal to TRUE runs the true block,
							// one equal to FALSE does nothing, and any other string throws; here
							// the string is compared without lowercasing.
							statementExpr = Expression.Block(new[] { objectVariable },
								Expression.Assign(objectVariable, conditionExpr),
								ProcessPromise(objectVariable),
								ThrowIfNull(objectVariable, wExpr, boolExpr),
								Expression.IfThenElse(Expression.TypeIs(objectVariable, typeof(bool)),
									Expression.IfThen(Expression.Convert(objectVariable, typeof(bool)), trueStatement.Expr),
									Expression.Block(new[] { strVariable },
										Expression.Assign(strVariable, Expression.TypeAs(objectVariable, typeof(string))),
										Expression.IfThenElse(Expression.NotEqual(strVariable, Expression.Constant(null)),
											Expression.IfThenElse(Expression.Equal(strVariable, Expression.Constant(Keywords.TRUE)),
												trueStatement.Expr,
												Expression.IfThen(Expression.NotEqual(strVariable, Expression.Constant(Keywords.FALSE)), throwCallExpr)),
											throwCallExpr))));
						}
						break;
					}
					case ReturnType.String:
					{
						// The condition is converted to string and lowercased before being
						// compared with the TRUE and FALSE keywords.
						block = Expression.Variable(typeof(object));
						conditionExpr = (boolExpr.CanOutputBlock) ? (Expression)block : (Expression)boolExpr.Expr;
						if (falseStatement != null)
						{
							statementExpr = Expression.Block(new[] { strVariable },
								Expression.Assign(strVariable,
									Expression.Call(Expression.Convert(conditionExpr, typeof(string)), typeof(string).GetMethod("ToLower", Type.EmptyTypes))),
								Expression.IfThenElse(Expression.Equal(strVariable, Expression.Constant(Keywords.TRUE)), 
									trueStatement.Expr,
									Expression.IfThenElse(Expression.Equal(strVariable, Expression.Constant(Keywords.FALSE)), 
										falseStatement.Expr,
										throwCallExpr)));
						}
						else
						{
							// With no else block, a FALSE match skips the true block and any
							// non-matching string throws.
							statementExpr = Expression.Block(new[] { strVariable },
								Expression.Assign(strVariable,
									Expression.Call(Expression.Convert(conditionExpr, typeof(string)), typeof(string).GetMethod("ToLower", Type.EmptyTypes))),
								Expression.IfThenElse(Expression.Equal(strVariable, Expression.Constant(Keywords.TRUE)), 
									trueStatement.Expr,
									Expression.IfThen(Expression.NotEqual(strVariable, Expression.Constant(Keywords.FALSE)), throwCallExpr)));
						}
						break;
					}
					default:
					{
						// Any other run type cannot serve as a condition, so parsing stops with
						// the node marked incorrect.
						boolExpr.Error = ParserMessages.ParserStopped;
						IsCorrect = false;
						return;
					}
				}

				if (!boolExpr.CanOutputBlock)
				{
					expression = statementExpr;
				}
				else
				{
					// Order matters: the condition result is stored in block, ThrowIfOutputReq
					// runs next, and only then does the branch test read block.
					expression = Expression.Block(new[] { block }, Expression.Assign(block, boolExpr.Expr), ThrowIfOutputReq(wExpr, boolExpr), statementExpr);
				}
			}

			// set up the ouput block value
			if (falseStatement != null)
			{
				// Both branches must agree on OutType; a mismatch falls back to Var. For example,
				// true block Bool and false block Null warns on the keyword token and yields Var.
				CanOutputBlock = trueStatement.CanOutputBlock || falseStatement.CanOutputBlock;
				if (trueStatement.OutType == falseStatement.OutType)
				{
					OutType = trueStatement.OutType;
				}
				else
				{
					if (trueStatement.OutType == ReturnType.Null || falseStatement.OutType == ReturnType.Null)
					{
						FirstToken.SetWarning(ParserMessages.WarnVarNullMix, Token.WarningClass.MayCauseError);
					}

					OutType = ReturnType.Var;
				}
			}
			else
			{
				CanOutputBlock = trueStatement.CanOutputBlock;
				OutType = trueStatement.OutType;
			}

			// End marks the last token covered by this statement.
			End = LastToken;
		}
	}
}
