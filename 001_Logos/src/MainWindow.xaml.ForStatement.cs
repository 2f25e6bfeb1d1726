/*
 * Parses a Logo `for` statement and builds the expression tree that runs it. The constructor reads
 * a control argument and a run block, then emits a block that does the work at run time. That
 * block calls ParseCtrlList to get the iterator name, initial value, limit and step. It then
 * allocates a local variable for the iterator and loops while the sign of curr minus limit differs
 * from the sign of the step. The iterator variable is removed once the loop exits through its
 * label. RunToDouble turns each control item into a number by resolving promises, running lists
 * and non-numeric strings as code, or parsing numeric strings.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading;

namespace Logos
{
	/*
	 * Syntax:
	 * 
	 * for [ <dummy1> <from> <to> <step>? ] <block>
	 */
	public sealed class ForStatement : LoopExpression
	{
		/// <summary>
		/// Parse entry point for this statement, a delegate that points at GetImplementation.
		/// </summary>
		public static System.Func<TokenQueue,Parser,ParameterExpression,bool,LogoExpression> Get = GetImplementation;

		/// <summary>
		/// Any exception from the constructor yields null; the enclosed flag is accepted but not
		/// passed to the constructor.
		/// </summary>
		private static ForStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			try
			{
				return new ForStatement(scan,parent,wExpr);
			}
			catch
			{
				// The ParserStopped message is written only while the buffer is still correct, so
				// an earlier, more specific error is kept.
				if (scan.Buffer != null && scan.Buffer.IsCorrect)
					scan.Buffer.Error = ParserMessages.ParserStopped;
				return null;
			}
		}

		private ForStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr) : base(scan,parent)
		{
			Class = UiClass.Keyword;
			Name = Keywords.FOR;
			ParseFirstToken();

			// Parsing continues only when the first token's hash matches the FOR keyword's hash;
			// otherwise the statement gets UnexpectedToken.
			if (FirstToken.Hash == hashFor)
			{
				// Parses the bracketed control argument; null means nothing usable could be
				// parsed.
				LogoExpression ctrlArg = ParseArgExpression(mainInputScan,this,wExpr,false,CancellationToken.None,FnCallMode.Call,"arg");
				if (ctrlArg == null)
				{
					Error = ParserMessages.ExprFormat;
					return;
				}

				LastToken = ctrlArg.LastToken;
				subexprList.Add(ctrlArg);

				// A control argument that is not a list value stops parsing; the statement is
				// marked incorrect without setting its own Error.
				if (!ctrlArg.IsCorrect || !IsListValue(ctrlArg))
				{
					IsCorrect = false;
					return;
				}

				// Locals of the generated block: err receives ParseCtrlList's message, sign caches
				// the sign of the step, and iterIdx records the stack depth at which the iterator
				// variable is allocated.
				ParameterExpression err    = Expression.Variable(typeof(string),"err");
				ParameterExpression iter   = Expression.Variable(typeof(string),"iter_name");
				ParameterExpression init   = Expression.Variable(typeof(double),"init_value");
				ParameterExpression limit  = Expression.Variable(typeof(double),"limit_value");
				ParameterExpression curr   = Expression.Variable(typeof(double),"curr_value");
				ParameterExpression step   = Expression.Variable(typeof(double),"step_value");
				ParameterExpression sign   = Expression.Variable(typeof(int),"sign_value");
				ParameterExpression iterIdx = Expression.Variable(typeof(int),"iterIdx");
				ParameterExpression iterVar = Expression.Variable(typeof(Variable),"iterVar");

				ParameterExpression[] vars;
				List<Expression> bodyParts = new List<Expression>();

				// When the control list is a literal, its shape and items are checked at parse
				// time. Otherwise it is evaluated at run time.
				ConstListStatement sublist = ctrlArg as ConstListStatement;
				if (sublist != null)
				{
					vars = new ParameterExpression[] { err, iter, init, limit, curr, step, sign, iterIdx, iterVar };

					LogoList ctrlList = sublist.Value;
					// Same 3-to-4 item rule that ParseCtrlList applies at run time, here reported
					// at parse time on the argument.
					if (ctrlList.Count < 3 || ctrlList.Count > 4)
					{
						ctrlArg.Error = ParserMessages.ForCtrlListFormat;
						IsCorrect = false;
						return;
					}

					// Starts at index 1 to skip the iterator name, so only the from, to and
					// optional step items are checked. Nested lists are reparsed and precompiled
					// as code, number constants are kept, and string constants are compiled.
					// Anything else is an error.
					for(int i=1; i<sublist.Subexpr.Count; i++)
					{
						ConstListStatement item = sublist.Subexpr[i] as ConstListStatement;
						if (item != null)
						{
							string error = item.ReparseAsCode(wExpr,true);
							if (error == string.Empty)
								item.Precompile(wExpr,true);
							else
							{
								sublist.Error = ParserMessages.ListFormatError;
								IsCorrect = false;
								return;
							}
						}
						else
						if (sublist.Subexpr[i].IsConstant)
						{
							// A number constant replaces the item directly. A string constant is
							// wrapped in a new one-item list and compiled, and that list replaces
							// the item in both Subexpr and Value, so RunToDouble later runs it as
							// list code.
							ConstStatement cst = new ConstStatement(sublist.Subexpr[i]);
							if (cst.RunType == ReturnType.Double)
								sublist.Subexpr[i] = cst;
							else
							if (cst.RunType == ReturnType.String)
							{
								LogoList newCode = new LogoList();
								newCode.AddLast(cst.ToString());
								try
								{
									newCode.Compile(parent,true,cst.FirstToken.Line,cst.FirstToken.Col);
									sublist.Subexpr[i] = newCode.Expr;
									sublist.Value[i] = newCode;
								}
								catch(LogoCompilerException compExc)
								{
									sublist.Error = ParserMessages.ListFormatError;
									sublist.Subexpr[i].Error = compExc.Error;
									IsCorrect = false;
									return;
								}
								catch(Exception otherExc)
								{
									sublist.Error = ParserMessages.ListFormatError;
									sublist.Subexpr[i].Error = otherExc.Message;
									IsCorrect = false;
									return;
								}
							}
							else
							{
								sublist.Subexpr[i].Error = ParserMessages.ExpectedString;
								IsCorrect = false;
								return;
							}
						}
						else
						{
							sublist.Subexpr[i].Error = ParserMessages.ExpectedStringOrList;
							IsCorrect = false;
							return;
						}
					}

					// Any exception from ParseCtrlList, for example one thrown by RunToDouble,
					// copies its message into the workspace Error only if no error is set yet. It
					// is then rethrown as a LogoRunException spanning the control argument's
					// tokens. The trailing empty string gives the catch body the string type of
					// the try body.
					ParameterExpression exc = Expression.Variable(typeof(Exception),"exc");

					bodyParts.Add(
						Expression.TryCatch(
							Expression.Assign(err,
								Expression.Call(
									m_ParseCtrlList,
									wExpr,
									Expression.Constant(ctrlList,typeof(LogoList)),
									iter,
									init,limit,step)),
							Expression.Catch(
								exc,
								Expression.Block(
									typeof(string),
									Expression.IfThen(
										Expression.Equal(
											Expression.Property(wExpr,"Error"),
											Expression.Constant(null,typeof(string))),
										Expression.Assign(
											Expression.Property(wExpr,"Error"),
											Expression.Property(exc,"Message"))),
									Expression.Throw(
										Expression.New(
											LogoRunException.c_Token_Token_str,
											Expression.Constant(ctrlArg.FirstToken,typeof(Token)),
											Expression.Constant(ctrlArg.LastToken,typeof(Token)),
											Expression.Property(wExpr,"Error"))),
									Expression.Constant(string.Empty,typeof(string))))));
				}
				else
				{
					// The control value is only known at run time, so it is first evaluated into
					// the extra local ctrl and then passed to ParseCtrlList.
					ParameterExpression ctrl = Expression.Variable(typeof(LogoList),"ctrl");

					vars = new ParameterExpression[] { ctrl, err, iter, init, limit, curr, step, sign, iterIdx, iterVar };
					ParameterExpression exc = Expression.Variable(typeof(Exception),"exc");
					bodyParts.Add(Expression.Assign(ctrl,ParseListValue(ctrlArg,wExpr)));

					bodyParts.Add(
						Expression.TryCatch(
							Expression.Assign(err,
								Expression.Call(
									m_ParseCtrlList,
									wExpr,
									ctrl,
									iter,
									init,limit,step)),
							Expression.Catch(
								exc,
								Expression.Block(
									typeof(string),
									Expression.IfThen(
										Expression.Equal(
											Expression.Property(wExpr,"Error"),
											Expression.Constant(null,typeof(string))),
										Expression.Assign(
											Expression.Property(wExpr,"Error"),
											Expression.Property(exc,"Message"))),
									Expression.Throw(
										Expression.New(
											LogoRunException.c_Token_Token_str,
											Expression.Constant(ctrlArg.FirstToken,typeof(Token)),
											Expression.Constant(ctrlArg.LastToken,typeof(Token)),
											Expression.Property(wExpr,"Error"))),
									Expression.Constant(string.Empty,typeof(string))))));
				}

				// A non-empty message from ParseCtrlList, such as a wrong item count or a
				// non-string name, becomes a run-time error over the control argument.
				bodyParts.Add(
					Expression.IfThen(
							Expression.NotEqual(err,Expression.Constant(string.Empty,typeof(string))),
							Expression.Block(
								Expression.Assign(
									Expression.Property(wExpr,"Error"),err),
								Expression.Throw(
									Expression.New(
										LogoRunException.c_Token_Token_str,
										Expression.Constant(ctrlArg.FirstToken,typeof(Token)),
										Expression.Constant(ctrlArg.LastToken,typeof(Token)),
										Expression.Property(wExpr,"Error"))))));

				// The step's sign is computed once before the loop and compared against on every
				// test.
				bodyParts.Add(
					Expression.Assign(
							sign,
							Expression.Call(
								typeof(Math).GetMethod("Sign", new Type[] { typeof(double) }),
								step)));

				// Shared exit label, reached both when the loop test fails and when a pending
				// output ends the loop early.
				ExitTarget = Expression.Label("forExit");

				LogoExpression runBlock = RunStatement.GetRunBlock(mainInputScan,this,wExpr);
				if (runBlock == null)
				{
					Error = ParserMessages.ExprFormat;
					return;
				}

				LastToken = runBlock.LastToken;
				subexprList.Add(runBlock);

				if (!runBlock.IsCorrect)
				{
					IsCorrect = false;
					return;
				}

				List<Expression> ifBlockParts = new List<Expression>();

				// With break detection on, each iteration first checks for cancellation, then
				// records TurtleCancelled and throws before running the body.
				if (Configuration.DetectExprBreak)
				{
					ifBlockParts.Add(
						Expression.IfThen(
							Expression.Call(
								wExpr,
								Workspace.m_Cancelled),
							Expression.Block(
								Expression.Call(
									wExpr,
									Workspace.m_setError,
									Expression.Constant(TurtleCtrlNames.TurtleCancelled,typeof(string))),
								Expression.Throw(
									Expression.New(
										LogoRunException.c_Token_Token_str,
										Expression.Constant(FirstToken,typeof(Token)),
										Expression.Constant(LastToken,typeof(Token)),
										Expression.Call(
											wExpr,
											Workspace.m_getError))))));
				}

				ifBlockParts.Add(runBlock.Expr);

				// The repetition counter is initialised before the loop, incremented after each
				// body run and cleared after the exit label.
				if (runBlock.RepCounting)
					ifBlockParts.Add(
						Expression.Call(
							wExpr,
							typeof(Workspace).GetMethod("RepCounterInc")));

				// A pending output jumps straight to the exit label, so the steps after the label
				// still run.
				if (runBlock.CanOutputBlock)
					ifBlockParts.Add(
						Expression.IfThen(
							Expression.Property(
								wExpr,
								typeof(Workspace).GetProperty("PendingOutput").GetGetMethod()),
							Expression.Goto(ExitTarget)));

				// Advances curr and publishes it into the iterator variable, so the next test and
				// body see the new value.
				ifBlockParts.Add(
					Expression.AddAssign(
						curr,
						step));

				ifBlockParts.Add(
					Expression.Assign(
						Expression.Property(iterVar,"Value"),
						Expression.Convert(
							curr,
							typeof(object))));

				Expression ifBlock = Expression.Block(ifBlockParts);

				// The current stack depth is captured before allocation; RemoveLocalVariableAt
				// later receives this same index.
				bodyParts.Add(
					Expression.Assign(
						iterIdx,
						Expression.Property(wExpr,"StackTotalDepth")));

				bodyParts.Add(
					Expression.Assign(
						iterVar,
						Expression.Call(
							wExpr,
							typeof(Workspace).GetMethod("AllocateLocalVariableAnyway"),
							iter)));

				bodyParts.Add(
					Expression.Assign(
						curr,
						init));

				// The iterator variable holds the initial value before the first test, so the
				// body's first run sees `from`.
				bodyParts.Add(
					Expression.Assign(
						Expression.Property(iterVar,"Value"),
						Expression.Convert(
							init,
							typeof(object))));

				if (runBlock.RepCounting)
					bodyParts.Add(
						Expression.Call(
							wExpr,
							typeof(Workspace).GetMethod("RepCounterInit")));

				// Runs while Math.Sign(curr - limit) differs from the step's sign, so the limit is
				// inclusive. For from 1 to 3 step 1, curr takes 1, 2 and 3, with signs -1, -1 and
				// 0. At 4 the sign is 1, which equals the step's sign, and the loop exits. For
				// from 5 to 1 step 1 it exits before any iteration.
				bodyParts.Add(
					Expression.Loop(
						Expression.IfThenElse(
							Expression.NotEqual(
								Expression.Call(
									typeof(Math).GetMethod("Sign", new Type[] { typeof(double) }),
									Expression.Subtract(curr,limit)),
								sign),
							ifBlock,
							Expression.Goto(ExitTarget))));
				bodyParts.Add(Expression.Label(ExitTarget));

				if (runBlock.RepCounting)
					bodyParts.Add(
						Expression.Call(
							wExpr,
							typeof(Workspace).GetMethod("RepCounterClear")));

				bodyParts.Add(
					Expression.Call(
						wExpr,
						typeof(Workspace).GetMethod("RemoveLocalVariableAt"),
						iterIdx));

				expression = Expression.Block(vars,bodyParts);;

				// Marks this statement as counting repetitions and passes the block's output
				// capability and output type upward.
				RepCounting = true;
				CanOutputBlock = runBlock.CanOutputBlock;
				OutType = runBlock.OutType;

				End = LastToken;
			}
			else
				Error = ParserMessages.UnexpectedToken;
		}

		/// <summary>
		/// Hash compared against the first token's Hash to recognise the keyword.
		/// </summary>
		private static readonly int hashFor = Keywords.FOR.GetHashCode();

		/// <summary>
		/// Looked up by its exact signature, with the four out parameters given as by-ref types, so
		/// that Expression.Call can bind it.
		/// </summary>
		private static readonly MethodInfo m_ParseCtrlList = typeof(ForStatement).GetMethod("ParseCtrlList", new Type[] { typeof(Workspace), typeof(LogoList), typeof(string).MakeByRefType(), typeof(double).MakeByRefType(), typeof(double).MakeByRefType(), typeof(double).MakeByRefType() });
		/// <summary>
		/// Returns an empty string on success and a message otherwise, with all outputs zeroed on
		/// failure. A promise as the iterator name is resolved first, and a numeric name is
		/// formatted with NumFormat. Exceptions from RunToDouble propagate to the caller.
		/// </summary>
		public static string ParseCtrlList(Workspace w, LogoList list, out string iteratorName, out double initValue, out double limitValue, out double stepValue)
		{
			if (list.Count < 3 || list.Count > 4)
			{
				iteratorName = string.Empty;
				initValue = 0.0;
				limitValue = 0.0;
				stepValue = 0.0;
				return ParserMessages.ForCtrlListFormat;
			}

			LinkedListNode<object> ptr = list.First;
			object iterV = ptr.Value;
			{
				Promise prV = iterV as Promise;
				if (prV != null)
					iterV = prV.Result();
			}
			string iterS = iterV as string;
			if (iterS != null)
				iteratorName = iterS;
			else
			if (iterV is Double)
				iteratorName = ((double)iterV).ToString(Configuration.NumFormat);
			else
			{
				iteratorName = string.Empty;
				initValue = 0.0;
				limitValue = 0.0;
				stepValue = 0.0;
				return ParserMessages.ExpectedString;
			}

			ptr = ptr.Next;
			initValue = RunToDouble(w,ptr.Value);

			ptr = ptr.Next;
			limitValue = RunToDouble(w,ptr.Value);

			ptr = ptr.Next; 
			// Without a step item the default follows direction: from 5 to 2 gives -1, while from
			// 2 to 2 or 2 to 5 gives 1.
			if (ptr != null)
				stepValue = RunToDouble(w,ptr.Value);
			else
			if (limitValue >= initValue)
				stepValue = 1.0;
			else
				stepValue = -1.0;

			return string.Empty;
		}

		/// <summary>
		/// Resolves a promise, returns doubles directly, and runs a LogoList as code. A non-number
		/// result from the list falls through to the string handling below.
		/// </summary>
		private static double RunToDouble(Workspace w, object item)
		{
			{
				Promise prV = item as Promise;
				if (prV != null)
					item = prV.Result();
			}
			if (item is double)
				return (double)item;
			else
			{
				LogoList itemList = item as LogoList;
				if (itemList != null)
				{
					object itemObj;
					if (itemList.ExecuteCode(w,true,out itemObj))
					{
						if (itemObj != null)
						{
							{
								Promise prV = itemObj as Promise;
								if (prV != null)
									itemObj = prV.Result();
							}
							if (itemObj is double)
								return (double)itemObj;
							else
								item = itemObj;
						}
						else
						{
							// A run that produced no value is reported as ExpectedValue, unless
							// the workspace already holds an error.
							if (w.Error == string.Empty)
								w.Error = ParserMessages.ExpectedValue;
							throw new LogoRunException(w.Error);
						}
					}
					else
						throw new LogoRunException(w.Error);
				}
				// Reached with the original item or with a list's non-number result. A numeric
				// string such as "2.5" parses directly using NumFormat.
				string itemStr = item as string;
				if (itemStr != null)
				{
					double itemDbl = 0.0;
					if (Double.TryParse(itemStr,NumberStyles.Float,Configuration.NumFormat,out itemDbl))
						return itemDbl;
					else
					{
						object itemObj;
						// A non-numeric string is run as code through the workspace's parent
						// parser. Its result may be a number or a numeric string; any other result
						// throws.
						if (LogoExpression.ExecuteCode(itemStr,(Parser)w.Parent,w,true,out itemObj))
						{
							if (itemObj != null)
							{
								{
									Promise prV = itemObj as Promise;
									if (prV != null)
										itemObj = prV.Result();
								}
								if (itemObj is double)
									return (double)itemObj;
								else
								{
									itemStr = itemObj as string;
									if (itemStr != null && Double.TryParse(itemStr,NumberStyles.Float,Configuration.NumFormat,out itemDbl))
										return itemDbl;
									else
										throw new ArithmeticException(itemObj.ToString()+"\": "+ParserMessages.ExpectedNumEquivalent);
								}
							}
							else
							{
								if (w.Error == string.Empty)
									w.Error = ParserMessages.ExpectedValue;
								throw new LogoRunException(w.Error);
							}
						}
						else
							throw new LogoRunException(w.Error);
					}
				}
				// Reached for anything that is neither a number, list nor string, including a list
				// result of another type.
				throw new ArithmeticException(item.ToString()+"\": "+ParserMessages.ExpectedNumEquivalent);
			}
		}
	}
}
