using System;
using System.Linq;
using Logos.Functions;

namespace Logos
{
    /// <summary>
    /// Representation of a language atom that is the processing-class.
    /// </summary>
    public class Token
    {

        #region attributes

        /// <summary>
        /// Public enumeration - these types determine how the parser processes this token.
        /// </summary>
        public enum TClass : int
        {
            String,       // anything that is not a reserved token 
            BarString,    // |anything| that is not a reserved token 

            BarNewline,   // reserved token input as '|' + Environment.NewLine + '|'

            Identifier,   // reserved token for functions and variable names

            Symbol,       // reserved tokens for logo language symbols, brackets and delimiters: '[', ']', '{', '}', '(', ')', '"', ':', '$', '~'
            Infix,        // reserved token for logo infix operators, e.g. '+', '<=', ':='
            Number,       // a literal that can be converted to its numerical value (double precision)

            Newline,      // Windows-flavoured newline delimiters are converted to these tokens.

            Error         // invalid Token - for error checking
        }
        /// <summary>
        /// Tokens have four warning levels
        /// </summary>
        public enum WarningClass : int
        {
            OK,             // standard x = y (!= 0) 
            Efficiency,     // multiple if else case x = 1, x = 2, x = 3 ...
            ClearCode,      // perform explicit ifelse checks if (x = 1) ...
            MayCauseError   // e.g. rarely seen constructs that result to FUBAR e.g. if x = 1 [print "pies] - the bracket stop is missing, tokenizer will read contents until end.  
        }

        /// <summary>
        /// Determines how the parser processes this token.
        /// </summary>
        public TClass Class { get; private set; }

        /// <summary>
        /// Token's contents start and end position in the single line of a full exception-handling parser
        /// </summary>
        public int Line { get; private set; }
        /// <summary>
        /// Token's start and end position in the line for full exception-handling parser
        /// </summary>
        public int Col { get; private set; }
        /// <summary>
        /// Number of characters that combine up to form this token's code. Computed as Code.Length
        /// </summary>
        public int Length { get { return this.Code.Length; } }


        /// <summary>
        /// The representation of Token in Logo program
        /// </summary>
        public string Code { get; private set; }


        /// <summary>
        /// Computed only once to speed up the comparison - they are used often for identifiers, condition checks, etc...
        /// </summary>
        public string CodeLower { get; private set; }

        /// <summary>
        /// Computed only once to speed-up compares of words and symbols in each row in Code or executed code.
        /// </summary>
        public int Hash { get; private set; }

        /// <summary>
        /// Valid if it was a number in the language
        /// </summary>
        public double Value { get; private set; }

        #endregion 

        #region check contents via error, warning, or other records

        /// <summary>
        /// Error message bound with a given code.
        /// </summary>
        public string Error
        {
            get 
            { 
                return this.error_msg; 
            }
            set 
            { 
                // Only an exact empty string marks the token correct; null or any text sets
                // IsCorrect to false.
                error_msg = value; 
                if (value == string.Empty) IsCorrect = true; else IsCorrect = false; 
            }
        }
        /// <summary>
        /// Message if there are problems with execution code performance correctness or other indirect problem.
        /// </summary>
        public string Warning { get; private set; }
        /// <summary>
        /// Severity levels reported through UI when flagging a token with suspicious things happening.
        /// </summary>
        public WarningClass WarningLevel { get; protected set; }
        /// <summary>
        /// Function for updating warning with severity levels - more object-oriented.
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="level"></param>
        public void SetWarning(String msg, WarningClass level)
        {
            // Warnings never change IsCorrect; only Error does.
            this.Warning = msg;
            this.WarningLevel = level;
        }

        /// <summary>
        /// It can be checked anywhere if to abort or report an incorrect statement.
        /// </summary>
        public bool IsCorrect { get; private set; }
        /// <summary>
        /// Local reference to the error string.
        /// </summary>
        protected string error_msg = string.Empty;

        #endregion

        #region token factories

        /// <summary>
        /// Copies another Token instance
        /// </summary>
        /// <param name="src">another Token reference</param>
        public Token(Token src)
        {
            // error_msg is copied through the field, not Error, so IsCorrect is copied separately
            // below; Hash is copied, not recomputed.
            this.Class = src.Class;
            this.Line = src.Line;
            this.Col = src.Col;
            this.Code = src.Code;
            this.CodeLower = src.CodeLower;
            this.error_msg = src.error_msg;
            this.Warning = src.Warning;
            this.WarningLevel = src.WarningLevel;
            this.IsCorrect = src.IsCorrect;
            this.Value = src.Value;
            this.Hash = src.Hash;
        }

        /// <summary>
        /// Constructor for a single token creation - in a specific state of the parser. The code may be checked for errors with the patterns.
        /// Assumes no errors.
        /// </summary>
        /// <param name="code">Reference to the (sub)string where this token begins recording.</param>
        /// <param name="tc">Token class as it will be used in parsing. The step of conversion to readable token.</param>
        /// <param name="l">Line number</param>
        /// <param name="c">Column number</param>
        public Token(string code, TClass tc, int l, int c)
        {
            // No validation happens here: the caller's class is taken as given, and a null code
            // throws at ToLower.
            this.Code = code;
            // ToLower uses the current culture, so CodeLower and Hash can differ between machines
            // with different culture settings.
            this.CodeLower = code.ToLower();
            // The hash comes from the lowercase form, so "Forward" and "forward" get the same
            // Hash; String.GetHashCode is not guaranteed stable across runs, so it should not be
            // persisted.
            this.Hash = this.CodeLower.GetHashCode();
            this.Class = tc;
            this.Line = l;
            this.Col = c;
            this.Warning = string.Empty;
            this.IsCorrect = true;
        }
        /// <summary>
        /// Constructor for single token creation - in a specific state of the parser. Less likely to throw errors. The construction depends on the tokenizing state. 
        /// </summary>
        /// <param name="code">The code for this token</param>
        /// <param name="state">The scanner state in which this token was read.</param>
        /// <param name="bars">Optionally this could be forced to respect the bar contents as a BarString token.</param>
        public Token(string code, Scanner.State state, int l, int c, bool bars = false)
        {
            this.Code = code;
            this.CodeLower = code.ToLower();
            this.Hash = this.CodeLower.GetHashCode();
            this.Line = l;
            this.Col = c;
            this.Warning = string.Empty;
            this.IsCorrect = true;

            // Checks if this is a valid token depending on the parser's current state.
            // Parser must give appropriate state when constructing tokens

            // test if the code properly fits the conditions of the parser
            if (code == null || code == string.Empty)
            {
                // An empty code sets an error and no Class, so Class keeps its default value,
                // String.
                this.Error = ScannerMessages.TokenFormatIncorrect;
                return;
            }

            // fail if incorrect character patterns are found
            // check matching contexts in which this token was matched - proper token records or fail.
            switch (state)
            {

            #region Neutral

                // Neutral
                case Scanner.State.Neutral:

                    // In the neutral state the first character decides the class; ":=" is the only
                    // multi-character code accepted after a symbol character, because ':' is also
                    // a symbol.
                    if (Symbols.SymbolChars.Contains(code[0]))   // Sym
                    {
                        if (code.Length == 1) this.Class = TClass.Symbol;
                        else if (code == ":=") this.Class = TClass.Infix;
                        else this.Error = ScannerMessages.TokenFormatIncorrect;
                    }
                    else if (Symbols.InfixChars.Contains(code[0]))      // Inf
                    {
                        // Infix codes are one character, or two characters listed in TwoCharInfix;
                        // "<=" is accepted, "=<" or any three-character run is an error.
                        if (code.Length == 1) this.Class = TClass.Infix;
                        else if (code.Length == 2)
                        {
                            bool ok = false;
                            foreach (string i in Symbols.TwoCharInfix)
                                if (code == i)
                                {
                                    ok = true;
                                    break;
                                }
                            if (ok) this.Class = TClass.Infix;
                            else this.Error = ScannerMessages.TokenFormatIncorrect;
                        }
                        else this.Error = ScannerMessages.TokenFormatIncorrect;
                    }
                    else if (code == System.Environment.NewLine)
                    {
                        // Only the exact Environment.NewLine sequence becomes a Newline token.
                        this.Class = TClass.Newline;
                    }
                    else
                    {
                        double value;
                        // Float style allows an exponent and decimal point, so "1e3" gives 1000; a
                        // leading '+' or '-' never gets here because both are infix characters.
                        if (Double.TryParse(code, System.Globalization.NumberStyles.Float, Configuration.NumFormat, out value))
                        {
                            this.Class = TClass.Number;
                            this.Value = value;
                        }
                        else this.Class = TClass.Identifier;
                    }
                    break;

            #endregion

            #region AfterQuote (word) and AfterColon

                // AfterQuote (word) and AfterColon
                case Scanner.State.AfterQuote: // word
                case Scanner.State.AfterColon:
                    // A delimiter start is valid only as a newline, a bar string, or a
                    // single-character symbol; anything longer is an error.
                    if (Symbols.DelimitersNeutral.Contains(code[0]))   // Sym, Identifier
                    {
                        if (code == System.Environment.NewLine)
                            this.Class = TClass.Newline;
                        else if (code[0] == '|') // barstring
                            this.Class = TClass.BarString;
                        else if (code.Length == 1)
                            this.Class = TClass.Symbol; // single symbol is mandatory if delim has been reached instead of regular chars (must be a non-empty string)
                        else this.Error = ScannerMessages.TokenFormatIncorrect;
                    }
                    else
                    {
                        // The bars flag forces BarString for plain words read inside bars.
                        if (bars) this.Class = TClass.BarString;
                        else
                            this.Class = TClass.String; // anything else
                    }
                    break;

            #endregion
            
            #region InList and InArray

                case Scanner.State.InList:
                case Scanner.State.InArray:
                    // Bracket delimiters are fewer than neutral ones, so inside a list "(" or "+"
                    // start an ordinary String token.
                    if (Symbols.DelimitersInBrackets.Contains(code[0]))   // Sym
                    {
                        if (code == System.Environment.NewLine)
                            this.Class = TClass.Newline;
                        else if (code[0] == '|') // barstring
                            this.Class = TClass.BarString;
                        else if (code.Length == 1)
                            this.Class = TClass.Symbol; // single symbol is mandatory if delim has been reached instead of regular chars (must be a non-empty string)
                        else this.Error = ScannerMessages.TokenFormatIncorrect;
                    }
                    else
                    {
                        if (bars) this.Class = TClass.BarString;
                        else
                            this.Class = TClass.String; // anything else
                    }                    
                    break;

            #endregion

            #region InComment

                case Scanner.State.Comment:
                    // In a comment only '~' and a newline delimit; all other text is String.
                    if (Symbols.DelimitersInComment.Contains(code[0]))   // Sym
                    {
                        if (code == System.Environment.NewLine)
                            this.Class = TClass.Newline;
                        else if (code.Length == 1)
                            this.Class = TClass.Symbol;
                        else this.Error = ScannerMessages.TokenFormatIncorrect;
                    }
                    else this.Class = TClass.String;      // anything else
                    break;

            #endregion

            #region Question and InBars are left unclassified

                case Scanner.State.Question:
                case Scanner.State.InBars:
                    // These states set no Class, so the token keeps the default String and stays
                    // correct.
                    break;

            #endregion
            }
        }
        #endregion

        #region conversions to string

        // returns a pair Class :: Code
        public override string ToString()
        {
            // Newline tokens omit Code so the output holds no raw line break.
            return (this.Class != TClass.Newline) ? this.Class.ToString() + " " + this.Code : this.Class.ToString();
        }

        // same with position
        public string ToStringFull()
        {
            return (this.Class != TClass.Newline) ? "line:" + this.Line + " col:" + this.Col + " " + this.Class.ToString() + " " + this.Code : "line:" + this.Line + " col:" + this.Col + " " + this.Class.ToString();
        }

        // same with position and error message
        public string ErrorStringFull()
        {
            return this.ToStringFull() + ": " + this.error_msg;
        }

        #endregion

        #region override GetHashCode, used in Cache and when evaluating token Structure. Cache uses the value of CodeLower field.

        /// <summary>
        /// In P#, tokens are hashed as their CodeLower strings. Equal strings have equal hashes, but the same content may be a different bit sequence.
        /// 
        /// P# uses this.Hash in token evaluation.
        /// </summary>
        /// <returns>Hash of CodeLower of a token</returns>
        public override int GetHashCode()
        {
            // Tokens that differ only in letter case share this value.
            return Hash;    // String.GetHashCode has generated it before in such a manner (the same)
        }

        #endregion

    }
}
