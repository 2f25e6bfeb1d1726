/*
 * Turns the Logo loop keywords while, until, do-while, do-until and foreach into LINQ expression
 * trees that run against a Workspace parameter. Each constructor checks that the first token's
 * hash matches its keyword. It then parses its parts in source order (condition, collection or
 * variable, and a run block from RunStatement.GetRunBlock), adding each to subexprList and
 * stopping with Error or IsCorrect = false at the first failure. From the parsed parts it builds a
 * loop that jumps to ExitTarget when the loop ends or when the block leaves output pending, with
 * optional cancellation checks and repetition-counter calls. The static factories wrap
 * construction in try/catch, flag the scan buffer with ParserStopped and return null when
 * construction throws.
 */
namespace Logos {
	using System;

	using System.Collections.Generic;
	using System.Linq.Expressions;
	using System.Threading;

	/// <summary>
	/// Base for the loop statements: the return type is fixed to Null, and ExitTarget is the label
	/// each generated loop jumps to when it leaves.
	/// </summary>
	public class LoopExpression : LogoExpression {
		#region Constructors (1) 

		/// <summary>
		/// ExitTarget stays null until a subclass has parsed enough to build its loop, so a
		/// statement that stops early carries no label.
		/// </summary>
		protected LoopExpression(TokenQueue scan, Parser parent) : base(scan, parent, ReturnType.Null) {
			this.ExitTarget = null;
		}

		#endregion Constructors 



		#region Properties (1) 

		public LabelTarget ExitTarget { get; protected set; }

		#endregion Properties 
	}

	/// <summary>
	/// Finite loop expression.
	/// 	while &lt;bool expr&gt; [&lt;block expr&gt;]
	///		until &lt;bool expr&gt; [&lt;block expr&gt;]
	/// </summary>
	public sealed class WhileStatement : LoopExpression {
		#region Public Constants (2) 

		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetWhile = GetWhileImplementation;
		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetUntil = GetUntilImplementation;

		#endregion Public Constants 

		#region Private Constants (2) 

		/// <summary>
		/// Computed once per type; the constructor compares FirstToken.Hash with one of these to
		/// confirm which keyword started the statement.
		/// </summary>
		private static readonly int hashWhile = Keywords.WHILE.GetHashCode(), hashUntil = Keywords.UNTIL.GetHashCode();

		#endregion Private Constants 

		#region Private Groups (1) 

		/// <summary>
		/// Chooses the keyword name and expected hash; Until also negates the condition when the
		/// tree is built.
		/// </summary>
		private enum Mode: byte {
			While = 0, Until
		}

		#endregion Private Groups 

		#region Constructors (1) 

		private WhileStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, Mode m) : base(scan, parent) {
			Class = UiClass.Keyword;
			// hashID is set from the mode so one constructor serves both keywords.
			int hashID = 0;
			switch (m) {
				case Mode.While: Name = Keywords.WHILE; hashID = hashWhile; break;
				case Mode.Until: Name = Keywords.UNTIL; hashID = hashUntil; break;
			}
			ParseFirstToken();

			// A first token with a different hash ends parsing with UnexpectedToken and no
			// expression; otherwise the condition is parsed before the block, matching while
			// <cond> [block].
			if (FirstToken.Hash == hashID) {
				// condition expression
				var cond = ParseArgExpression(mainInputScan, this, wExpr, false, CancellationToken.None, FnCallMode.Call, "bool");
				// A null result means nothing parsable followed the keyword; the statement returns
				// with only the error set.
				if (cond == null) {
					Error = ParserMessages.ExprFormat; return;
				}
				// LastToken moves forward after each parsed part, so the End token and the token
				// span in runtime errors cover everything consumed.
				LastToken = cond.LastToken;
				subexprList.Add(cond);
				// A condition that parses but is not a bool marks the statement incorrect without
				// setting a message here.
				if (!cond.IsCorrect || !IsBoolValue(cond)) {
					IsCorrect = false; return;
				}
				ExitTarget = Expression.Label("whileExit");
				// run block
				var run = RunStatement.GetRunBlock(mainInputScan, this, wExpr);
				if (run == null) {
					Error = ParserMessages.ExprFormat; return;
				}
				LastToken = run.LastToken;
				subexprList.Add(run);
				if (!run.IsCorrect) {
					IsCorrect = false; return;
				}
				var body = new List<Expression>(3);
				// With DetectExprBreak on, each pass first checks Workspace cancellation; if set,
				// it stores TurtleCancelled as the error and throws a LogoRunException spanning
				// FirstToken to LastToken with that error text, both tokens fixed when the tree is
				// built.
				if (Configuration.DetectExprBreak)
					body.Add(Expression.IfThen(Expression.Call(wExpr, Workspace.m_Cancelled),
						Expression.Block(
							Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(TurtleCtrlNames.TurtleCancelled, typeof(string))),
							Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(FirstToken, typeof(Token)), Expression.Constant(LastToken, typeof(Token)), Expression.Call(wExpr, Workspace.m_getError)))
						)
					));
				body.Add(run.Expr);
				// The counter is incremented after the block, once per completed pass.
				if (run.RepCounting)
					body.Add(Expression.Call(wExpr, typeof(Workspace).GetMethod("RepCounterInc")));
				// When the block can produce output, a pending output after a pass jumps to
				// ExitTarget, so an output inside the body ends the loop.
				if (run.CanOutputBlock)
					body.Add(Expression.IfThen(Expression.Property(wExpr, typeof(Workspace).GetProperty("PendingOutput").GetGetMethod()), Expression.Goto(ExitTarget)));
				var loopBody = Expression.Block(body);

				var iterExpr = new List<Expression>(3);

				// Init comes before the loop and Clear after the exit label, so both the condition
				// exit and the output exit reach the clear.
				if (run.RepCounting)
					iterExpr.Add(Expression.Call(wExpr, typeof(Workspace).GetMethod("RepCounterInit")));
				Expression condWhile = ParseBoolValue(cond, wExpr);
				// For until the test is negated, so the body runs while the condition is false;
				// until x > 3 with x starting at 1 runs for x = 1, 2, 3.
				if (m == Mode.Until) condWhile = Expression.Not(condWhile);
				// The test is at the top of each pass, so a condition that is false at the start
				// runs the body zero times.
				iterExpr.Add(Expression.Loop(
					Expression.IfThenElse(condWhile,
					loopBody,
					Expression.Goto(ExitTarget)
				)));
				// The label follows the loop so both Goto paths land after it.
				iterExpr.Add(Expression.Label(ExitTarget));
				if (run.RepCounting)
					iterExpr.Add(Expression.Call(wExpr, typeof(Workspace).GetMethod("RepCounterClear")));

				this.expression = Expression.Block(iterExpr);
				this.CanOutputBlock = run.CanOutputBlock;
				// RepCounting is taken from the condition only; the block's counting is already
				// built into the tree above.
				this.RepCounting = cond.RepCounting;
				this.OutType = run.OutType;
				this.End = this.LastToken;
			} else {
				Error = ParserMessages.UnexpectedToken;
			}
		}

		#endregion Constructors 

		#region Private Methods (2) 

		/// <summary>
		/// If the constructor throws, the buffer gets ParserStopped only when it has no error yet,
		/// so an earlier message is kept; the caller receives null.
		/// </summary>
		private static WhileStatement GetWhileImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed) {
			try { return new WhileStatement(scan, parent, wExpr, Mode.While); } catch {
				if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
				return null;
			}
		}

		/// <summary>
		/// Same guard as GetWhileImplementation, building the until form.
		/// </summary>
		private static WhileStatement GetUntilImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed) {
			try { return new WhileStatement(scan, parent, wExpr, Mode.Until); } catch {
				if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
				return null;
			}
		}

		#endregion Private Methods 
	}

	/// <summary>
	/// Finite loop expression (condition evaluated at bottom).
	/// 	do-while &lt;block expr&gt; &lt;bool expr&gt;
	///		do-until &lt;block expr&gt; &lt;bool expr&gt;
	/// </summary>
	public sealed class DoStatement : LoopExpression {
		#region Public Constants (1) 

		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetDoWhile = GetDoWhileImplementation;
		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetDoUntil = GetDoUntilImplementation;

		#endregion Public Constants 

		#region Private Constants (2) 

		/// <summary>
		/// Matched against FirstToken.Hash in the constructor to confirm the do-while or do-until
		/// keyword.
		/// </summary>
		private static readonly int hashDoWhile = Keywords.DO_WHILE.GetHashCode(), hashDoUntil = Keywords.DO_UNTIL.GetHashCode();

		#endregion Private Constants 

		#region Private Groups (1) 

		/// <summary>
		/// DoWhile negates the condition, since this loop tests for exit rather than for
		/// continuing.
		/// </summary>
		private enum Mode : byte { DoWhile = 0, DoUntil }

		#endregion Private Groups 

		#region Constructors (1) 

		private DoStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, Mode m) : base(scan, parent) {
			Class = UiClass.Keyword;
			int hashID = 0;
			switch (m) {
				case Mode.DoWhile: Name = Keywords.DO_WHILE; hashID = hashDoWhile; break;
				case Mode.DoUntil: Name = Keywords.DO_UNTIL; hashID = hashDoUntil; break;
			}
			ParseFirstToken();

			// The block is parsed before the condition, matching do-while <block> <cond>; the exit
			// label is created before the block is parsed.
			if (FirstToken.Hash == hashID) {
				ExitTarget = Expression.Label("doExit");
				// run block
				var run = RunStatement.GetRunBlock(mainInputScan, this, wExpr);
				if (run == null) {
					Error = ParserMessages.ExprFormat; return;
				}
				LastToken = run.LastToken;
				subexprList.Add(run);
				if (!run.IsCorrect) {
					IsCorrect = false; return;
				}
				// condition expression
				var cond = ParseArgExpression(mainInputScan, this, wExpr, false, CancellationToken.None, FnCallMode.Call, "bool");
				if (cond == null) {
					Error = ParserMessages.ExprFormat; return;
				}
				LastToken = cond.LastToken;
				subexprList.Add(cond);
				// As in while, a condition that is not a bool marks the statement incorrect.
				if (!cond.IsCorrect || !IsBoolValue(cond)) {
					IsCorrect = false; return;
				}
				var body = new List<Expression>(3);
				if (Configuration.DetectExprBreak)
					body.Add(Expression.IfThen(Expression.Call(wExpr, Workspace.m_Cancelled),
						Expression.Block(
							Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(TurtleCtrlNames.TurtleCancelled, typeof(string))),
							Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(FirstToken, typeof(Token)), Expression.Constant(LastToken, typeof(Token)), Expression.Call(wExpr, Workspace.m_getError)))
						)
					));
				body.Add(run.Expr);
				if (run.RepCounting) 
					body.Add(Expression.Call(wExpr, typeof(Workspace).GetMethod("RepCounterInc")));
				if (run.CanOutputBlock)
					body.Add(Expression.IfThen(Expression.Property(wExpr, typeof(Workspace).GetProperty("PendingOutput").GetGetMethod()), Expression.Goto(ExitTarget)));
				Expression loopBody = Expression.Block(body);

				var iterExpr = new List<Expression>(3);

				if (run.RepCounting) 
					iterExpr.Add(Expression.Call(wExpr, typeof(Workspace).GetMethod("RepCounterInit")));
				Expression condDo = ParseBoolValue(cond, wExpr);
				// For do-while, exit happens when the condition is false; a condition false on the
				// first check still runs the body once, then jumps out.
				if (m == Mode.DoWhile) condDo = Expression.Not(condDo);
				// Body first, then the exit test, so every run executes the body at least once.
				iterExpr.Add(Expression.Loop(
					Expression.Block(
					loopBody,
					Expression.IfThen(
					condDo,
					Expression.Goto(ExitTarget)
					)
				)));
				iterExpr.Add(Expression.Label(ExitTarget));
				if (run.RepCounting)
					iterExpr.Add(Expression.Call(wExpr, typeof(Workspace).GetMethod("RepCounterClear")));

				this.expression = Expression.Block(iterExpr);
				this.CanOutputBlock = run.CanOutputBlock;
				// RepCounting comes from the condition, as in WhileStatement.
				this.RepCounting = cond.RepCounting;
				this.OutType = run.OutType;
				this.End = this.LastToken;
			} else {
				Error = ParserMessages.UnexpectedToken;
			}
		}

		#endregion Constructors 

		#region Private Methods (2) 

		/// <summary>
		/// On a thrown exception, sets ParserStopped on the buffer only if it is still correct,
		/// then returns null.
		/// </summary>
		private static DoStatement GetDoWhileImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed) {
			try { return new DoStatement(scan, parent, wExpr, Mode.DoWhile); } catch {
				if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
				return null;
			}
		}

		/// <summary>
		/// Same guard, building the do-until form.
		/// </summary>
		private static DoStatement GetDoUntilImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed) {
			try { return new DoStatement(scan, parent, wExpr, Mode.DoUntil); } catch {
				if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
				return null;
			}
		}

		#endregion Private Methods 
	}

	/// <summary>
	/// Finite repeat loop expression.
	/// 	foreach &lt;string expr: iterVar&gt; &lt;collection expr: coll&gt; [&lt;block expr&gt;]
	/// </summary>
sealed public class ForeachStatement : LoopExpression {
		#region Public Constants (1) 

		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

		#endregion Public Constants 



		#region Private Constants (1) 

		private static readonly int hashForeach = Keywords.FOREACH.GetHashCode();

		#endregion Private Constants 



		#region Constructors (1) 

		private ForeachStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
			: base(scan, parent) {
			Class = UiClass.Keyword;
			Name = Keywords.FOREACH;
			ParseFirstToken();

			// Parts are parsed in order: a string naming the loop variable, a collection, then the
			// run block.
			if (FirstToken.Hash == ForeachStatement.hashForeach) {
				var variable = ParseArgExpression(mainInputScan, this, wExpr, false, CancellationToken.None, FnCallMode.Call, "arg");
				if (variable == null) {
					Error = ParserMessages.ExprFormat; return;
				}
				LastToken = variable.LastToken;
				subexprList.Add(variable);
				// The variable name must be a string value and, below, the collection must be a
				// collection value; otherwise the statement is marked incorrect.
				if (!variable.IsCorrect || !IsStringValue(variable)) {
					IsCorrect = false; return;
				}
				var coll = ParseArgExpression(mainInputScan, this, wExpr, false, CancellationToken.None, FnCallMode.Call, "arg");
				if (coll == null) {
					Error = ParserMessages.ExprFormat; return;
				}
				LastToken = coll.LastToken;
				subexprList.Add(coll);
				if (!coll.IsCorrect || !IsCollectionValue(coll)) {
					IsCorrect = false; return;
				}
				ExitTarget = Expression.Label("foreachExit");
				// run block
				var run = RunStatement.GetRunBlock(mainInputScan, this, wExpr);
				if (run == null) {
					Error = ParserMessages.ExprFormat; return;
				}
				LastToken = run.LastToken;
				subexprList.Add(run);
				if (!run.IsCorrect) {
					IsCorrect = false; return;
				}
				// Block-scoped locals: the evaluated collection, its enumerator, the stack depth
				// saved before allocation, and the allocated variable.
				var collVar = Expression.Variable(typeof(ILogoRCollection), "data");
				var iterVar = Expression.Variable(typeof(System.Collections.IEnumerator), "iterator");
				var idxVar = Expression.Variable(typeof(int), "itemIdx");
				var itemVar = Expression.Variable(typeof(Variable), "itemVar");
				var body = new List<Expression>(4);
				if (Configuration.DetectExprBreak)
					body.Add(Expression.IfThen(Expression.Call(wExpr, Workspace.m_Cancelled),
						Expression.Block(
							Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(TurtleCtrlNames.TurtleCancelled, typeof(string))),
							Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(FirstToken, typeof(Token)), Expression.Constant(LastToken, typeof(Token)), Expression.Call(wExpr, Workspace.m_getError)))
						)
					));
				// Each pass copies the enumerator's Current into the variable's Value before the
				// block runs, so the block sees the current item.
				body.Add(Expression.Assign(Expression.Property(itemVar, "Value"), Expression.Property(iterVar, "Current")));
				body.Add(run.Expr);
				if (run.RepCounting) 
					body.Add(Expression.Call(wExpr, typeof(Workspace).GetMethod("RepCounterInc")));
				if (run.CanOutputBlock)
					body.Add(Expression.IfThen(Expression.Property(wExpr, typeof(Workspace).GetProperty("PendingOutput").GetGetMethod()), Expression.Goto(ExitTarget)));
				Expression body1 = Expression.Block(body);
				var iterExpr = new List<Expression>(6);

				// Remarkable: Allocation of a local variable may produce an exception
				// and, therefore, ALL other expressions involving storing local 
				// variables off the stack system must occur after that allocation. 
				// In this particular case, assignment of the value of the control 
				// variable for the loop, could be evaluated before the potential 
				// exception, but it's been left after.
				iterExpr.Add(Expression.Assign(idxVar, Expression.Property(wExpr, "StackTotalDepth")));
				// Allocates a local variable with the name from the string argument; idxVar was
				// set to StackTotalDepth just before this, which is the index later passed to
				// RemoveLocalVariableAt.
				iterExpr.Add(Expression.Assign(itemVar, Expression.Call(wExpr, typeof(Workspace).GetMethod("AllocateLocalVariableAnyway"), ParseStringValue(variable, wExpr, false))));
				// recupera datos de var
				iterExpr.Add(Expression.Assign(collVar, ParseCollectionValue(coll, wExpr)));
				// collVar is typed ILogoRCollection, so GetEnumerator is called through
				// IEnumerable; the enumerator is created once, before the counter init.
				iterExpr.Add(Expression.Assign(iterVar, Expression.Call(collVar, typeof(System.Collections.IEnumerable).GetMethod("GetEnumerator"))));
				if (run.RepCounting)
					iterExpr.Add(Expression.Call(wExpr, typeof(Workspace).GetMethod("RepCounterInit")));
				// MoveNext is tested at the top; an empty collection jumps straight to exit, but
				// the variable is still allocated and then removed.
				iterExpr.Add(Expression.Loop(
					Expression.IfThenElse(
					Expression.Call(iterVar, typeof(System.Collections.IEnumerator).GetMethod("MoveNext")),
					body1,
					Expression.Goto(ExitTarget)
				)));
				iterExpr.Add(Expression.Label(ExitTarget));
				if (run.RepCounting)
					iterExpr.Add(Expression.Call(wExpr, typeof(Workspace).GetMethod("RepCounterClear")));
				// Runs after the exit label, so the variable is removed on both the normal end and
				// the output exit.
				iterExpr.Add(Expression.Call(wExpr, typeof(Workspace).GetMethod("RemoveLocalVariableAt"), idxVar));

				// The block declares the four locals, limiting their scope to this statement's
				// tree.
				this.expression = Expression.Block(new[] { collVar, iterVar, idxVar, itemVar }, iterExpr);
				this.CanOutputBlock = run.CanOutputBlock;
				// RepCounting comes from the collection or variable expressions, not from the
				// block.
				this.RepCounting = coll.RepCounting || variable.RepCounting;
				this.OutType = run.OutType;
				this.End = this.LastToken;
			} else {
				Error = ParserMessages.UnexpectedToken;
			}
		}

		#endregion Constructors 



		#region Private Methods (1) 

		/// <summary>
		/// On a thrown exception, flags the buffer with ParserStopped only if it has no error yet,
		/// and returns null.
		/// </summary>
		private static ForeachStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed) {
			try { return new ForeachStatement(scan, parent, wExpr); } catch {
				if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
				return null;
			}
		}

		#endregion Private Methods 
	}
}
