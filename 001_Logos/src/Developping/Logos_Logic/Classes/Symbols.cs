using System;
using System.Collections.Generic;
using System.Linq;

namespace Logos
{
    /// <summary>
    /// Symbols used by Logo language.
    /// It is here because many objects require this information.
    /// </summary>
    public class Symbols
    {
        /// <summary>
        /// Chars that are either spaces or tabulation - forbidden in Identifier names 
        /// </summary>
        public readonly static Char[] Whitespaces = { ' ', '\t' };
        /// <summary>
        /// Chars that cannot be part of any keyword in Logo - always delimiters 
        /// </summary>
        public readonly static Char[] DelimitersNeutral =
            { 
                ' ', '[', ']', '{', '}', 
                '(', ')', '"', ':', '$', '#', 
                '+', '-', '*', '/', '^', '%', '=', '<', '>', 
                '@', ',', '&', '|', '!', '~', ';' , 
                System.Environment.NewLine[0], '\t'
            };
        /// <summary>
        /// Chars that delimit within brackets [] {} - word can contain white spaces or embedded brackets if neccessary.
        /// Note: The square brackets start and end an inlined LogoList - it therefore becomes a delimiter in this case.
        /// Note: simple 3 bracket systems are used in C#
        /// </summary>
        public readonly static Char[] DelimitersInBrackets =
            {
                ' ', '[', ']',  '{', '}', '~', ';' , '|',
                System.Environment.NewLine[0], '\t'
            };
        /// <summary>
        /// Chars that terminate a word which directly follows a single quote character '.
        /// After the second quote the scanner changes to multiple bracket delimiter scheme.
        /// Note: parentheses are not very logical within multi-bracket match scheme, so they are excluded from these. Spaces work.
        /// Note: Assumes that other starting characters were skipped (e.g. some delimiters are first...). 
        ///     Otherwise there is an endless loop if true == (parentheses_present || brackets_present) as a terminator condition
        /// </summary>
        public readonly static Char[] DelimitersAfterQuote =
            { 
                ' ', '[', ']', '{', '}', 
                '(', ')', '"', ':', '$', '#', 
                '+', '-', '*', '/', '^', '%', '=', '<', '>', 
                '@', ',', '&', '!', '~', ';', '|',
                System.Environment.NewLine[0], '\t'
            };

        /// <summary>
        /// Chars that terminate a word that started with single quote '|...
        /// </summary>
        public readonly static Char[] DelimitersInBars = { '|' };

        /// <summary>
        /// Characters that require to end the comment like '~'
        /// </summary>
        public readonly static Char[] DelimitersInComment = { '~', System.Environment.NewLine[0] };

        #region Chars used by scanner class

        /// <summary>
        /// Chars that can be accepted as a symbols, having a separate meaning in logo/lisp.
        /// Note that comment is also included... Each char/bar symbol must be a distinct token.
        /// </summary>
        public readonly static Char[] SymbolChars = { '[', ']', '{', '}', '(', ')', '"', ':', '$', '#', '~', ';' };
        /// <summary>
        /// Chars that can combine to infix operators with few characters 
        /// </summary>
        public readonly static Char[] InfixChars = { '+', '-', '*', '/', '^', '=', '<', '>', '%', '@', ',', '&', '|', '!' };
        /// <summary>
        /// Two char infices - note some of them will catch/shrink up the prefixes, e.g. "-=" will be an infix ('minus_eq') but not another unary minus and a equal test in Logo.
        /// Scanner must check for it. 
        /// Note: the priority of ':=' must be set to none to allow other operators to parse the entire expression.
        /// </summary>
        public readonly static string[] TwoCharInfix = 
            { 
                "<=", ">=", "<>", ":=", "+=", "-=", "*=", "/=", "&&", "||", "|=", "&="
            };
        /// <summary>
        /// Line continuation sequence: a tilde followed by a newline
        /// </summary>
        public readonly static String LineContinuation = "~" + System.Environment.NewLine;

        #endregion

        #region Infix priorities definition

        /// <summary>
        /// Infix expression priorities.
        /// Greater value means higher priority.
        /// Pseudoinfix operators that are used: sequence, parameter. Also coded as infix operators. Alterntively the special logic could have been added to the constructor.
        /// Equal operators are forced to be processed from left to right. However the "unary" infix objects (-> and u- ) are processed right to left, in a recurrent manner.
        /// It suffices for P-code instructions.
        /// </summary>
        private static readonly Dictionary<string, int> infixPriorities =
            new Dictionary<string, int>(32)
                {
                    // special operators
                    { ":=", 1 },      // assignment through infix operator
                    { "+=", 1 }, 
                    { "-=", 1 }, 
                    { "*=", 1 }, 
                    { "/=", 1 }, 
                    { "&=", 1 }, 
                    { "|=", 1 }, 

                    { "bool", 2 },    // [a = b] ; [a <> b]
                    { "||", 3 },      // in e.g. ': a || b || c'
                    { "&&", 4 },      // ': a && b && c'
                    { "u!", 4 },      // !'
                    { "=", 5 },       // ': a = b'
                    { "<", 5 },       // ': a < b'
                    { ">", 5 },       // ': a > b'
                    { "<=", 5 },      // ': a <= b'
                    { ">=", 5 },      // ': a >= b'
                    { "<>", 5 },      // ': a <> b'

                    // should be almost the first operator to enable expressions like "print first :lis + first bf :lis" to execute
                    { "arg", 6 },     // parameter input expressions e.g. "first (sentence foo bar)" or "sequence first1 first2 first3"
                    { "+", 7 },       // ': a + b + c'
                    { "-", 7 },       // ': a - b - c'
                    { "|", 7 },       // ': | a | $ | b |'
                    { "*", 8 },       // ': a * b ...
                    { "/", 8 },       // [a / b]
                    { "%", 8 },       // [a % b]
                    { "&", 8 },       // [a & b] string concatenation

                    { "u+", 9 },      // unary identity '+'
                    { "u-", 9 },      // unary '-'
                    { "^", 10 },      // [a ^ b^c] = [a ^ (b^c)]
                    { "@", 11 },      // [a @ n]

                    { ",", 12 }       // [print (a, b, c)]
                };

        /// <summary>
        /// Accessor for infix operators. Safely uses try { } in case the code is incorrect.
        /// </summary>
        /// <param name="code">The code of an token. It should be an infix operator.</param>
        /// <returns>Integer value that describes is priority. The bigger the higher priority. -1 if not found, -2 if null reference passed.</returns>
        public static int InfixPriority(string code)
        {
            // The dictionary indexer throws KeyNotFoundException for an unknown key and
            // ArgumentNullException for null; both map to negative values below every real
            // priority (1 to 12). Keys are compared case-sensitively. For example "^" gives 10 and
            // "+" gives 7, so in "a + b ^ c" the power is grouped first, and "foo" gives -1.
            try { return infixPriorities[code]; }
            catch (KeyNotFoundException) { return -1; }
            catch (ArgumentNullException) { return -2; }
        }

        # endregion
    }
}
