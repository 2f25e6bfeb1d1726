/*
 * Turns four turtle-graphics primitives (the three arc commands, render, mouse position and screen
 * save) from a token queue into LINQ expression trees that call Workspace members when the program
 * runs. Each class's static Get delegate wraps a private constructor in try/catch, so an exception
 * during parsing yields null and, if the token buffer still reports no error, marks it with
 * ParserStopped. A constructor checks the first token, parses its arguments with
 * ParseArgExpression, records them in subexprList, and extends LastToken/End before it assigns
 * expression. ArcStatement and RenderStatement can later swap that expression for one that only
 * packs the evaluated arguments into an object array, with an ActionTask that unpacks them and
 * makes the Workspace call.
 */
using System;
using System.Linq.Expressions;
using System.Threading;
using Logos.Expressions;

namespace Logos
{
	public sealed class ArcStatement : LogoExpression, IMemberActionCall, IMemberCall
	{
		/// <summary>
		/// Selects the command name the first token must match and the Workspace method the arc is
		/// drawn with.
		/// </summary>
		private enum Mode { Center, Left, Right }

		private readonly Mode mode;
		/// <summary>
		/// Token span of the radius argument, kept so a negative radius found at run time can be
		/// reported at its source position, in both the compiled expression and the remote action.
		/// </summary>
		private readonly Token rErrStart;
		private readonly Token rErrStop;
		private readonly Expression angleExpr;
		private readonly Expression radiusExpr;

		/// <summary>
		/// The enclosed flag is ignored, since arcs take exactly two arguments.
		/// </summary>
		private static ArcStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			try
			{
				return new ArcStatement(scan, parent, wExpr, Mode.Center);
			}
			catch
			{
				// An error already set on the buffer is left in place, so only a buffer without
				// one gets ParserStopped.
				if (scan.Buffer != null && scan.Buffer.IsCorrect)
				{
					scan.Buffer.Error = ParserMessages.ParserStopped;
				}
			}
			return null;
		}
		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

		private static ArcStatement GetRightImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			try
			{
				return new ArcStatement(scan, parent, wExpr, Mode.Right);
			}
			catch
			{
				if (scan.Buffer != null && scan.Buffer.IsCorrect)
				{
					scan.Buffer.Error = ParserMessages.ParserStopped;
				}
			}
			return null;
		}
		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetRight = GetRightImplementation;

		private static ArcStatement GetLeftImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			try
			{
				return new ArcStatement(scan, parent, wExpr, Mode.Left);
			}
			catch
			{
				if (scan.Buffer != null && scan.Buffer.IsCorrect)
				{
					scan.Buffer.Error = ParserMessages.ParserStopped;
				}
			}
			return null;
		}
		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetLeft = GetLeftImplementation;

		private ArcStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, Mode m)
			: base(scan, parent, ReturnType.Null)
		{
			Class = UiClass.Primitive;
			mode = m;
			string turtleName;
			string turtleCallName;
			// Center is also the default, so an unknown mode parses as the plain arc command
			// calling TurtleDrawArc.
			switch (m)
			{
				case Mode.Right:
					turtleCallName = TurtleCmdNames.ARCR;
					Name = TurtleCmdNames.ARCR;
					turtleName = "TurtleArcRight2D";
					break;
				case Mode.Left:
					turtleCallName = TurtleCmdNames.ARCL;
					Name = TurtleCmdNames.ARCL;
					turtleName = "TurtleArcLeft2D";
					break;
				case Mode.Center:
				default:
					turtleCallName = TurtleCmdNames.ARC;
					Name = TurtleCmdNames.ARC;
					turtleName = "TurtleDrawArc";
					break;
			}
			ParseFirstToken();
			// The first token must be an identifier whose lower-cased text equals the chosen
			// command name, so in Right mode "ARCR 90 50" matches but "arc 90 50" gets
			// UnexpectedToken.
			if (FirstToken.Class == Token.TClass.Identifier && FirstToken.CodeLower == turtleCallName)
			{
				// The first argument is the angle; it must be numeric but its sign is not checked
				// anywhere.
				var scanExpr = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");
				if (scanExpr == null)
				{
					Error = ParserMessages.ExprFormat;
					return;
				}
				subexprList.Add(scanExpr);
				// The subexpression is already recorded when this fails; only IsCorrect is cleared
				// and no message is set here.
				if (!scanExpr.IsCorrect || !IsNumValue(scanExpr))
				{
					IsCorrect = false;
					return;
				}
				angleExpr = ParseNumValue(scanExpr, wExpr);

				var scanExpr1 = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");
				if (scanExpr1 == null)
				{
					Error = ParserMessages.ExprFormat;
					return;
				}
				// The statement's extent runs through the radius argument, the last token it
				// consumes.
				LastToken = scanExpr1.LastToken;
				subexprList.Add(scanExpr1);
				rErrStart = scanExpr1.FirstToken;
				rErrStop = scanExpr1.LastToken;
				End = LastToken;
				if (!scanExpr1.IsCorrect || !IsNumValue(scanExpr1))
				{
					IsCorrect = false;
					return;
				}
				radiusExpr = ParseNumValue(scanExpr1, wExpr);

				// The statement counts as repeat-counting if either argument does.
				RepCounting = scanExpr.RepCounting || scanExpr1.RepCounting;
				// For "arc 90 -5" the radius test fails, so the workspace Error is set to
				// ExpectedNonNegative and a LogoRunException spanning the "-5" tokens is thrown
				// with that message; a radius of 0 is accepted and drawn. The method name chosen
				// above is looked up by reflection, so it must match a public Workspace method
				// taking (angle, radius).
				expression = Expression.IfThenElse(
					Expression.GreaterThanOrEqual(radiusExpr, Expression.Constant(0.0, typeof(double))),
					Expression.Call(wExpr, typeof(Workspace).GetMethod(turtleName), angleExpr, radiusExpr),
					Expression.Block(
						Expression.Assign(Expression.Property(wExpr, typeof(Workspace).GetProperty("Error").GetSetMethod()), Expression.Constant(ParserMessages.ExpectedNonNegative, typeof(string))),
						Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(rErrStart, typeof(Token)), Expression.Constant(rErrStop, typeof(Token)), Expression.Property(wExpr, "Error")))
					));
			}
			else
			{
				Error = ParserMessages.UnexpectedToken;
			}
		}

		// Convert to remote call
		public ActionTask ConvertToMemberCall()
		{
			// The new expression is a block that yields a two-element object array holding the
			// boxed angle at index 0 and the radius at index 1, which are the indices the action
			// below reads.
			var args = Expression.Variable(typeof(object[]), "args");
			var exprArgs = Expression.Block(typeof(object[]), new[] { args },
				Expression.Assign(args, Expression.New(LogoExpression.c_ObjectArray_int, Expression.Constant(2, typeof(int)))),
				Expression.Call(args, LogoExpression.m_Array_SetValue_o_int, Expression.Convert(angleExpr, typeof(object)), Expression.Constant(0, typeof(int))),
				Expression.Call(args, LogoExpression.m_Array_SetValue_o_int, Expression.Convert(radiusExpr, typeof(object)), Expression.Constant(1, typeof(int))),
				args
				);

			// From here on, evaluating this statement only builds the argument array; the drawing
			// happens in the returned action.
			expression = exprArgs;
			Action<Workspace, object[]> actionTask = null;
			// Each of the three modes assigns an action, and the switch has no default branch.
			switch (mode)
			{
				case Mode.Left:
					actionTask = (w, a) =>
					{
						// The unboxing casts need the boxed values to be doubles; the same
						// non-negative radius rule as the compiled path is repeated here, using
						// the captured token span.
						double r = (double)a[1];
						if (r >= 0)
						{
							w.TurtleArcLeft2D((double)a[0], r);
						}
						else
						{
							throw new LogoRunException(rErrStart, rErrStop, ParserMessages.ExpectedNonNegative);
						}
					};
					break;
				case Mode.Right:
					actionTask = (w, a) =>
					{
						double r = (double)a[1];
						if (r >= 0)
						{
							w.TurtleArcRight2D((double)a[0], r);
						}
						else
						{
							throw new LogoRunException(rErrStart, rErrStop, ParserMessages.ExpectedNonNegative);
						}
					};
					break;
				case Mode.Center:
					actionTask = (w, a) =>
					{
						double r = (double)a[1];
						if (r >= 0)
						{
							w.TurtleDrawArc((double)a[0], r);
						}
						else
						{
							throw new LogoRunException(rErrStart, rErrStop, ParserMessages.ExpectedNonNegative);
						}
					};
					break;
			}
			// The flags mark the action as one to run on the remote object, with a remote call
			// preferred.
			return new ActionTask(actionTask, MemberCallMode.OnlyOnRemoteObject | MemberCallMode.PreferRemoteCall);
		}
	}

	public sealed class RenderStatement : LogoExpression, IMemberActionCall, IMemberCall
	{
		/// <summary>
		/// The four arguments of RenderForeground: function, alpha, then two collections that
		/// default to null.
		/// </summary>
		private readonly Expression fnExpr;
		private readonly Expression alphaExpr;
		private readonly Expression p0Expr;
		private readonly Expression p1Expr;

		private static RenderStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			try
			{
				return new RenderStatement(scan, parent, wExpr, enclosed);
			}
			catch
			{
				if (scan.Buffer != null && scan.Buffer.IsCorrect)
				{
					scan.Buffer.Error = ParserMessages.ParserStopped;
				}
			}
			return null;
		}

		private RenderStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
			: base(scan, parent, ReturnType.Null)
		{
			Class = UiClass.Primitive;
			Name = TurtleCmdNames.RENDER;
			ParseFirstToken();
			// The first token is matched by comparing its Hash to the hash of the RENDER name
			// rather than by its text.
			if (FirstToken.Hash == RenderStatement.hashRender)
			{
				var scanExpr = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");
				if (scanExpr == null)
				{
					Error = ParserMessages.ExprFormat;
					return;
				}
				LastToken = scanExpr.LastToken;
				subexprList.Add(scanExpr);
				if (!scanExpr.IsCorrect || !IsFuncValue(scanExpr))
				{
					IsCorrect = false;
					return;
				}
				RepCounting = scanExpr.RepCounting;
				fnExpr = ParseFuncValue(scanExpr, wExpr);
				// Defaults used when the optional trailing arguments are absent: null for both
				// collections and 100 for alpha.
				p0Expr = Expression.Constant(null, typeof(ILogoRCollection));
				p1Expr = Expression.Constant(null, typeof(ILogoRCollection));
				alphaExpr = Expression.Constant(100.0, typeof(double));
				// Alpha and the two collections are read only when the caller passes enclosed and
				// tokens remain; they are positional, so p0 needs alpha first and p1 needs p0
				// first.
				if (enclosed && mainInputScan.Count > 0)
				{
					var alphaScan = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");
					if (alphaScan == null)
					{
						Error = ParserMessages.ExprFormat;
						return;
					}
					LastToken = alphaScan.LastToken;
					subexprList.Add(alphaScan);
					if (!alphaScan.IsCorrect || !IsNumValue(alphaScan))
					{
						IsCorrect = false;
						return;
					}
					RepCounting |= alphaScan.RepCounting;

					// A constant alpha is stored as a double constant, which requires its
					// ConstValue to be a boxed double.
					if (alphaScan.IsConstant)
					{
						alphaExpr = Expression.Constant((double)alphaScan.ConstValue, typeof(double));
					}
					else
					{
						alphaExpr = ParseNumValue(alphaScan, wExpr);
					}
					if (mainInputScan.Count > 0)
					{
						var p0Scan = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");
						if (p0Scan == null)
						{
							Error = ParserMessages.ExprFormat;
							return;
						}
						subexprList.Add(p0Scan);
						LastToken = p0Scan.LastToken;
						End = LastToken;
						if (!p0Scan.IsCorrect || !IsCollectionValue(p0Scan))
						{
							IsCorrect = false;
							return;
						}
						p0Expr = ParseCollectionValue(p0Scan, wExpr);
						if (mainInputScan.Count > 0)
						{
							var p1Scan = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");
							if (p1Scan == null)
							{
								Error = ParserMessages.ExprFormat;
								return;
							}
							subexprList.Add(p1Scan);
							LastToken = p1Scan.LastToken;
							End = LastToken;
							if (!p1Scan.IsCorrect || !IsCollectionValue(p1Scan))
							{
								IsCorrect = false;
								return;
							}
							p1Expr = ParseCollectionValue(p1Scan, wExpr);
							RepCounting |= p0Scan.RepCounting || p1Scan.RepCounting;
						}
					}
				}
				// Calls RenderForeground through the cached method info, passing the parsed or
				// default values in the same order that renderAction unpacks.
				expression = Expression.Call(wExpr, Workspace.m_RenderForeground, fnExpr, alphaExpr, p0Expr, p1Expr);
				RunType = ReturnType.Null;
				End = LastToken;
			}
			else
			{
				Error = ParserMessages.UnexpectedToken;
			}
		}

		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;
		/// <summary>
		/// The hash is computed once at type initialisation and compared with each first token's
		/// Hash.
		/// </summary>
		private static readonly int hashRender = TurtleCmdNames.RENDER.GetHashCode();
		// Convert to remote call: w.RenderForeground(fun, alpha, p0p0, p1p1)
		private static readonly Action<Workspace, object[]> renderAction = (w, args) =>
			w.RenderForeground((Function)args[0], (double)args[1], (ILogoRCollection)args[2], (ILogoRCollection)args[3]);

		/// <summary>
		/// Packs function, alpha, p0 and p1 at indices 0 to 3, the positions renderAction casts
		/// back to Function, double and ILogoRCollection.
		/// </summary>
		public ActionTask ConvertToMemberCall()
		{
			var args = Expression.Variable(typeof(object[]), "args");
			var exprArgs = Expression.Block(typeof(object[]), new[] { args },
				Expression.Assign(args, Expression.New(LogoExpression.c_ObjectArray_int, Expression.Constant(4, typeof(int)))),
				Expression.Call(args, LogoExpression.m_Array_SetValue_o_int, Expression.Convert(fnExpr, typeof(object)), Expression.Constant(0, typeof(int))),
				Expression.Call(args, LogoExpression.m_Array_SetValue_o_int, Expression.Convert(alphaExpr, typeof(object)), Expression.Constant(1, typeof(int))),
				Expression.Call(args, LogoExpression.m_Array_SetValue_o_int, Expression.Convert(p0Expr, typeof(object)), Expression.Constant(2, typeof(int))),
				Expression.Call(args, LogoExpression.m_Array_SetValue_o_int, Expression.Convert(p1Expr, typeof(object)), Expression.Constant(3, typeof(int))),
				args
				);
			expression = exprArgs;
			var actionTask = renderAction;
			return new ActionTask(actionTask, MemberCallMode.OnlyOnRemoteObject | MemberCallMode.PreferRemoteCall);
		}
	}

	public sealed class MousePosStatement : LogoExpression
	{
		private static MousePosStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			try
			{
				return new MousePosStatement(scan, parent, wExpr);
			}
			catch
			{
				if (scan.Buffer != null && scan.Buffer.IsCorrect)
				{
					scan.Buffer.Error = ParserMessages.ParserStopped;
				}
			}
			return null;
		}
		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

		private MousePosStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
			: base(scan, parent, ReturnType.Null)
		{
			Class = UiClass.Primitive;
			Name = TurtleCmdNames.MOUSEPOS;
			ParseFirstToken();
			// The first token is matched by hash, and no arguments are parsed after it.
			if (FirstToken.Hash == MousePosStatement.hashMousepos)
			{
				// GetMousePos is found by reflection and called with no arguments.
				expression = Expression.Call(wExpr, typeof(Workspace).GetMethod("GetMousePos"));
				// RunType Array replaces the Null passed to the base constructor, so this
				// primitive yields a value.
				RunType = ReturnType.Array;
			}
			else
			{
				Error = ParserMessages.UnexpectedToken;
			}
		}
		private static readonly int hashMousepos = TurtleCmdNames.MOUSEPOS.GetHashCode();
	}

	public sealed class SaveScrStatement : LogoExpression
	{
		private static SaveScrStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			try
			{
				return new SaveScrStatement(scan, parent, wExpr);
			}
			catch
			{
				if (scan.Buffer != null && scan.Buffer.IsCorrect)
				{
					scan.Buffer.Error = ParserMessages.ParserStopped;
				}
			}
			return null;
		}
		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

		private SaveScrStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
			: base(scan, parent, ReturnType.Null)
		{
			Class = UiClass.Primitive;
			Name = TurtleCmdNames.SAVESCR;
			ParseFirstToken();
			if (FirstToken.Hash == SaveScrStatement.hashSaveScr)
			{
				// Takes exactly one argument, which must be a string: the file name to save to.
				var scanExpr = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");
				if (scanExpr == null)
				{
					Error = ParserMessages.ExprFormat;
					return;
				}
				subexprList.Add(scanExpr);
				LastToken = scanExpr.LastToken;
				End = LastToken;
				// As with the other primitives, a bad argument only clears IsCorrect after the
				// subexpression and its end token are recorded.
				if (!scanExpr.IsCorrect || !IsStringValue(scanExpr))
				{
					IsCorrect = false;
					return;
				}
				RepCounting = scanExpr.RepCounting;
				ParseStringValue(scanExpr, wExpr, false);
				// When GrfxTarget is null the statement does nothing and raises no error;
				// otherwise the name is passed through the static AddCurrentDir before
				// SaveImageFile gets it.
				expression = Expression.IfThen(Expression.NotEqual(Expression.Property(wExpr, "GrfxTarget"), Expression.Constant(null)),
											Expression.Call(Expression.Property(wExpr, "GrfxTarget"), typeof(ITurtleGrfxInOut).GetMethod("SaveImageFile"),
																Expression.Call(typeof(Workspace).GetMethod("AddCurrentDir"), ParseStringValue(scanExpr, wExpr, false))
											));
			}
			else
			{
				Error = ParserMessages.UnexpectedToken;
			}
		}
		/// <summary>
		/// Cached hash of the SAVESCR name, compared with the first token's Hash in the
		/// constructor.
		/// </summary>
		private static readonly int hashSaveScr = TurtleCmdNames.SAVESCR.GetHashCode();
	}
}
