/*
 * Parses a square-bracket constant list literal into a LogoList and an expression that returns it,
 * and can later turn that list into runnable code. The constructor mirrors ConstArrayStatement,
 * except that values are appended to Value as they parse and both string kinds use the list's
 * RunType. Afterwards, either ReparseAsCode or ReparseAsFunction may rebuild the content tokens
 * with ConstCollection.StreamContent and run them through Scanner, Filter and parsing again.
 * Precompile instead hands the existing content to ParseToBlock and can store the resulting block
 * in the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Linq.Expressions;

namespace Logos
{
	public sealed class ConstListStatement : ConstCollection
	{
		// -----------------------------------------------
		// Hash codes to tokens [
		// -----------------------------------------------

		private static readonly int hashBracket = "[".GetHashCode();


		// -----------------------------------------------
		// Constructor
		//
		// Does not tidy the expression (about to be done 
		// in Parse to get the object from the interpreter).
		// -----------------------------------------------

		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;
		/// <summary>
		/// Any exception from the constructor becomes a null result, with ParserStopped put on the
		/// scanner's current token if it had no error yet.
		/// </summary>
		private static ConstListStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			try
			{
				return new ConstListStatement(scan, parent, wExpr);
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

		public LogoList Value
		{
			get;
			private set;
		}

		private ConstListStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
			: base(scan, parent)
		{
			Name = ParserMessages.ConstStatement;
			IsConstant = true;

			// Get [.
			ParseFirstToken();
			if (FirstToken.Hash == hashBracket)
			{
				stateStack.Push(State.InBrackets);

				TokenQueue brackScan = StreamBrackets(FirstToken.CodeLower);
				if (brackScan != null && stateStack.Peek() != State.Error)
				{
					LastToken = mainInputScan.Buffer;
					RunType = ReturnType.List;
					// Value exists before the loop, so each child is appended as soon as it
					// parses; for [a {b} [c]] it receives the constant value of a, then a
					// LogoArray, then a nested LogoList.
					Value = new LogoList();

					// Start scanning what's inside [].

					bool endMarker = false;
					while (brackScan.Count > 0 && !endMarker)
					{
						brackScan.BufferFront();

						switch (brackScan.Buffer.Class)
						{
							case Token.TClass.String:
							case Token.TClass.BarString:
								ConstStatement csString = new ConstStatement(brackScan, this, RunType);
								if (csString != null)
								{
									Value.AddLast(csString.ConstValue);
									subexprList.Add(csString);
								}
								else
								{
									IsCorrect = false;
									return;
								}
								break;

							case Token.TClass.Symbol:
								switch (brackScan.Buffer.CodeLower)
								{
									// Array or sublist inside.
									case "[":
										ConstListStatement sublist = Get(brackScan, this, wExpr, false) as ConstListStatement;
										if (sublist != null)
										{
											Value.AddLast(sublist.Value);
											subexprList.Add(sublist);
										}
										else
										{
											IsCorrect = false;
											return;
										}
										break;

									case "{":
										ConstArrayStatement subarray = ConstArrayStatement.Get(brackScan, this, wExpr, false) as ConstArrayStatement;
										if (subarray != null)
										{
											Value.AddLast(subarray.Value);
											subexprList.Add(subarray);
										}
										else
										{
											IsCorrect = false;
											return;
										}
										break;

									case "]":
										endMarker = true;
										break;

									default:
										IsCorrect = false;
										return;
								}
								break;

							case Token.TClass.Newline:
								if (!Configuration.AcceptNewlineInBrackets)
								{
									IsCorrect = false;
									return;
								}
								break;

							default:
								IsCorrect = false;
								return;
						}
					}

					ConstValue = Value;
					// As for arrays, the constant goes through Variable.m_GetValueCopy together
					// with the Parent property of wExpr and a null list, and the result is cast to
					// LogoList.
					expression = Expression.Convert(
						Expression.Call(Variable.m_GetValueCopy,
							Expression.Constant(ConstValue, typeof(object)),
							Expression.Property(wExpr, "Parent"),
							Expression.Constant(null, typeof(List<object>))),
						typeof(LogoList));
					End = LastToken;
				}
				else
				{
					if (mainInputScan.Buffer != null)
					{
						LastToken = mainInputScan.Buffer;
						if (LastToken.IsCorrect)
						{
							LastToken.Error = ParserMessages.ParserStopped;
						}
					}
					else
					{
						// BracketsIncomplete is used only when the main input has no current token
						// left; otherwise that token receives ParserStopped.
						Error = ParserMessages.BracketsIncomplete;
					}
					IsCorrect = false;
				}
			}
			else
			{
				Error = ParserMessages.UnexpectedToken;
			}
		}

		/// <summary>
		/// Shared by ReparseAsCode and ReparseAsFunction, so each instance can be reparsed once by
		/// either method; a second call to either one throws.
		/// </summary>
		private bool reparsed = false;
		/// <summary>
		/// Returns an empty string on success, or else an error message. The content is streamed
		/// without its outer brackets, then scanned and filtered, and the old children are
		/// discarded and replaced by what ParseScan produces only when both stages succeed.
		/// </summary>
		public string ReparseAsCode(ParameterExpression wExpr, bool allowRunType = false)
		{
			if (reparsed)
			{
				throw new ApplicationException("Should never happen.");
			}
			reparsed = true;

			TokenQueue q = new TokenQueue(TokenQueue.QClass.Brackets);
			StreamContent(q);

			string errorMessage = String.Empty;
			TokenQueue errorQueue = null;
			Scanner scanner = new Scanner();
			if (scanner.Run(q))
			{
				Filter filter = new Filter();
				if (filter.Run(scanner))
				{
					subexprList.Clear();
					errorMessage = ParseScan(filter, wExpr, allowRunType);
					if (errorMessage != String.Empty)
					{
						IsCorrect = false;
						return errorMessage;
					}
				}
				else
				{
					errorQueue = filter;
				}
			}
			else
			{
				errorQueue = scanner;
			}

			// A failed stage leaves its queue in errorQueue; the message is ParserStopped, plus
			// that queue's last token and its error when that token is marked incorrect.
			if (errorQueue != null)
			{
				errorMessage = ParserMessages.ParserStopped;
				if (errorQueue.Count > 0 && !errorQueue.ElementAt(errorQueue.Count - 1).IsCorrect)
				{
					errorMessage += Environment.NewLine + errorQueue.ElementAt(errorQueue.Count - 1).ToString() +
						" (" + errorQueue.ElementAt(errorQueue.Count - 1).Error + ')';
				}
				// The message is attached to the front token of q, moved into the buffer if
				// needed, or to this expression when q has no token.
				if (q.Buffer == null && q.Count > 0)
				{
					q.BufferFront();
				}
				if (q.Buffer != null)
				{
					q.Buffer.Error = errorMessage;
				}
				else
				{
					Error = errorMessage;
				}
				IsCorrect = false;
			}

			return errorMessage;
		}

		public string ReparseAsFunction(ParameterExpression wExpr, bool allowRunType = false)
		{
			if (reparsed)
			{
				throw new ApplicationException("Should never happen.");
			}
			reparsed = true;

			// The function is created with the list's Parent and registered through RedefFunction
			// before its body is parsed; any later failure removes it again with UndefFunction.
			Function sub = new Function(0, Parent);

			TokenQueue q = new TokenQueue(TokenQueue.QClass.Brackets);
			StreamContent(q);

			string errorMessage = String.Empty;
			TokenQueue errorQueue = null;
			Scanner scanner = new Scanner();
			if (scanner.Run(q))
			{
				Filter filter = new Filter();
				if (filter.Run(scanner))
				{
					subexprList.Clear();

					Parent.RedefFunction(sub);
					errorMessage = sub.ParseScan(filter, wExpr, allowRunType);
					// Copied before the error check, so this list's ToString shows the parsed code
					// whether or not parsing succeeded.
					subexprList.AddRange(sub.Subexpr);
					if (errorMessage == String.Empty)
					{
						errorMessage = sub.CreateRunFunc(wExpr);
						if (errorMessage == String.Empty)
						{
							// The function is stored in Value, and its OutType adopted as this
							// list's RunType, only after CreateRunFunc succeeds.
							Value.SetFixedBlock(sub, wExpr);
							RunType = sub.OutType;
						}
					}
					if (errorMessage != String.Empty)
					{
						Parent.UndefFunction(sub.Name);
						IsCorrect = false;
						return errorMessage;
					}
				}
				else
				{
					errorQueue = filter;
				}
			}
			else
			{
				errorQueue = scanner;
			}

			if (errorQueue != null)
			{
				errorMessage = ParserMessages.ParserStopped;

				if (errorQueue.Count > 0 && !errorQueue.ElementAt(errorQueue.Count - 1).IsCorrect)
				{
					errorMessage += Environment.NewLine + errorQueue.ElementAt(errorQueue.Count - 1).ToString() +
						" (" + errorQueue.ElementAt(errorQueue.Count - 1).Error + ')';
				}
				if (q.Buffer == null && q.Count > 0)
				{
					q.BufferFront();
				}
				if (q.Buffer != null)
				{
					q.Buffer.Error = errorMessage;
				}
				else
				{
					Error = errorMessage;
				}
				IsCorrect = false;
			}

			return errorMessage;
		}

		/// <summary>
		/// Returns the block from ParseToBlock, or null after putting ParserStopped on this
		/// expression. With saveInList the block is stored in Value and RunType is reset to its
		/// value from before the call; without it, RunType is not restored.
		/// </summary>
		public Expression Precompile(ParameterExpression wExpr, bool saveInList = false)
		{
			ReturnType rTypeSave = RunType;

			Expression block = ParseToBlock(wExpr, true);
			if (block != null)
			{
				if (saveInList)
				{
					Value.SetFixedBlock(block, wExpr);
					RunType = rTypeSave;
				}
			}
			else
			{
				Error = ParserMessages.ParserStopped;
				IsCorrect = false;
			}

			return block;
		}
		// -----------------------------------------------
		// Verbose output.
		// -----------------------------------------------

		public override string ToString()
		{
			// In case it's displayed before it's fully parsed.
			string retString = "[";
			// Same layout as the array form: two children a and b give "[a b]", in parentheses
			// when IsEnclosed.
			if (subexprList.Count > 0)
			{
				retString += subexprList[0].ToString();
			}
			for (int i = 1; i < subexprList.Count; i++)
			{
				retString += ' ' + subexprList[i].ToString();
			}
			retString += ']';
			if (IsEnclosed)
			{
				return '(' + retString + ')';
			}
			else
			{
				return retString;
			}
		}
	}
}
