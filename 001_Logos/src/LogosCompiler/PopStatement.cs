/*
 * Parses POP or DEQUEUE followed by one list argument and builds an expression that reads the
 * list's FirstValue, throws a CollectionEmpty run error when that value is null, removes the first
 * element and returns the value read. The two factory delegates differ only in the keyword hash
 * the constructor requires; the generated tree is the same in both modes. A constructor exception
 * becomes a null result, with ParserStopped set on a buffer that is still marked correct.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Logos
{
	public sealed class PopStatement : LogoExpression
	{
		private enum Mode : byte { Pop, Dequeue }

		private static readonly int hashPop = Keywords.POP.GetHashCode();
		private static readonly int hashDequeue = Keywords.DEQUEUE.GetHashCode();

		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetPop = GetPopImplementation;
		private static PopStatement GetPopImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			try
			{
				return new PopStatement(scan, parent, wExpr, Mode.Pop);
			}
			catch
			{
				if (scan.Buffer != null && scan.Buffer.IsCorrect)
				{
					scan.Buffer.Error = ParserMessages.ParserStopped;
				}
				return null;
			}
		}

		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetDequeue = GetDequeueImplementation;
		private static PopStatement GetDequeueImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			try
			{
				return new PopStatement(scan, parent, wExpr, Mode.Dequeue);
			}
			catch
			{
				if (scan.Buffer != null && scan.Buffer.IsCorrect)
				{
					scan.Buffer.Error = ParserMessages.ParserStopped;
				}
				return null;
			}
		}

		private PopStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, Mode m) : base(scan, parent, LogoExpression.ReturnType.Null)
		{
			Class = UiClass.Keyword;
			int hash = 0;
			switch (m)
			{
				case Mode.Pop:
					hash = hashPop;
					break;
				case Mode.Dequeue:
					hash = hashDequeue;
					break;
			}

			ParseFirstToken();
			Name = FirstToken.CodeLower;

			// If the keyword does not match the mode, the constructor records UnexpectedToken and
			// builds no expression.
			if (FirstToken.Hash == hash)
			{
				LogoExpression e;
				if ((e = ParseArgExpression(mainInputScan, this, wExpr, false, default(System.Threading.CancellationToken), FnCallMode.Call, "arg")) == null)
				{
					Error = ParserMessages.ExprFormat;
					return;
				}
				subexprList.Add(e);
				LastToken = e.LastToken;
				End = LastToken;

				// The argument is already kept as a child and the token range already extended
				// before this check, so a rejected argument still appears in the statement.
				if (!e.IsCorrect || !IsListValue(e))
				{
					IsCorrect = false;
					return;
				}
				RepCounting = e.RepCounting;
				ParameterExpression coll_var = Expression.Variable(typeof(LogoList), "list");
				ParameterExpression obj_var = Expression.Variable(typeof(object), "val");
				List<Expression> exprs = new List<Expression>();
				exprs.Add(Expression.Assign(coll_var, ParseListValue(e, wExpr)));
				// The value is read before RemoveFirst so that the removed element is what the
				// expression returns.
				exprs.Add(Expression.Assign(obj_var, Expression.Property(coll_var, "FirstValue")));
				// A null FirstValue is reported as an empty collection. The error is set on the
				// workspace and thrown with the argument's tokens, and no element is removed.
				exprs.Add(Expression.IfThen(
					Expression.Equal(obj_var, Expression.Constant(null)),
                    Expression.Block(
                        Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(Variables.VariableMessages.CollectionEmpty, typeof(string))),
                        Expression.Throw(Expression.New(
                            LogoRunException.c_Token_Token_str,
                            Expression.Constant(e.FirstToken, typeof(Token)),
                            Expression.Constant(e.LastToken, typeof(Token)),
                            Expression.Call(wExpr, Workspace.m_getError)
                        ))
                    )
				));
				exprs.Add(Expression.Call(coll_var, typeof(LogoList).GetMethod("RemoveFirst")));
				exprs.Add(obj_var);
				// The block is typed object, so its result is the value stored in obj_var,
				// matching RunType Var.
				expression = Expression.Block(typeof(object), new[] { coll_var, obj_var }, exprs);

				RunType = ReturnType.Var;
				return;
			}
			Error = ParserMessages.UnexpectedToken;
			return;
		}
	}
}
