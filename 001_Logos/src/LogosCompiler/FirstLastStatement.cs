/*
 * Parses a FIRST or LAST keyword followed by one argument and builds a LINQ expression tree that,
 * at run time, yields the first or last element of a collection or the first or last character of
 * the argument's text. The two public factory delegates build the statement in the matching mode
 * and turn any constructor exception into a null result. The constructor picks an element accessor
 * and a substring expression by mode. It then builds a block shaped by the argument's static run
 * type. It wraps that block in a try/catch that sends every runtime exception through
 * RethrowException, so the failure surfaces as a LogoRunException tied to this statement's tokens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Logos.Variables;

namespace Logos
{
	public sealed class FirstLastStatement : LogoExpression
	{
		private enum Mode : byte { First, Last }

		/// <summary>
		/// These hashes are compared with FirstToken.Hash to check that the keyword read matches
		/// the requested mode.
		/// </summary>
		private static readonly int hashFirst = Keywords.FIRST.GetHashCode();
		private static readonly int hashLast = Keywords.LAST.GetHashCode();

		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetFirst = GetFirstImplementation;
		/// <summary>
		/// Returns null instead of throwing. The buffer error is set only while the buffer is still
		/// marked correct, so an earlier, more specific error is kept.
		/// </summary>
		private static FirstLastStatement GetFirstImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			try
			{
				return new FirstLastStatement(scan, parent, wExpr, Mode.First);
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
		
		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetLast = GetLastImplementation;
		/// <summary>
		/// Same as GetFirstImplementation, but builds the statement in Last mode.
		/// </summary>
		private static FirstLastStatement GetLastImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			try
			{
				return new FirstLastStatement(scan, parent, wExpr, Mode.Last);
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

		/// <summary>
		/// Called from the generated catch block, and it never returns normally. It records a
		/// message on the workspace in every case. Index, argument-range, null-reference and
		/// missing-key exceptions are reported with the out-of-range message formatted with the
		/// configured origin value. A LogoRunException that already carries both tokens is rethrown
		/// unchanged, which keeps its own position. Otherwise it is rewrapped with this statement's
		/// tokens, and any other exception is wrapped with its own message.
		/// </summary>
		public static void RethrowException(Exception e, Workspace w, Token p0, Token p1)
		{
			if (e is IndexOutOfRangeException || e is ArgumentOutOfRangeException || e is NullReferenceException || e is System.Collections.Generic.KeyNotFoundException)
			{
				w.Error = string.Format(VariableMessages.OutOfRange, Configuration.DefOriginValue.ToString());
				throw new LogoRunException(p0, p1, w.Error);
			}
			if (e is LogoRunException)
			{
				w.Error = e.Message;
				LogoRunException we;
				if ((we = e as LogoRunException).FirstToken == null || we.LastToken == null)
				{
					throw new LogoRunException(p0, p1, we.Message);
				}
				else
				{
					throw e;
				}
			}
			w.Error = e.Message;
			throw new LogoRunException(p0, p1, w.Error);
		}

		/// <summary>
		/// The method is resolved by its exact parameter list so the expression tree below can call
		/// it.
		/// </summary>
		private static readonly MethodInfo m_RethrowException = typeof(FirstLastStatement).GetMethod("RethrowException", new Type[] { typeof(Exception), typeof(Workspace), typeof(Token), typeof(Token) });


		private FirstLastStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, Mode m) : base(scan, parent, LogoExpression.ReturnType.Null)
		{
			Class = UiClass.Keyword;
			int hash = 0;
			switch (m)
			{
				case Mode.First:
					hash = hashFirst;
					break;
				case Mode.Last:
					hash = hashLast;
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

                LastToken = e.LastToken;
				subexprList.Add(e);

				if (!e.IsCorrect || !IsStringOrCollectionValue(e, true))
				{
					IsCorrect = false;
					return;
				}

				// These block variables are declared up front. Each switch branch below lists only
				// the ones it uses in its own scope.
				RepCounting = e.RepCounting;
				ParameterExpression coll_var = Expression.Variable(typeof(ILogoRCollection), "coll");
				ParameterExpression str_var = Expression.Variable(typeof(string), "str");
				ParameterExpression num_var = Expression.Variable(typeof(double), "num");
				ParameterExpression bvalue_var = Expression.Variable(typeof(bool), "bvalue");
				ParameterExpression obj_var = Expression.Variable(typeof(object), "obj");

				Expression last_str_ex = null;
				MethodInfo mi = null;

				switch (m)
				{
					case Mode.First:
						mi = m_ILogoRCollection_getFirst;
						// For a string, First takes Substring(0, 1) and Last takes
						// Substring(Length - 1, 1); for "abc" these give "a" and "c". An empty
						// string makes Substring throw ArgumentOutOfRangeException, which the
						// outer catch reports as out of range.
						last_str_ex = Expression.Call(str_var, m_String_Substring_int_int, Expression.Constant(0, typeof(int)), Expression.Constant(1, typeof(int)));
						break;
					case Mode.Last:
						mi = m_ILogoRCollection_getLast;
						last_str_ex = Expression.Call(str_var, m_String_Substring_int_int, Expression.Subtract(Expression.Property(str_var, "Length"), Expression.Constant(1,typeof(int))), Expression.Constant(1, typeof(int)));
						break;
				}
				
				List<Expression> exprs = new List<Expression>();
				Expression expr;

				// The block shape follows the argument's static type. Lists, property lists and
				// arrays call the accessor directly and yield object. Strings, numbers and
				// booleans are turned into text and yield a one-character string. Var is checked
				// at run time.
				switch (e.RunType)
				{
					case ReturnType.List:
					case ReturnType.PList:
					case ReturnType.Array:
						// When the argument can produce output, its value is stored first so the
						// ThrowIfOutputReq check runs after the argument is evaluated and before
						// the element is taken.
						if (!e.CanOutputBlock)
						{
							expr = Expression.Convert(Expression.Call(e.Expr, mi), typeof(object));
						}
						else
						{
							expr = Expression.Block
							(
								typeof(object),
								new ParameterExpression[] { coll_var },
								Expression.Assign(coll_var, e.Expr),
								ThrowIfOutputReq(wExpr, e),
								Expression.Convert(Expression.Call(coll_var, mi), typeof(object))
							);
						}
						RunType = ReturnType.Var;
						break;
					case ReturnType.String:
						exprs.Add(Expression.Assign(str_var, e.Expr));
						if (e.CanOutputBlock)
						{
							exprs.Add(ThrowIfOutputReq(wExpr, e));
						}
						exprs.Add(last_str_ex);
						expr = Expression.Block
						(
							typeof(string),
							new ParameterExpression[] { str_var },
							exprs
						);
						RunType = ReturnType.String;
						break;
					case ReturnType.Double:
						exprs.Add(Expression.Assign(num_var, e.Expr));
						if (e.CanOutputBlock)
						{
							exprs.Add(ThrowIfOutputReq(wExpr, e));
						}
						// Numbers are formatted with Configuration.NumFormat, so the character
						// taken depends on that format's text for the value.
						exprs.Add(Expression.Assign(str_var, Expression.Call(num_var, m_Double_ToString, Expression.Constant(Configuration.NumFormat, typeof(System.Globalization.NumberFormatInfo)))));
						exprs.Add(last_str_ex);
						expr = Expression.Block
						(
							typeof(string),
							new ParameterExpression[] { num_var, str_var },
							exprs
						);
						RunType = ReturnType.String;
						break;
					case ReturnType.Bool:
						exprs.Add(Expression.Assign(bvalue_var, e.Expr));
						if (e.CanOutputBlock)
						{
							exprs.Add(ThrowIfOutputReq(wExpr, e));
						}
						exprs.Add(Expression.Assign(str_var, Expression.Call(bvalue_var, m_Bool_ToString)));
						exprs.Add(last_str_ex);
						expr = Expression.Block
						(
							typeof(string),
							new ParameterExpression[] { bvalue_var, str_var },
							exprs
						);
						RunType = ReturnType.String;
						break;
					case ReturnType.Var:
						// val_var receives the result from whichever run-time branch below
						// applies.
						ParameterExpression val_var = Expression.Variable(typeof(object));
						exprs.Add(Expression.Assign(obj_var, Expression.Convert(e.Expr, typeof(object))));
						exprs.Add(ProcessPromise(obj_var));
						if (e.CanOutputBlock)
						{
							exprs.Add(ThrowIfOutputReq(wExpr, e));
						}
						exprs.Add(ThrowIfNull(obj_var, wExpr, e));
						// At run time, a value that is an ILogoRCollection goes through the
						// accessor. Otherwise the value is converted with TryToWord, and a
						// non-null word gives its first or last character. Anything else sets
						// ExpectedStringOrCollection and throws with the argument's tokens.
						exprs.Add(Expression.Assign(coll_var, Expression.TypeAs(obj_var, typeof(ILogoRCollection))));
						exprs.Add
						(
							Expression.IfThenElse
							(
								Expression.NotEqual(coll_var, Expression.Constant(null)),
								Expression.Assign(val_var, Expression.Convert(Expression.Call(coll_var, mi), typeof(object))),
                                Expression.Block
                                (
									new[] { str_var },
									Expression.Assign(str_var, Expression.Call(m_String_TryToWord_o, obj_var)),
                                    Expression.IfThenElse
                                    (
                                        Expression.NotEqual(str_var, Expression.Constant(null)),
										Expression.Assign(val_var, Expression.Convert(last_str_ex, typeof(object))),
                                        Expression.Block
                                        (
                                            Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(ParserMessages.ExpectedStringOrCollection)),
                                            Expression.Throw(Expression.New(
                                                    LogoRunException.c_Token_Token_str,
                                                    Expression.Constant(e.FirstToken, typeof(Token)),
                                                    Expression.Constant(e.LastToken, typeof(Token)),
                                                    Expression.Call(wExpr, Workspace.m_getError)
                                                ))
                                        )
                                    )
                                )
							)
						);
						exprs.Add(val_var);
						expr = Expression.Block
						(
							typeof(object),
							new ParameterExpression[] { obj_var, coll_var, val_var },
							exprs
						);
						RunType = ReturnType.Var;
                        break;
					default:
						// Any other run type marks the argument as erroneous and leaves this
						// statement without an expression.
						e.Error = ParserMessages.ExpectedStringOrCollection;
						return;
				}

				Expression zero;
				Type nullType;

				// The catch value only gives the catch block the same type as the try body. It is
				// never produced, because RethrowException always throws.
				switch (RunType)
				{
					case ReturnType.String:
						zero = Expression.Constant(string.Empty, typeof(string));
						nullType = typeof(string);
						break;
					case ReturnType.Var:
					default:
						zero = Expression.Constant(null, typeof(object));
						nullType = typeof(object);
						break;
				}

				ParameterExpression exception_var = Expression.Variable(typeof(Exception), "e");

				expression = Expression.TryCatch
					(
						expr,
						Expression.Catch
						(
							exception_var,
							Expression.Block
							(
								nullType,
								Expression.Call
								(
									m_RethrowException,
									exception_var,
									wExpr,
									Expression.Constant(FirstToken, typeof(Token)),
									Expression.Constant(LastToken, typeof(Token))
								),
								zero
							)
						)
					);

				return;
			}
			Error = ParserMessages.UnexpectedToken;
			return;
		}
	}
}
