/*
 * Base for constant list and array literals: it starts with ReturnType.Null and can rebuild the
 * token stream of its content through StreamContent, which ConstListStatement uses to scan a list
 * again as code.
 */
using System;
using System.Linq.Expressions;

namespace Logos
{
	public class ConstCollection : LogoExpression
	{
		// -----------------------------------------------
		// Constructor
		// -----------------------------------------------

		protected ConstCollection(TokenQueue scan, Parser parent)
			: base(scan, parent, ReturnType.Null)
		{ }


		// -----------------------------------------------
		// Verbose output.
		// -----------------------------------------------

		protected void StreamContent(TokenQueue queue, bool encapsulated = false)
		{
			// Nested collections are streamed with encapsulated set, so their own bracket tokens
			// wrap their content, while the outermost call leaves its brackets out.
			if (encapsulated)
			{
				queue.Enqueue(FirstToken);
			}

			foreach (LogoExpression item in subexprList)
			{
				ConstStatement cs = item as ConstStatement;
				if (cs != null)
				{
					switch (cs.FirstToken.Class)
					{
						case Token.TClass.String:
						case Token.TClass.Number:
							queue.Enqueue(cs.FirstToken);
							break;
						case Token.TClass.BarString:
							// A bar string is re-emitted as a new token built from the constant's
							// Name at its original line and column; string and number tokens are
							// reused as they are.
							queue.Enqueue(new Token(cs.Name, Token.TClass.BarString, cs.FirstToken.Line, cs.FirstToken.Col));
							break;
						default:
							throw new LogoRunException(cs.FirstToken, cs.LastToken, ParserMessages.UnexpectedToken);
					}
				}
				else
				{
					// Children that are neither ConstStatement nor ConstCollection add no tokens.
					ConstCollection cCol = item as ConstCollection;
					if (cCol != null)
					{
						cCol.StreamContent(queue, true);
					}
				}
			}

			if (encapsulated)
			{
				queue.Enqueue(LastToken);
			}
		}
	}
}
