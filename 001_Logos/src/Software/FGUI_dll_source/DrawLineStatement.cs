/*
 * Parses the LINE turtle command and compiles it into an expression tree that calls the private
 * static Result method with the workspace, both point arguments and the token spans of each
 * argument. The constructor reads the command token, then the first point, and reads a second
 * point only in the enclosed form when input remains. Otherwise the second point is a null
 * constant, which Result replaces with the workspace's own turtle control. Result turns each
 * argument into a two-element coordinate collection, taken either directly or from a turtle
 * control's position, and passes the four numbers to TurtleDrawLine. ConvertToMemberCall swaps the
 * compiled expression for one that only builds the argument array, and hands Result to an
 * ActionTask.
 */
using System;
using System.Xml.Serialization;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Reflection;
using Logos.Expressions;

namespace Logos
{
    // Draws a line in the turtle window from p1 to p2.
    // The optional p2 defaults to the workspace's turtle position.
	public sealed class DrawLineStatement: LogoExpression, IMemberActionCall
    {
#region Privates
        readonly Expression p1Expr;
        readonly Expression p2Expr;
        /// <summary>
        /// Token spans of each argument, embedded as constants so that runtime errors raised in
        /// Result point at the argument at fault; the p2 pair stays null when the second point is
        /// omitted.
        /// </summary>
        readonly Token p1ErrStartToken;
        readonly Token p1ErrStopToken;
        readonly Token p2ErrStartToken;
        readonly Token p2ErrStopToken;

        /// <summary>
        /// Any exception thrown while constructing is swallowed and turned into a null result.
        /// ParserStopped is written to the buffer only when it has no error yet, so an earlier,
        /// more specific message is kept.
        /// </summary>
        static DrawLineStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new DrawLineStatement(scan, parent, wExpr, enclosed);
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
        private DrawLineStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;

            Name = TurtleCmdNames.LINE;
            ParseFirstToken();
            // The statement parses further only when the first token's hash matches the LINE name;
            // otherwise it is marked as an unexpected token and nothing more is read.
            if (FirstToken.Hash != hashDraw)
            {
                Error = ParserMessages.UnexpectedToken;
                return;
            }

            var arg1 = ParseArgExpression(
                mainInputScan, this,
                wExpr, false, new CancellationToken(), FnCallMode.Call, "arg");

            if (arg1 == null)
            {
                Error = ParserMessages.ExprFormat;
                return;

            }
            subexprList.Add(arg1);
            LastToken = arg1.LastToken;
            End = LastToken;

            if (!arg1.IsCorrect)
            {
                IsCorrect = false;
                return;
            }

            // An argument that yields no value, or that ends at a line break, is rejected; the
            // message is set on the argument itself rather than on this statement.
            if (arg1.RunType == ReturnType.Null)
            {
                arg1.Error = ParserMessages.ExpectedValue;
                return;
            }
            if (arg1.RunType == ReturnType.Newline)
            {
                arg1.Error = ParserMessages.UnexpectedEnd;
                return;
            }

            // The first argument's repeat-counting flag is copied here; the second argument's flag
            // is ORed in below.
            RepCounting = arg1.RepCounting;

            p1ErrStartToken = arg1.FirstToken;
            p1ErrStopToken = arg1.LastToken;

            // Boxed because Result takes plain object parameters, so both a collection and a
            // turtle control can pass through.
            p1Expr = Expression.Convert(arg1.Expr, typeof(object));

            // A second point is read only in the enclosed form and only while input remains, so a
            // bare LINE with one list always draws to the turtle.
            if (enclosed && mainInputScan.Count > 0)
            {
                var arg2 = ParseArgExpression(
                    mainInputScan, this,
                    wExpr, false, new CancellationToken(), FnCallMode.Call, "arg");
                if (arg2 == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                subexprList.Add(arg2);
                LastToken = arg2.LastToken;
                End = LastToken;

                if (!arg2.IsCorrect)
                {
                    IsCorrect = false;
                    return;
                }

                if (arg2.RunType == ReturnType.Null)
                {
                    arg2.Error = ParserMessages.ExpectedValue;
                    return;
                }
                if (arg2.RunType == ReturnType.Newline)
                {
                    arg2.Error = ParserMessages.UnexpectedEnd;
                    return;
                }

                RepCounting |= arg2.RepCounting;

                p2ErrStartToken = arg2.FirstToken;
                p2ErrStopToken = arg2.LastToken;

                // Result reads a null p2 as the omitted form, so an explicit second argument
                // passes through ThrowIfNull before its value is returned; block-capable arguments
                // also pass through ThrowIfOutputReq.
                var resultObj1Var = Expression.Variable(typeof(object));
                if (arg2.CanOutputBlock)
                {
                    p2Expr =
                        Expression.Block(
                            typeof(object),
                            new[] { resultObj1Var },
                            new Expression[]
                            {
                                Expression.Assign(resultObj1Var, Expression.Convert(arg2.Expr, typeof(object))),
                                LogoExpression.ThrowIfNull(resultObj1Var, wExpr, arg2),
                                LogoExpression.ThrowIfOutputReq(wExpr, arg2),
                                resultObj1Var,
                            });

                }

                else
                {
                    p2Expr =
                        Expression.Block(
                            typeof(object),
                            new[] { resultObj1Var },
                            new Expression[]
                            {
                                Expression.Assign(resultObj1Var, Expression.Convert(arg2.Expr, typeof(object))),
                                LogoExpression.ThrowIfNull(resultObj1Var, wExpr, arg2),
                                resultObj1Var,
                            });
                }
            }
            else
            {
                // A null here makes Result fall back to the workspace's own turtle control at run
                // time.
                p2Expr = Expression.Constant(null, typeof(object));
            }

            expression = Expression.Call(
                m_Result,
                new Expression[]
                {
                    wExpr,
                    p1Expr,
                    p2Expr,
                    Expression.Constant(p1ErrStartToken, typeof(Token)),
                    Expression.Constant(p1ErrStopToken, typeof(Token)),
                    Expression.Constant(p2ErrStartToken, typeof(Token)),
                    Expression.Constant(p2ErrStopToken, typeof(Token))
                });
        }
#endregion // Privates
#region Members
        // LINE (p1) [p2]
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = new Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>(GetImplementation);
        static readonly int hashDraw = TurtleCmdNames.LINE.GetHashCode();
		/// <summary>
		/// Found by name through reflection, so renaming Result or changing its parameters breaks
		/// the compiled call.
		/// </summary>
		static readonly MethodInfo m_Result = typeof(DrawLineStatement).GetMethod("Result", BindingFlags.NonPublic | BindingFlags.Static);

        // This function will do the drawing. It is made static so it can be passed around for invocation anywhere.
        // ConvertToMemberCall() wraps it for a call on a remote turtle.
		static void Result(Workspace w, object arg_p1, object arg_p2, Token p1ErrStart, Token p1ErrStop, Token p2ErrStart, Token p2ErrStop)
		{
			// ProcessPromise may replace the argument through ref before it is type-checked; the
			// substituted default control is not passed through it.
			ProcessPromise(ref arg_p1);
			if (arg_p2 == null)
			{
				arg_p2 = w.Parent.Ctrl;
			}
			else
			{
				ProcessPromise(ref arg_p2);
			}

			ILogoRCollection r1 = null;
			ILogoRCollection r2 = null;

			// A turtle control stands for that turtle's current position. Anything else must be a
			// collection; a non-collection becomes null here and is reported below.
			if (arg_p1 is TurtleControl)
			{
				r1 = ((TurtleControl)arg_p1).Workspace.GetTurtlePos();
			}
			else
			{
				r1 = arg_p1 as ILogoRCollection;
			}

			if (arg_p2 is TurtleControl)
			{
				r2 = ((TurtleControl)arg_p2).Workspace.GetTurtlePos();
			}
			else
			{
				r2 = arg_p2 as ILogoRCollection;
			}


			// Checks run in this order: p1 present, p2 present, p1 length 2, p2 length 2. Each
			// failure is raised against that argument's token span. For example, p1 [10 20] with
			// p2 omitted and the turtle at [0 0] reaches TurtleDrawLine(10, 20, 0, 0).
			if (r1 != null)
			{
				if (r2 != null)
				{
					if (r1.Count == 2)
					{
						if (r2.Count == 2)
						{
							double p1x, p1y, p2x, p2y;
							// Conversion failures from ItemAsDouble are rethrown as
							// LogoRunException, keeping the message but moving the span to the
							// argument at fault.
							try
							{
								p1x = r1.ItemAsDouble(0);
								p1y = r1.ItemAsDouble(1);
							}
							catch (Exception ex)
							{
								throw new LogoRunException(p1ErrStart, p1ErrStop, ex.Message);
							}
							try
							{
								p2x = r2.ItemAsDouble(0);
								p2y = r2.ItemAsDouble(1);
							}
							catch (Exception ex)
							{
								throw new LogoRunException(p2ErrStart, p2ErrStop, ex.Message);
							}
							w.TurtleDrawLine(p1x, p1y, p2x, p2y);
						}
						else
						{
							throw new LogoRunException(p2ErrStart, p2ErrStop, string.Format(ParserMessages.CollectionLengthError, "2"));
						}
					}
					else
					{
						throw new LogoRunException(p1ErrStart, p1ErrStop, string.Format(ParserMessages.CollectionLengthError, "2"));
					}
				}
				else
				{
					throw new LogoRunException(p2ErrStart, p2ErrStop, ParserMessages.ExpectedCollection);
				}
			}
			else
			{
				throw new LogoRunException(p1ErrStart, p1ErrStop, ParserMessages.ExpectedCollection);
			}
		}

        /// <summary>
        /// Replaces the compiled expression with a block that evaluates both point expressions into
        /// a two-slot object array. The returned ActionTask runs Result on whichever workspace
        /// receives that array, so an omitted p2 (null in slot 1) falls back to that workspace's
        /// turtle control.
        /// </summary>
        public ActionTask ConvertToMemberCall()
        {
            var argsVar = Expression.Variable(typeof(object[]), "args");
            expression = Expression.Block(
                typeof(object[]),
                new[] { argsVar },
                new Expression[] {
                    Expression.Assign(argsVar, Expression.New(c_ObjectArray_int, Expression.Constant(2))),
                    Expression.Call(
                        argsVar,
                        m_Array_SetValue_o_int, Expression.Convert(p1Expr, typeof(object)), Expression.Constant(0)),
                    Expression.Call(
                        argsVar,
                        m_Array_SetValue_o_int, Expression.Convert(p2Expr, typeof(object)), Expression.Constant(1)),
                    argsVar});

            Action<Workspace, object[]> aDrawLine =
                (w, args) =>
                {
                    Result(w, args[0], args[1],
                        p1ErrStartToken, p1ErrStopToken, p2ErrStartToken, p2ErrStopToken);
                    return;
                };
            return new ActionTask(aDrawLine, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
        }
#endregion // Members
    }
}
