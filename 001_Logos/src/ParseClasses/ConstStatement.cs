/*
 * Builds constant expression nodes for the parser: numbers, true and false, named math constants,
 * and quoted or bar-delimited strings. The Get and GetBool delegates wrap the private constructor
 * and the Bool-mode constructor. If either constructor throws, the delegate returns null, and it
 * marks the buffered token with ParserStopped unless that token already has an error. The private
 * constructor classifies the front token by its token class. The mode constructor reads a token
 * according to the return type the caller expects, and the copy constructor re-types an existing
 * constant node. Every successful path sets RunType and ConstValue together, and some also build a
 * LINQ constant expression.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using Expr = System.Linq.Expressions.Expression;
using System.Globalization;

namespace Logos
{
    public sealed class ConstStatement : LogoExpression
    {
        /// <summary>
        /// Hashes of the keyword strings, compared with token hashes so true and false are
        /// recognised without comparing strings.
        /// </summary>
        private static readonly int hashTrue = Keywords.TRUE.GetHashCode();
        private static readonly int hashFalse = Keywords.FALSE.GetHashCode();
        /// <summary>
        /// Maps math constant names to their double values. Lookups use the lowercased token text,
        /// and a missing key gives null, which the identifier branch treats as an undefined
        /// constant.
        /// </summary>
        private static readonly Hashtable mathConstants = new Hashtable();

        /// <summary>
        /// Exposed as a replaceable delegate with the shared parser signature; the workspace
        /// parameter and the enclosed flag are ignored here.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;
        private static ConstStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new ConstStatement(scan,parent);
            }
            catch 
            {
                // Only the first error is kept: a token that already carries an error keeps its
                // own message.
                if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetBool = GetBoolImplementation;
        private static ConstStatement GetBoolImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new ConstStatement(scan, parent, ReturnType.Bool);
            }
            catch 
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        /// <summary>
        /// Hashtable.Add throws on a duplicate key, so the two names must differ or type
        /// initialisation fails.
        /// </summary>
        static ConstStatement()
        {
            mathConstants.Add(Logos.Expressions.MathNames.PI, Math.PI);
            mathConstants.Add(Logos.Expressions.MathNames.E, Math.E);
        }

        // Copy constructor
        public ConstStatement(LogoExpression src)
            : base(null, null, ReturnType.Null)
        {
            Name = src.Name;
            IsConstant = true;
            FirstToken = src.FirstToken;
            LastToken = src.LastToken;
            Begin = src.Begin;
            End = src.End;
            // A non-constant source, or a constant that is neither a double nor a string (a bool
            // included), leaves the node with ExpectedString as its error.
            if (src.IsConstant)
            {

                if (src.ConstValue is double)
                {
                    expression = Expr.Constant((double)src.ConstValue, typeof(double));
                    RunType = ReturnType.Double;
                    ConstValue = src.ConstValue;
                }
                else if (src.ConstValue is string)
                {
                    double n;
                    // String text that parses as a number becomes a double; for example "3.5"
                    // gives ConstValue 3.5 with RunType Double.
                    if (double.TryParse((string)src.ConstValue, System.Globalization.NumberStyles.Float, Configuration.NumFormat, out n))
                    {
                        expression = Expr.Constant(n, typeof(double));
                        RunType = ReturnType.Double;
                        ConstValue = n;
                    }
                    else
                    {
                        // The keyword check lowercases the text first, so matching does not depend
                        // on case.
                        string name = ((string)src.ConstValue).ToLower();
                        if (name == Keywords.TRUE)
                        {
                            expression = Expr.Constant(true, typeof(bool));
                            RunType = ReturnType.Bool;
                            ConstValue = true;
                        }
                        else if (name == Keywords.FALSE)
                        {
                            expression = Expr.Constant(false, typeof(bool));
                            RunType = ReturnType.Bool;
                            ConstValue = false;
                        }
                        else
                        {
                            expression = Expr.Constant(src.ConstValue, typeof(string));
                            RunType = ReturnType.String;
                            ConstValue = ((string)src.ConstValue);
                        }
                    }
                }
                else
                    Error = ParserMessages.ExpectedString;
            }
            else
                Error = ParserMessages.ExpectedString;
        }
        



        public ConstStatement(TokenQueue scan, Parser parent, ReturnType mode)
            : base(scan, parent, ReturnType.Null)
        {
            // Loads the front token if nothing is buffered, so FirstToken is never read from an
            // empty buffer.
            if (scan.Buffer == null)
                scan.BufferFront();
            FirstToken = scan.Buffer;
            LastToken = FirstToken;
            Begin = FirstToken;
            End = FirstToken;
            Name = FirstToken.Code;
            IsConstant = true;

            switch (mode)
            {
                // List mode always yields a string, even for text that looks like a number or a
                // boolean.
                case ReturnType.List:
                    Class = UiClass.String;
                    RunType = ReturnType.String;
                    switch (scan.Buffer.Class)
                    {
                        case Token.TClass.String:
                            ConstValue = FirstToken.Code;
                            scan.FlushBuffer();
                            break;

                        // CombineBarTokens returns the joined value in slot 0 and the display name
                        // in slot 1, and reports the last token consumed, which widens the node's
                        // span.
                        case Token.TClass.BarString:
                            Token end;
                            string[] result = CombineBarTokens(out end);
                            ConstValue = result[0];
                            Name = result[1];
                            LastToken = end;
                            End = end;
                            break;
                        default:
                            // Reached for any other token class; the exception propagates to
                            // whoever called this public constructor.
                            throw new ApplicationException("Should never happen."); // internal consistency failure

                    }
                    break;

                case ReturnType.Bool:
                    // The token is consumed before it is checked, so a non-boolean token is
                    // already gone when the exception is raised.
                    scan.FlushBuffer();
                    if (FirstToken.Hash == hashTrue)
                    {
                        Class = UiClass.Constant;
                        RunType = ReturnType.Bool;
                        expression = Expr.Constant(true, typeof(bool));
                        ConstValue = true;
                    }
                    else if (FirstToken.Hash == hashFalse)
                    {
                        Class = UiClass.Constant;
                        RunType = ReturnType.Bool;
                        expression = Expr.Constant(false, typeof(bool));
                        ConstValue = false;
                    }
                    else
                        throw new ApplicationException("Should never happen."); // internal consistency failure
                    break;

                // Any other mode coerces the text in order: number first, then true or false, and
                // anything else stays a string.
                default:
                    {
                        string code;
                        int hash;
                        if (scan.Buffer.Class == Token.TClass.BarString)
                        {
                            Token end;
                            string[] result = CombineBarTokens(out end);
                            code = result[0];
                            Name = result[1];
                            // The combined text is lowercased before hashing so it can be compared
                            // with the keyword hashes.
                            hash = code.ToLower().GetHashCode();
                            LastToken = end;
                            End = end;
                        }
                        else
                        {
                            code = FirstToken.Code;
                            hash = FirstToken.Hash;
                            scan.FlushBuffer();
                        }
                        double x;
                        // NumberStyles.Float accepts a sign, a decimal point, an exponent and
                        // surrounding whitespace; for example "1e3" becomes the double 1000.
                        if (double.TryParse(code, NumberStyles.Float, Configuration.NumFormat, out x)) // allow things that look like numbers to be coerced
                        {
                            RunType = ReturnType.Double;
                            ConstValue = x;
                        }
                        else if (hash == hashTrue)
                        {
                            Class = UiClass.Constant;
                            RunType = ReturnType.Bool;
                            ConstValue = true;
                        }
                        else if (hash == hashFalse)
                        {
                            Class = UiClass.Constant;
                            RunType = ReturnType.Bool;
                            ConstValue = false;
                        }
                        else
                        {
                            Class = UiClass.String;
                            RunType = ReturnType.String;
                            ConstValue = code;
                        }
                        break;
                    }
                
            }
        }

        private ConstStatement(TokenQueue scan, Parser parent)
            : base(scan, parent, ReturnType.Null)
        {
            // The queue is read through mainInputScan from here on.
            if (mainInputScan.Buffer == null)
                mainInputScan.BufferFront();
            FirstToken = mainInputScan.Buffer;
            Begin = FirstToken;
            IsConstant = true;
            ConstValue = null;
            switch (FirstToken.Class)
            {
                case Token.TClass.Number:
                    RunType = ReturnType.Double;
                    Name = FirstToken.CodeLower;
                    ConstValue = mainInputScan.Buffer.Value;
                    expression = Expr.Constant(FirstToken.Value, typeof(double));
                    LastToken = FirstToken;
                    break;

                case Token.TClass.Identifier:
                    LastToken = FirstToken;
                    Name = FirstToken.CodeLower;
                    if (FirstToken.Hash == hashTrue)
                    {
                        Class = UiClass.Constant;
                        RunType = ReturnType.Bool;
                        ConstValue = true;
                        expression = Expr.Constant(true, typeof(bool));
                    }
                    else if (FirstToken.Hash == hashFalse)
                    {
                        Class = UiClass.Constant;
                        RunType = ReturnType.Bool;
                        ConstValue = false;
                        expression = Expr.Constant(false, typeof(bool));
                    }
                    else
                    {
                        // Not true or false, so the identifier is looked up as a math constant.
                        ConstValue = mathConstants[FirstToken.CodeLower];
                        if (ConstValue != null)
                        {
                            Class = UiClass.Constant;
                            RunType = ReturnType.Double;
                            expression = Expr.Constant(ConstValue, typeof(double));
                        }
                        else
                        {
                            // The error is put on the token and the constructor returns early,
                            // leaving End unset.
                            FirstToken.Error = ParserMessages.UndefinedConst;
                            IsCorrect = false;
                            return;
                        }
                    }
                    break;

                case Token.TClass.Symbol:
                    // A quote symbol must be followed by a string token or a bar string; the quote
                    // itself is FirstToken.
                    if (FirstToken.CodeLower == "\"")
                    {
                        Class = UiClass.String;
                        RunType = ReturnType.String;
                        // BufferFront fetches the token after the quote, which becomes the
                        // string's value.
                        Token nextTok = mainInputScan.BufferFront();
                        if (nextTok.Class == Token.TClass.String)
                        {
                            LastToken = nextTok;
                            ConstValue = nextTok.Code;
                            expression = Expr.Constant(ConstValue, typeof(string));
                        }
                        else if (nextTok.Class == Token.TClass.BarString)
                        {
                            Token end;
                            string[] result = CombineBarTokens(out end);
                            ConstValue = result[0];
                            Name = '"' + result[1];
                            LastToken = end;
                            expression = Expr.Constant(ConstValue, typeof(string));
                        }
                        else
                        {
                            nextTok.Error = ParserMessages.ExpectedString;
                            IsCorrect = false;
                            return;
                        }
                        // For both plain and bar strings, Name ends up as a quote followed by the
                        // value.
                        Name = '"' + (string)ConstValue;
                    }
                    else
                    {
                        Name = ParserMessages.ConstStatement;
                        Error = ParserMessages.UnexpectedToken;
                        return;
                    }
                    break;

                default:
                    {
                        Name = ParserMessages.ConstStatement;
                        // Consumes the token that could not be used, and records it as FirstToken
                        // so the error is reported on it.
                        FirstToken = mainInputScan.FlushBuffer();
                        Error = ParserMessages.UnexpectedToken;
                        return;
                    }
            }
            // Reached only on success; every error path returns before this line.
            End = LastToken;
        }

    }
}
