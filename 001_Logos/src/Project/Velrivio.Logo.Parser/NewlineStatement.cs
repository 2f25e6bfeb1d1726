/*
 * Parses single Logo statements from a shared token queue. Each class exposes a static Get
 * delegate that wraps a private constructor, and turns any exception into a null result that stops
 * parsing. Each constructor consumes its first token with ParseFirstToken and compares that
 * token's hash with a cached keyword hash. On a mismatch it marks the token with an error and
 * clears IsCorrect instead of throwing. A successful statement fills the inherited expression,
 * type and flag fields, often copied from a nested argument or inner expression that is also added
 * to the subexpression list. Parentheses parse a bracketed sub-queue, while include reads a file
 * and runs it through scanner, filter and block parser.
 */
#pragma warning disable 1591

using System;
using System.Linq.Expressions;
using System.Threading;

namespace Logos
{
	/// <summary>
	/// Оператор разделения строк.
	/// </summary>
	public sealed class NewlineStatement : LogoExpression
	{
		/// <summary>
		/// Factory delegate with the TokenQueue, Parser, ParameterExpression, bool signature, which
		/// the clearall, ignore and include factories in this file share.
		/// </summary>
		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
			Get = GetImplementation;

		private static NewlineStatement GetImplementation(TokenQueue scan, 
			Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			// Any exception during construction becomes a null result. The current buffer token is
			// marked ParserStopped only if it is still correct, so an earlier, more specific error
			// on it is kept.
			try {
				return new NewlineStatement(scan, parent);
			}
			catch
			{
				// Если сложилась фатальная ошибка, прерываем парсинг.
				if (scan.Buffer != null && scan.Buffer.IsCorrect)
					scan.Buffer.Error = ParserMessages.ParserStopped;
				return null;
			}
		}

		private NewlineStatement(TokenQueue scan, Parser parent)
			: base(scan, parent, ReturnType.Null)
		{
			Name = ParserMessages.NewlineStatement;
			// A Newline run type lets enclosing parsers such as ignore and parentheses see that
			// they reached a line end instead of a value.
			RunType = ReturnType.Newline;

			ParseFirstToken();

			// A token that is not a newline still yields an object, flagged incorrect, rather than
			// null.
			if (FirstToken.Class != Token.TClass.Newline)
			{
				FirstToken.Error = ParserMessages.UnexpectedToken;
				IsCorrect = false;
			}
		}

		public override string ToString()
		{
			return Name;
		}
	}

	/// <summary>
	/// Выражение clearall.
	/// </summary>
	public sealed class ClearAllStatement : LogoExpression
	{
		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
			Get = GetImplementation;

		private static ClearAllStatement GetImplementation(TokenQueue scan, 
			Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			try {
				return new ClearAllStatement(scan, parent, wExpr);
			}
			catch
			{
				// Если сложилась фатальная ошибка, прерываем парсинг.
				if (scan.Buffer != null && scan.Buffer.IsCorrect)
					scan.Buffer.Error = ParserMessages.ParserStopped;
				return null;
			}
		}

		/// <summary>
		/// hash кода clearall.
		/// </summary>
		private readonly static int hashClearAll = Keywords.CLEARALL.GetHashCode();
		
		/// <summary>
		/// The keyword is matched by comparing the token's Hash with hashClearAll, which is
		/// computed once from Keywords.CLEARALL.
		/// </summary>
		private ClearAllStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
			: base(scan, parent, ReturnType.Null)
		{
			Class = UiClass.Keyword;
			
			Name = Keywords.CLEARALL;
			CanOutputBlock = true;

			ParseFirstToken();

			// On a match, the compiled expression is a block that first calls the parameterless
			// static TurtleControl.RestartFirst, picked by the empty type array, and then calls
			// DestroyRequest on the workspace parameter. Both calls run in that order when the
			// statement executes.
			if (FirstToken.Hash == hashClearAll)
			{
				// Блок из вызова RestartFirst и вызова DestroyRequest
				expression = Expression.Block(Expression.Call(
					typeof(TurtleControl).GetMethod("RestartFirst", new Type[] { }    // void RestartFirst()
				)), Expression.Call(wExpr, typeof(Workspace).GetMethod("DestroyRequest")));
			}
			else
			{
				FirstToken.Error = ParserMessages.UnexpectedToken;
				IsCorrect = false;
			}
		}
	}

	/// <summary>
	/// Выражение Ignore.
	/// </summary>
	public sealed class IgnoreStatement : LogoExpression
	{
		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
			Get = GetImplementation;

		private static IgnoreStatement GetImplementation(TokenQueue scan, 
			Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			try {
				return new IgnoreStatement(scan, parent, wExpr);
			}
			catch
			{
				// Если сложилась фатальная ошибка, прерываем парсинг.
				if (scan.Buffer != null && scan.Buffer.IsCorrect)
					scan.Buffer.Error = ParserMessages.ParserStopped;
				return null;
			}
		}

		/// <summary>
		/// hash кода "ignore".
		/// </summary>
		private static readonly int hashIgnore = Keywords.IGNORE.GetHashCode();

		/// <summary>
		/// Parses one argument from mainInputScan and takes over its expression and flags. RunType
		/// is forced to Null so the argument's value is discarded, while OutType is kept.
		/// </summary>
		private IgnoreStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
			: base(scan, parent, ReturnType.Null)
		{
			Class = UiClass.Keyword;
			
			Name = Keywords.IGNORE;

			ParseFirstToken();

			if (FirstToken.Hash == hashIgnore)
			{
				LogoExpression arg = ParseArgExpression(mainInputScan, this, wExpr, 
					false, CancellationToken.None, FnCallMode.Call, "arg");
				if (arg == null)
				{
					FirstToken.Error = ParserMessages.ExprFormat;
					IsCorrect = false;
					return;
				}

				// The statement's span is widened to the argument before the correctness check, so
				// it covers the argument even when the argument is incorrect.
				LastToken = arg.LastToken;
				End = LastToken;

				if (!arg.IsCorrect)
				{
					IsCorrect = false;
					return;
				}

				// A Newline run type means the line ended where the argument was expected.
				if (arg.RunType == ReturnType.Newline)
				{
					FirstToken.Error = ParserMessages.UnexpectedEnd;
					IsCorrect = false;
					return;
				}

				// Copying
				CanOutputBlock = arg.CanOutputBlock;
				RepCounting = arg.RepCounting;
				expression = arg.Expr;
				subexprList.Add(arg);
				RunType = ReturnType.Null;
				OutType = arg.OutType;
			}
			else
			{
				FirstToken.Error = ParserMessages.UnexpectedToken;
				IsCorrect = false;
			}
		}
	}

	/// <summary>
	/// Выражение в скобках.
	/// </summary>
	public sealed class ParenthesesStatement : LogoExpression
	{
		/// <summary>
		/// Returns the inner expression itself on success, so correct parentheses leave no wrapper
		/// node. On failure the wrapper is returned, keeping its error state and subexpressions.
		/// </summary>
		public static Func<TokenQueue, Parser, ParameterExpression, FnCallMode, LogoExpression> 
			Get = GetImplementation;
		
		private static LogoExpression GetImplementation(TokenQueue scan, 
			Parser parent, ParameterExpression wExpr, FnCallMode m)
		{
			try {
				LogoExpression ps = new ParenthesesStatement(scan, parent, wExpr, m);
				return ps.IsCorrect? ps.Subexpr[0] : ps;
			}
			catch
			{
				// Если сложилась фатальная ошибка, прерываем парсинг.
				if (scan.Buffer != null && scan.Buffer.IsCorrect)
					scan.Buffer.Error = ParserMessages.ParserStopped;
				return null;
			}
		}

		/// <summary>
		/// hash кода "(".
		/// </summary>
		private static int hashParenthesis = "(".GetHashCode();

		/// <summary>
		/// Внутреннее выражение в скобках.
		/// </summary>
		private LogoExpression innerExpr;
		
		private ParenthesesStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, FnCallMode m)
			: base(scan, parent, ReturnType.Null)
		{
			Name = "(...)";

			ParseFirstToken();

			if (FirstToken.Hash == hashParenthesis)
			{
				// Добавляем метку в стек, чтобы учесть особенности обработки
				// содержимого.
				stateStack.Push(State.InParentheses);
				// StreamParentheses yields the tokens between the brackets as a separate queue, or
				// null when the input runs out before the brackets close.
				TokenQueue scanQueue = StreamParentheses();
				if (scanQueue != null)
				{
					// последний токен = "полезному" последнему
					LastToken = mainInputScan.Buffer;

					// Empty brackets are reported on the closing token.
					if (scanQueue.Count == 0)
					{
						LastToken.Error = ParserMessages.ParenthesesEmpty;
						IsCorrect = false;
						return;
					}

					// Вычисляем выражение в скобках
					innerExpr = ParseExpression(scanQueue, this, wExpr,
							true, CancellationToken.None, m);
					if (innerExpr == null)
					{
						FirstToken.Error = ParserMessages.ExprFormat;
						IsCorrect = false;
						return;
					}

					// The inner error is copied to the opening bracket before the inner range is
					// widened.
					if (!innerExpr.IsCorrect)
						FirstToken.Error = innerExpr.Error;

					// Копирование свойств выражения и подстановка указателей
					// на скобки.

					innerExpr.IsEnclosed = true;
					// The inner expression's range is set to span both brackets, so the expression
					// Get returns covers everything from the opening to the closing bracket.
					innerExpr.SetRange(FirstToken, LastToken);

					subexprList.Add(innerExpr);

					if (!innerExpr.IsCorrect)
					{
						IsCorrect = false;
						return;
					}

					// A Newline run type inside the brackets means the content ended before it
					// formed a value.
					if (innerExpr.RunType == ReturnType.Newline)
					{
						FirstToken.Error = ParserMessages.ParenthesesIncomplete;
						IsCorrect = false;
						return;
					}

					OutType = innerExpr.OutType;
					RunType = innerExpr.RunType;
					CanOutputBlock = innerExpr.CanOutputBlock;
					RepCounting = innerExpr.RepCounting;
					IsConstant = innerExpr.IsConstant;
					ConstValue = innerExpr.ConstValue;

					// Если лишние токены остались - возвращаем их в буфер.

					scanQueue.FlushBuffer();
					// Tokens left after the inner expression, such as a second expression inside
					// the same brackets, are wrapped in an ErrorStatement. That statement is added
					// as a subexpression so the error shows in the enclosing expression.
					if (scanQueue.Count > 0)
					{
						// Если "ошибка" в обход парсинга - надо вернуть ошибку в общее выражение.
						LogoExpression error_pair = new ErrorStatement(scanQueue, this,
							ParserMessages.ParenthesesExtraExpression);
						subexprList.Add(error_pair);

						IsCorrect = false;
						return;
					}
				}
				else  // scan == null
				{
					// Недостаточно токенов в очереди.
					if (mainInputScan.Buffer != null)
					{
						// When the stream ran out, the last buffered token gets ParserStopped
						// unless it already carries an error. With no buffered token at all, the
						// error goes on the statement itself.
						LastToken = mainInputScan.Buffer;
						if (LastToken.IsCorrect)
							LastToken.Error = ParserMessages.ParserStopped;
					}
					else
						Error = ParserMessages.ParenthesesIncomplete;

					IsCorrect = false;
					return;
				}
			}
			else
			{
				FirstToken.Error = ParserMessages.UnexpectedToken;
				IsCorrect = false;
			}
		}

		public override Expression Expr
		{
			// Forwards to the inner expression. Get normally returns innerExpr directly, so this
			// getter matters only when a wrapper is kept.
			get { return innerExpr.Expr; }
		}

		public override string ToString()
		{
			if (innerExpr != null)
				return innerExpr.ToString();
			return "()";
		}
	}

	/// <summary>
	/// Выражение выполнения внешнего файла.
	/// </summary>
	public sealed class IncludeStatement : LogoExpression
	{
		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
			Get = GetImplementation;

		private static IncludeStatement GetImplementation(TokenQueue scan, 
			Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			try {
				return new IncludeStatement(scan, parent, wExpr);
			}
			catch
			{
				// Если сложилась фатальная ошибка, прерываем парсинг.
				if (scan.Buffer != null && scan.Buffer.IsCorrect)
					scan.Buffer.Error = ParserMessages.ParserStopped;
				return null;
			}
		}

		/// <summary>
		/// hash кода "include".
		/// </summary>
		private static readonly int hashInclude = Keywords.INCLUDE.GetHashCode();

		/// <summary>
		/// Имя подключаемого файла.
		/// </summary>
		public string FileName { get; private set; }

		/// <summary>
		/// Returns the first incorrect token's full text with its error on a new line. It falls
		/// back to ScannerCrush when no token in the queue is marked.
		/// </summary>
		private static string FindScannerError(TokenQueue queue)
		{
			foreach (Token token in queue)
				if (!token.IsCorrect)
					return token.ToStringFull() + Environment.NewLine +
					token.Error;
			return ScannerMessages.ScannerCrush;
		}

		private IncludeStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
			: base(scan, parent, ReturnType.Null)
		{
			Name = Keywords.INCLUDE;
			Class = UiClass.Keyword;

			ParseFirstToken();

			if (FirstToken.Hash == hashInclude)
			{
				LogoExpression arg = ParseArgExpression(mainInputScan, this, wExpr, 
					false, CancellationToken.None, FnCallMode.Call, "arg");
				if (arg == null)
				{
					Error = ParserMessages.ExprFormat;
					return;
				}
				subexprList.Add(arg);

				LastToken = arg.LastToken;
				End = LastToken;

				// The argument must be a correct constant expression of string run type, and its
				// constant value becomes FileName.
				if (!arg.IsCorrect || !arg.IsConstant || arg.RunType != ReturnType.String)
				{
					Error = ParserMessages.ExpectedConstString;
					IsCorrect = false;
					return;
				}

				FileName = arg.ConstValue as string;

				End = LastToken;

				if (String.IsNullOrWhiteSpace(FileName))
				{
					Error = CommonMessages.EmptyString;
					return;
				}

				// Проверка имени файла.
				string fn;

				// A relative name is tried first under CodeDir, then under each
				// Configuration.Includes directory in order, and the first existing path wins. For
				// example, "lib.logo" with CodeDir "/code" tries "/code/lib.logo" first. If no
				// path exists, the error reports the last path tried.
				if (!System.IO.Path.IsPathRooted(FileName))
				{
					fn = CodeDir + System.IO.Path.DirectorySeparatorChar + FileName;
					if (!System.IO.File.Exists(fn))
					{
						bool found = false;
						foreach(string path in Configuration.Includes)
						{
							fn = path + System.IO.Path.DirectorySeparatorChar + FileName;
							if (System.IO.File.Exists(fn))
							{
								found = true;
								break;
							}
						}
						if (!found)
						{
							Error = String.Format(CommonMessages.FileNotFound, fn);
							return;
						}
					}
				}
				else
					fn = FileName;

				string text;

				// A relative path found above passes this check again; an absolute path is checked
				// only here.
				if (System.IO.File.Exists(fn))
				{
					try
					{
						using (var f = System.IO.File.OpenText(fn))
							text = f.ReadToEnd();
					}
					catch (Exception ex)
					{
						Error = ex.Message;
						return;
					}
				}
				else
				{
					Error = String.Format(CommonMessages.FileNotFound, fn);
					return;
				}

				// The text goes through Scanner and then Filter. When either stage's Run returns
				// false, the error is taken from that stage's queue by FindScannerError.
				Scanner inc_scan = new Scanner();
				
				if (inc_scan.Run(text))
				{
					Filter inc_filt = new Filter();
					if (inc_filt.Run(inc_scan))
					{
						try
						{
							// The whole included text is compiled with the same parent parser and
							// workspace parameter into this statement's expression. A
							// LogoCompilerException keeps its own Error, and any other exception
							// is prefixed with CompileError.
							expression = ParseToBlock(inc_filt, parent, wExpr, false, false);
						}
						catch (LogoCompilerException lce)
						{
							Error = lce.Error;
							return;
						}
						catch (Exception ex)
						{
							Error = ParserMessages.CompileError + Environment.NewLine + ex.Message;
							return;
						}
					}
					else
					{
						Error = FindScannerError(inc_filt);
						return;
					}
				}
				else
				{
					Error = FindScannerError(inc_scan);
					return;
				}
			}
			else
				Error = ParserMessages.UnexpectedToken;
		}
	}
}
