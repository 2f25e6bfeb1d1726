using Logos.Expressions;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Logos
{
	/// <summary>
	/// \brief The `this` keyword
	/// handles the `this` keyword
	/// </summary>
	public sealed class ThisStatement : LogoExpression
	{
		readonly static int hashThis = Keywords.THIS.GetHashCode();
		/// <summary>
		/// Every statement exposes the same factory signature. Here the enclosed flag is ignored.
		/// </summary>
		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;
		static ThisStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			try
			{
				return new ThisStatement(scan, parent, wExpr);
			}
			catch
			{
				if (scan.Buffer != null)
					if (scan.Buffer.IsCorrect)
						scan.Buffer.Error = ParserMessages.ParserStopped;
				return null;
			}
		}
		/// <summary>
		/// The constructor of the `this` expression
		/// </summary>
		/// <param name="scan"> The scanner, i.e. lexical analyzer, was already constructed </param>
		/// <param name="parent"> The parent node in the syntactic tree. </param>
		/// <param name="wExpr"> The ParameterExpression that must be inserted in function calls to get the actual instance of the Workspace. </param>
		ThisStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
			: base(scan, parent, ReturnType.Null)
		{
			Class = UiClass.Keyword;
			Name = Keywords.THIS;
			ParseFirstToken();
			if (FirstToken.Hash == hashThis)
			{
				// At run time this reads the Ctrl property of the workspace's Parent.
				expression = Expression.Property(Expression.Property(wExpr, "Parent"), "Ctrl");
				RunType = ReturnType.Turtle;
				return;
			}
			Error = ParserMessages.UnexpectedToken;
		}
	}

	/// <summary>
	/// \brief The `parent` keyword
	/// handles the `parent` keyword
	/// </summary>
	public sealed class ParentStatement : LogoExpression, IMemberFunctionCall, IMemberCall
	{
		readonly static int hashParent = Keywords.PARENT.GetHashCode();
		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;
		static ParentStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			try
			{
				return new ParentStatement(scan, parent, wExpr);
			}
			catch
			{
				if (scan.Buffer != null)
					if (scan.Buffer.IsCorrect)
						scan.Buffer.Error = ParserMessages.ParserStopped;
				return null;
			}
		}
		/// <summary>
		/// The constructor of the `parent` expression
		/// </summary>
		/// <param name="scan"> The scanner, i.e. lexical analyzer, was already constructed </param>
		/// <param name="parent"> The parent node in the syntactic tree. </param>
		/// <param name="wExpr"> The ParameterExpression that must be inserted in function calls to get the actual instance of the Workspace. </param>
		ParentStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
			: base(scan, parent, ReturnType.Null)
		{
			Class = UiClass.Keyword;
			Name = Keywords.PARENT;
			ParseFirstToken();
			if (FirstToken.Hash == hashParent)
			{
				// The parent is read once into a local so the null check and the returned value
				// see the same object.
				var varParent = Expression.Variable(typeof(TurtleControl), "parent");
				expression = Expression.Block(typeof(TurtleControl), new[] { varParent },
					Expression.Assign(varParent, Expression.Property(Expression.Property(Expression.Property(wExpr, "Parent"), "Ctrl"), "Parent")),
					Expression.IfThen(
						Expression.Equal(varParent, Expression.Constant(null)),
						Expression.Block(
							Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(TurtleCtrlNames.NoParentOfFirst, typeof(string))),
							Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str,
								Expression.Constant(FirstToken, typeof(Token)),
								Expression.Constant(LastToken, typeof(Token)),
								Expression.Call(wExpr, Workspace.m_getError))))),
					varParent);
				RunType = ReturnType.Turtle;
				return;
			}
			Error = ParserMessages.UnexpectedToken;
		}
		/// <summary>
		/// Replaces the compiled expression with a delegate that runs only on a remote object. It
		/// repeats the same null-parent check and throws the same error.
		/// </summary>
		public FunctionTask ConvertToMemberCall()
		{
			// The argument array is ignored. The delegate captures this node's tokens, so it is
			// built per call rather than shared.
			var t = new Func<Workspace, object[], object>(
				delegate(Workspace w, object[] args)
				{
					TurtleControl parent = w.Parent.Ctrl.Parent;
					if (parent == null)
						throw new LogoRunException(FirstToken, LastToken, TurtleCtrlNames.NoParentOfFirst);
					return parent;
				});
			// this is not necessary but is safer in case the result is erroneously used
			expression = Expression.Constant(null, typeof(object[]));
			return new FunctionTask(t, MemberCallMode.OnlyOnRemoteObject);
		}
	}

	/// <summary>
	/// \brief The `children` keyword
	/// handles the `children` keyword
	/// </summary>
	public sealed class ChildrenStatement : LogoExpression, IMemberFunctionCall, IMemberCall
	{
		readonly static int hashChildren = Keywords.CHILDREN.GetHashCode();
		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;
		static ChildrenStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			try
			{
				return new ChildrenStatement(scan, parent, wExpr);
			}
			catch
			{
				if (scan.Buffer != null)
					if (scan.Buffer.IsCorrect)
						scan.Buffer.Error = ParserMessages.ParserStopped;
				return null;
			}
		}
		/// <summary>
		/// The constructor of the `children` expression
		/// </summary>
		/// <param name="scan"> The scanner, i.e. lexical analyzer, was already constructed </param>
		/// <param name="parent"> The parent node in the syntactic tree. </param>
		/// <param name="wExpr"> The ParameterExpression that must be inserted in function calls to get the actual instance of the Workspace. </param>
		ChildrenStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
			: base(scan, parent, ReturnType.Null)
		{
			Class = UiClass.Keyword;
			Name = Keywords.CHILDREN;
			ParseFirstToken();
			if (FirstToken.Hash == hashChildren)
			{
				// The method is looked up by name. If it is renamed, GetMethod returns null and
				// Expression.Call throws. GetImplementation then returns null and records
				// ParserStopped.
				expression = Expression.Call(Expression.Property(wExpr, "Parent"),
					typeof(Turtle).GetMethod("GetTurtlesFromChildren"));
				RunType = ReturnType.List;
				return;
			}
			Error = ParserMessages.UnexpectedToken;
		}
		/// <summary>
		/// Captures nothing, so one static instance serves every children node.
		/// </summary>
		static readonly Func<Workspace, object[], object> f =
			(Workspace w, object[] args) => w.Parent.GetTurtlesFromChildren();
		static Func<Workspace, object[], object> hp;
		public FunctionTask ConvertToMemberCall()
		{
			// As in ParentStatement, the expression is replaced with a typed null placeholder once
			// the node becomes a member call.
			expression = Expression.Constant(null, typeof(object[]));
			return new FunctionTask(f, MemberCallMode.OnlyOnRemoteObject);
		}
	}

	/// <summary>
	/// Handles the `all` keyword. It calls the static TurtleControl.AllTurtles, so the workspace
	/// parameter is never used in the expression.
	/// </summary>
	public sealed class AllStatement : LogoExpression
	{
		readonly static int hashAll = Keywords.ALL.GetHashCode();
		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;
		static AllStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			try
			{
				return new AllStatement(scan, parent, wExpr);
			}
			catch
			{
				if (scan.Buffer != null)
					if (scan.Buffer.IsCorrect)
						scan.Buffer.Error = ParserMessages.ParserStopped;
				return null;
			}
		}
		/// <summary>
		/// The constructor of the `all` expression
		/// </summary>
		/// <param name="scan"> The scanner, i.e. lexical analyzer, was already constructed </param>
		/// <param name="parent"> The parent node in the syntactic tree. </param>
		/// <param name="wExpr"> The ParameterExpression that must be inserted in function calls to get the actual instance of the Workspace. </param>
		AllStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
			: base(scan, parent, ReturnType.Null)
		{
			Class = UiClass.Keyword;
			Name = Keywords.ALL;
			ParseFirstToken();
			if (FirstToken.Hash == hashAll)
			{
				// Looked up by name without arguments. It resolves only while AllTurtles is a
				// public static parameterless method on TurtleControl.
				expression = Expression.Call(typeof(TurtleControl).GetMethod("AllTurtles"));
				RunType = ReturnType.List;
				return;
			}
			Error = ParserMessages.UnexpectedToken;
		}
	}

}
