/*
 * Tokenises Logo source text into a queue of tokens while tracking line, column and a stack of
 * lexical states. Run slices the text one token at a time through Next, which picks token
 * boundaries according to the state on top of the stack. Each token is enqueued, and NextState
 * then pushes or pops states for brackets, quotes, colon-like prefixes and comments. An Error
 * state on top stops scanning and makes Run return false. The stack and the position persist
 * between Run calls, so text can be fed in pieces until Reset is called.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Logos
{
    public class Scanner : TokenQueue
    {

        /// <summary>
        /// Neutral is top level; InList and InArray track open square and curly brackets;
        /// AfterQuote and AfterColon wait for the word after a prefix; Comment lasts until a
        /// newline; Error stops scanning.
        /// </summary>
        public enum State { Neutral, InList, InArray, AfterQuote, 
                            AfterColon, InBars, Question, Comment, Error }

	    /// <summary>
	    /// Position of the next character to scan, advanced by Next and set by Reset or by Run when
	    /// it is given a line.
	    /// </summary>
	    protected int currentLine;
	    protected int currentColl;

        /// <summary>
        /// The top entry is the current state; each open bracket, pending prefix or comment adds
        /// one entry above the state it interrupts.
        /// </summary>
        protected readonly Stack<State> stateStack = new Stack<State>();


        // --------------------------------------------------------------------
        // Properties

        public State CurrentState
        { get { return stateStack.Peek(); } }

        /// <summary>
        /// Stack.CopyTo writes the stack top first, so index 0 of the result is the current state.
        /// </summary>
        public State[] StateStack
        {
            get 
            { 
                State[] res = new State[stateStack.Count];
                stateStack.CopyTo(res, 0);
                return res; 
            }
            private set
            {
                stateStack.Clear();

                if (value != null)
                {
                    // Pushing from the last element down keeps element 0 on top, so {InList,
                    // Neutral} rebuilds Neutral beneath InList; a null array restores a lone
                    // Neutral.
                    for (int i = value.Length - 1; i >= 0; i--)
                        stateStack.Push(value[i]);
                }
                else
                    stateStack.Push(State.Neutral);
            }
        }


        // --------------------------------------------------------------------
        // Methods

        // ----------------------------
	    public Scanner()
		    : base(QClass.Code)
	    { Reset(); }
    	
    	
	    // ----------------------------
        public void Reset(int line = 0, int coll = 0)
		{
			// Starts a fresh scan: the position is set, the stack is reduced to Neutral and the
			// inherited queue is cleared.
			currentLine = line;
			currentColl = coll;
            stateStack.Clear();
            stateStack.Push(State.Neutral);

			Clear();
		}


        // ----------------------------
        public void Reset(State[] state, int line = 0, int coll = 0)
		{
			// Restores a saved stack, such as one read from StateStack, so scanning can resume
			// inside an open bracket or comment.
			currentLine = line;
			currentColl = coll;
				
			Clear();
            StateStack = state;
		}


		// ----------------------------
        public bool Run(string source, int line = -1, int coll = -1)
        {
			// A negative line keeps the previous position so consecutive calls continue counting;
			// a line given without a column starts at column 0.
			if (line >= 0)
			{
                currentLine = line;

				if (coll >= 0)
                    currentColl = coll;
				else
                    currentColl = 0;
			}
				
            // prev lets NextState attach an error to the token before a misplaced newline.
            Token prev = null;
            Token current = null;
				
            // Next removes the returned token's text from source, so the loop ends when the text
            // is used up or an Error state is on top.
            while ((source.Length > 0) && (stateStack.Peek() != State.Error))
            {
                // Set previous token to the old current token.
                //
                prev = current;

                // try getting a new token, otherwise Error.
                //
				try {
					// add valid token to the queue
					current = Next(ref source);
					//
					if (current != null)
					{
						// Next returns null only when nothing but whitespace or line continuations
						// remains, and it then empties source.
						Enqueue(current);

						// Process current state and change it
						//
						NextState(current, prev);
					}
				}
				catch(Exception e)
				{
			        // An exception becomes an empty token carrying the message, tagged with the
			        // current state and position, so the failure appears in the queue instead of
			        // escaping.
			        Token tok =  new Token(string.Empty, stateStack.Peek(), currentLine, currentColl, false);
			        tok.Error = ScannerMessages.ScannerCrush + Environment.NewLine + e.Message;
					Enqueue(tok);
					stateStack.Push(State.Error);
				}
            }

            // Tokens enqueued before an error stay in the queue even when false is returned.
            return (stateStack.Peek() != State.Error);
        }


		// ----------------------------
        public bool Run(TokenQueue source)
        {
            // Each token obtained through BufferFront is rescanned from its code at its own line
            // and column; the first failure stops the loop.
            while ((source.Count > 0) && (stateStack.Peek() != State.Error))
			{
				Token tok = source.BufferFront();

				if ( ! Run(tok.Code, tok.Line, tok.Col) )
				    return false;
			}

			return true;
        }


		// ----------------------------
        public bool Run(List<string> source, int line = -1, int coll = -1)
        {
            // Environment.NewLine follows every line, including the last, so a comment on the
            // final line still meets its closing newline.
            string str = string.Empty;

            foreach (string s in source)
                str += s + Environment.NewLine;

            return Run(str, line, coll);
        }


		// ----------------------------
        public bool Run(LogoList source, int line = -1, int coll = -1)
        { return Run(source.ToCode(), line, coll); }


        // ----------------------------
        // Change the state according to the current token.
        //
        protected void NextState(Token current, Token prev)
        {
            // A token that Next already marked incorrect forces Error before any state rule runs.
            if ( ! current.IsCorrect)
            {
                stateStack.Push(State.Error);
                return;
            }

            // Transitions depend on the top state and the token class: symbols that open a
            // construct push a state, and the matching close pops it.
            switch (stateStack.Peek())
            {
                case State.Neutral:
                    switch (current.Class)
                    {
                        case Token.TClass.Identifier:
                        case Token.TClass.Infix:
                        case Token.TClass.Number:
                            break;

                        // Open brackets, a quote, ":", "$", "#" and ";" push states; a closing
                        // bracket at top level has no match and is an error. Other symbols leave
                        // the state as it is.
                        case Token.TClass.Symbol:
                            switch (current.Code)
                            {
                                case "{":
                                    stateStack.Push(State.InArray);
                                    break;
                                case "[":
                                    stateStack.Push(State.InList);
                                    break;
                                case "\"":
                                    stateStack.Push(State.AfterQuote);
                                    break;
                                case ":":
                                case "$":
                                case "#":
                                    stateStack.Push(State.AfterColon);
                                    break;
                                case ";":
                                    stateStack.Push(State.Comment);
                                    break;
                                case "}":
                                case "]":
                                    current.Error = ScannerMessages.UnexpectedClosingBracket;
                                    stateStack.Push(State.Error);
                                    break;
                            }
                            break;

                        case Token.TClass.Newline:
                            // A top-level newline discards every stacked state and restarts at a
                            // single Neutral.
                            stateStack.Clear();
                            stateStack.Push(State.Neutral);
                            break;

                        default:
                            current.Error = ScannerMessages.StateSeqIncorrectInstr;
                            stateStack.Push(State.Error);
                            break;
                    }
                    break;

                // The word after a quote pops this state, returning to whatever was below the
                // quote. A ";" stacks a Comment on top, while a newline or any other token is an
                // error.
                case State.AfterQuote:
                    switch (current.Class)
                    {
                        case Token.TClass.String:
                        case Token.TClass.BarString:
                            stateStack.Pop();
                            break;

                        // When there is a previous token, the error goes on it, which points the
                        // message at the quote rather than at the newline.
                        case Token.TClass.Newline:
                            if (prev != null)
                                prev.Error = ScannerMessages.NewlineAfterQuotation;
                            else
                                current.Error = ScannerMessages.StateSeqIncorrect;
                            stateStack.Push(State.Error);
                            break;

                        case Token.TClass.Symbol:
                            if (current.Code == ";")
                                stateStack.Push(State.Comment);
                            else
                            {
                                current.Error = ScannerMessages.AfterQuotation;
                                stateStack.Push(State.Error);
                            }
                            break;

                        default:
                            current.Error = ScannerMessages.AfterQuotation;
                            stateStack.Push(State.Error);
                            break;
                    }
                    break;

                // Uses the same rules as after a quote, with colon-specific messages.
                case State.AfterColon:
                    switch (current.Class)
                    {
                        case Token.TClass.String:
                        case Token.TClass.BarString:
                            stateStack.Pop();
                            break;

                        case Token.TClass.Newline:
                            if (prev != null)
                                prev.Error = ScannerMessages.NewlineAfterColon;
                            else
                                current.Error = ScannerMessages.StateSeqIncorrect;
                            stateStack.Push(State.Error);
                            break;

                        case Token.TClass.Symbol:
                            if (current.Code == ";")
                                stateStack.Push(State.Comment);
                            else
                            {
                                current.Error = ScannerMessages.AfterColon;
                                stateStack.Push(State.Error);
                            }
                            break;

                        default:
                            current.Error = ScannerMessages.AfterColon;
                            stateStack.Push(State.Error);
                            break;
                    }
                    break;

                // Words inside curly brackets leave the state unchanged. Nested opens push, "}"
                // pops this level, and "]" is a mismatch error.
                case State.InArray:
                    switch (current.Class)
                    {
                        case Token.TClass.String:
                        case Token.TClass.BarString:
                            break;

                        case Token.TClass.Symbol:
                            switch (current.Code)
                            {
                                case "{":
                                    stateStack.Push(State.InArray);
                                    break;
                                case "[":
                                    stateStack.Push(State.InList);
                                    break;
                                case ";":
                                    stateStack.Push(State.Comment);
                                    break;
                                case "}":
                                    stateStack.Pop();
                                    break;
                                case "]":
                                    current.Error = ScannerMessages.UnexpectedClosingBracket;
                                    stateStack.Push(State.Error);
                                    break;
                            }
                            break;

                        // When newlines are not accepted inside brackets, a newline closes every
                        // open bracket by resetting to Neutral instead of raising an error.
                        case Token.TClass.Newline:
                            if ( ! Configuration.AcceptNewlineInBrackets)
                            {
                                stateStack.Clear();
                                stateStack.Push(State.Neutral);
                            }
                            break;

                        default:
                            current.Error = ScannerMessages.StateSeqIncorrectBr;
                            stateStack.Push(State.Error);
                            break;
                    }
                    break;

                // Mirrors InArray, with "]" closing and "}" as the mismatch.
                case State.InList:
                    switch (current.Class)
                    {
                        case Token.TClass.String:
                        case Token.TClass.BarString:
                            break;

                        case Token.TClass.Symbol:
                            switch (current.Code)
                            {
                                case "{":
                                    stateStack.Push(State.InArray);
                                    break;
                                case "[":
                                    stateStack.Push(State.InList);
                                    break;
                                case ";":
                                    stateStack.Push(State.Comment);
                                    break;
                                case "]":
                                    stateStack.Pop();
                                    break;
                                case "}":
                                    current.Error = ScannerMessages.UnexpectedClosingBracket;
                                    stateStack.Push(State.Error);
                                    break;
                            }
                            break;

                        case Token.TClass.Newline:
                            if ( ! Configuration.AcceptNewlineInBrackets)
                            {
                                stateStack.Clear();
                                stateStack.Push(State.Neutral);
                            }
                            break;

                        default:
                            current.Error = ScannerMessages.StateSeqIncorrectBr;
                            stateStack.Push(State.Error);
                            break;
                    }
                    break;

                // A comment absorbs text tokens until a newline pops back to the state beneath it.
                case State.Comment:
                    switch (current.Class)
                    {
                        case Token.TClass.String:
                            break;

                        case Token.TClass.Newline:
                            stateStack.Pop();
                            break;

                        default:
                            current.Error = ScannerMessages.StateSeqIncorrectC;
                            stateStack.Push(State.Error);
                            break;
                    }
                    break;
            }
        }
        

        // ----------------------------
        // Generate next token.
        //
        protected Token Next(ref string source)
        {
            Token current = null;
            bool hasBars = false;
            string rest = string.Empty;

            // Remove leading whitespaces
            //
            string str = source.TrimStart(Symbols.Whitespaces);

            // The column advances by the number of characters trimmed, so three leading spaces add
            // 3.
            if (str.Length == 0)
            {
                source = string.Empty;
                return null;
            }
			else
				currentColl += source.Length - str.Length;

            // Handle line continuations.
            //
            string newString;
            // Each continuation marker starts a new line: the line count grows, an open comment is
            // closed, and the column becomes the indentation after the marker.
            while(str.StartsWith(Symbols.LineContinuation))
            {
                newString = str.Substring(Symbols.LineContinuation.Length);

				if (stateStack.Peek() == State.Comment)
					stateStack.Pop();
				
				currentLine++;
				
				str = newString.TrimStart(Symbols.Whitespaces);
				currentColl = newString.Length - str.Length;
            }

            // Nothing left after line continuations
            //
            if (str.Length == 0)
            {
                source = string.Empty;
                return null;
            }

            // Find end of next token
            //
            int eotIndex = -1;

            // Neutral code and comments end a token at the first delimiter of their set, while
            // inside brackets or after a prefix FindEndOfWord skips over bar-enclosed text.
            switch (stateStack.Peek())
            {
                case State.Neutral:
                    // Find end of next token
                    //
                    eotIndex = str.IndexOfAny(Symbols.DelimitersNeutral);
                    break;

                case State.InList:
                case State.InArray:
                    eotIndex = FindEndOfWord(str, Symbols.DelimitersInBrackets, ref hasBars, ref rest);
                    break;

                case State.AfterQuote:
                case State.AfterColon:
                    // Find end of next token
                    //
                    eotIndex = FindEndOfWord(str, Symbols.DelimitersAfterQuote, ref hasBars, ref rest);
                    break;

                case State.Comment:
                    // Find end of next token
                    //
                    eotIndex = str.IndexOfAny(Symbols.DelimitersInComment);
                    break;
                }

            // There is no end yet.
            if (eotIndex == -1)
                eotIndex = str.Length;

            // Token starts with a delimiter.
            //
            if (eotIndex == 0)
            {
                // A token that starts with a delimiter is one character long. In Neutral and
                // AfterColon, two characters are taken instead when the text starts with an entry
                // of Symbols.TwoCharInfix.
                if (stateStack.Peek() == State.Neutral || stateStack.Peek() == State.AfterColon)
                {
                    eotIndex = 1;

                    foreach (string s in Symbols.TwoCharInfix)
                        if (str.StartsWith(s))
                        {
                            eotIndex = 2;
                            break;
                        }
                }
                else
                    eotIndex = 1;
            }

            // Slice the string, so the original string only containts the rest of
            // the source.
            //
            {
                // source keeps only the text after this token, which is how the Run loop advances.
                string toProcess = str.Substring(0, eotIndex);
                source = str.Substring(eotIndex);

                // A carriage return followed by a line feed is merged into one Environment.NewLine
                // token, so CRLF counts as a single line break.
                if ((toProcess == "\r") && (source.StartsWith("\n")))
                {
			        source = source.Substring(1);
                    toProcess = Environment.NewLine;
                }

                current = new Token(toProcess, stateStack.Peek(), currentLine, currentColl, hasBars);

                if (current.Class != Token.TClass.Newline)
                {
                    // Ordinary tokens advance the column by their length. Bar strings may span
                    // lines, so their embedded newline characters are counted instead.
                    if (current.Class != Token.TClass.BarString)
                        currentColl += toProcess.Length;
                    else 
                    {
						int newlineCount = current.Code.Count(c => c == Environment.NewLine[0]);

						if (newlineCount > 0) 
						{
							currentLine += newlineCount;
							// The column becomes the length of text after the last newline
							// character, so "|ab\ncd|" with a one-character newline gives 7 - 3 -
							// 1 = 3.
							currentColl = current.Code.Length - current.Code.LastIndexOf(Environment.NewLine[0]) - Environment.NewLine.Length;
						}
						else
							currentColl += current.Code.Length;

						// rest becomes the token's Error; FindEndOfWord sets it only when a
						// closing bar is missing.
						current.Error = rest;
                    }
				}
                else
                {
		            // A newline token moves the position to column 0 of the next line.
		            currentLine++;
		            currentColl = 0;
                }
			}

            return current;
        }


        // ----------------------------
        private int FindEndOfWord(string source, char[] delimiters, ref bool hasBars, ref string err)
        {
            // Finds the first delimiter outside bar pairs: when the delimiter found is a bar, the
            // search jumps past the matching bar and resumes. With space and bar as delimiters,
            // "a|b c|d e" gives 7, the space before e.
            int res = source.IndexOfAny(delimiters);

            while(res >= 0)
            {
                if (source[res] == '|')
                {
                    hasBars = true;

                    // A bar at the end of the text, or one without a closing bar, sets err and
                    // returns -1, which Next treats as a token running to the end of the text.
                    if (res < source.Length - 1)
                        res = source.IndexOf('|', res + 1);
                    else
                        res = -1;

                    if (res >= 0)
                        res = source.IndexOfAny(delimiters, res + 1);
                    else
                    {
                        err = ScannerMessages.MissingEndOfWord;
                        break;
                    }
                }
                else
                    break;
            }

            return res;
        }
    }
}
