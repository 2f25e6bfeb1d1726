/*
 * Parses a brace-delimited constant array literal into a LogoArray and an expression that yields
 * it at run time. The private constructor reads the opening brace and collects the tokens up to
 * the matching brace with StreamBrackets. It then walks them: strings and bar strings become
 * ConstStatement children, "[" and "{" recurse into ConstListStatement.Get and this class's own
 * Get, and "}" ends the walk. Each child is kept both as a value and in subexprList, which
 * ToString and ConstCollection.StreamContent read back. Get is the entry point and turns any
 * exception from the constructor into a null result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Linq.Expressions;

namespace Logos
{
	public sealed class ConstArrayStatement : ConstCollection
	{
		// -----------------------------------------------
		// Hash codes to tokens {
		// -----------------------------------------------

		private static readonly int hashBracket = "{".GetHashCode();


		// -----------------------------------------------
		// Constructor
		//
		// Does not tidy the expression (about to be done 
		// in Parse to get the object from the interpreter).
		// -----------------------------------------------

		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;
		/// <summary>
		/// Returns null when the constructor throws, and puts ParserStopped on the scanner's
		/// current token unless that token already carries an error. The nested cases below treat a
		/// null result as failure and set IsCorrect to false.
		/// </summary>
		private static ConstArrayStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			try
			{
				return new ConstArrayStatement(scan, parent, wExpr);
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

		public LogoArray Value
		{
			get;
			private set;
		}

		private ConstArrayStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
			: base(scan, parent)
		{
			Name = ParserMessages.ConstStatement;
			IsConstant = true;

			// Get {.
			ParseFirstToken();
			if (FirstToken.Hash == hashBracket)
			{
				stateStack.Push(State.InBrackets);

				// A null queue, or an Error state on top of stateStack, sends control to the else
				// branch, which reports the problem.
				TokenQueue brackScan = StreamBrackets(FirstToken.CodeLower);
				if (brackScan != null && stateStack.Peek() != State.Error)
				{
					LastToken = mainInputScan.Buffer;
					RunType = ReturnType.Array;

					// Start scanning what's inside {}.

					bool endMarker = false;
					// Values are gathered in a list first because LogoArray is constructed with
					// its length, known only after the closing brace; for {a [b c]} the list ends
					// with two entries and a LogoArray of length 2 is built.
					List<object> tmpList = new List<object>();
					while (brackScan.Count > 0 && !endMarker)
					{
						brackScan.BufferFront();

						switch (brackScan.Buffer.Class)
						{
							case Token.TClass.String:
								ConstStatement csString = new ConstStatement(brackScan, this, RunType);
								if (csString != null)
								{
									tmpList.Add(csString.ConstValue);
									subexprList.Add(csString);
								}
								else
								{
									IsCorrect = false;
									return;
								}
								break;

							case Token.TClass.BarString:
								// Unlike the String case, which passes the array's RunType, a bar
								// string is always parsed with ReturnType.String.
								ConstStatement csBarString = new ConstStatement(brackScan, this, ReturnType.String);
								if (csBarString != null)
								{
									tmpList.Add(csBarString.ConstValue);
									subexprList.Add(csBarString);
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
										ConstListStatement sublist = ConstListStatement.Get(brackScan, this, wExpr, false) as ConstListStatement;
										if (sublist != null)
										{
											tmpList.Add(sublist.Value);
											subexprList.Add(sublist);
										}
										else
										{
											IsCorrect = false;
											return;
										}
										break;

									case "{":
										ConstArrayStatement subarray = Get(brackScan, this, wExpr, false) as ConstArrayStatement;
										if (subarray != null)
										{
											tmpList.Add(subarray.Value);
											subexprList.Add(subarray);
										}
										else
										{
											IsCorrect = false;
											return;
										}
										break;

									case "}":
										endMarker = true;
										break;

									default:
										IsCorrect = false;
										return;
								}
								break;

							// Newlines inside the braces are skipped only when
							// Configuration.AcceptNewlineInBrackets is set; otherwise the whole
							// array is rejected.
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

					Value = new LogoArray(tmpList.Count);
					for (int i = 0; i < tmpList.Count; i++)
					{
						Value[i] = tmpList[i];
					}
					ConstValue = Value;
					// ConstValue is not returned directly: the expression passes it, the Parent
					// property of wExpr and a null list to Variable.m_GetValueCopy and casts the
					// result to LogoArray.
					expression = Expression.Convert(Expression.Call(Variable.m_GetValueCopy, 
						Expression.Constant(ConstValue, typeof(object)), 
						Expression.Property(wExpr, "Parent"),
						Expression.Constant(null, typeof(List<object>))), 
						typeof(LogoArray));
					End = LastToken;
				}
				else
				{
					// With no current token left in the main input, the error goes on this
					// expression as ExpectedClosingArray; otherwise that token gets ParserStopped
					// unless it already holds an error.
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
						Error = ParserMessages.ExpectedClosingArray;
					}
					IsCorrect = false;
				}
			}
			else
			{
				Error = ParserMessages.UnexpectedToken;
			}
		}

		// -----------------------------------------------
		// Verbose output.
		// -----------------------------------------------

		public override string ToString()
		{
			// In case it's displayed before it's fully parsed.
			string retString = "{";
			// Children are joined with single spaces, so children a and 3 give "{a 3}", or "({a
			// 3})" when IsEnclosed.
			if (subexprList.Count > 0)
			{
				retString += subexprList[0].ToString();
			}
			for (int i = 1; i < subexprList.Count; i++)
			{
				retString += ' ' + subexprList[i].ToString();
			}
			retString += '}';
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
