/*
 * Parses the Logo keywords EMPTYP, WORD, TOWORD, LIST, SENTENCE, SE, PUSH and QUEUE into LINQ
 * expression trees that are run later against a workspace parameter. Each class exposes static
 * delegates that share one signature. Each delegate wraps a private constructor in a try/catch and
 * returns null when construction throws. Each constructor calls ParseFirstToken, checks the token
 * hash against its keyword, and reads arguments from mainInputScan through ParseArgExpression,
 * adding each one to subexprList. It then validates them and builds `expression` and `RunType`.
 * Arguments whose type is only known at run time get emitted output and null checks before their
 * value is used.
 */
using System;
using System.Collections;
using System.Linq.Expressions;
using System.Reflection;
using System.Collections.Generic;

namespace Logos
{
    // Empty? keyword
    public sealed class EmptyPStatement : LogoExpression
    {
        /// <summary>
        /// Both spellings are hashed once per type load, and the constructor accepts a token that
        /// matches either hash.
        /// </summary>
        private static readonly int hashEmptyP = Keywords.EMPTYP.GetHashCode();
        private static readonly int hashEmptyP1 = Keywords.EMPTYP1.GetHashCode();

        /// <summary>
        /// Entry point used by the parser for this keyword; the trailing bool (enclosed) is
        /// accepted for the shared signature but not passed on, so EMPTYP always takes exactly one
        /// argument.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        private static EmptyPStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            // Any exception thrown while parsing is turned into a null result rather than
            // propagated.
            try { return new EmptyPStatement(scan, parent, wExpr); }
            catch
            {
                // The buffer error is only written while the buffer is still marked correct, so an
                // earlier, more specific error is never overwritten by ParserStopped.
                if (scan.Buffer != null && scan.Buffer.IsCorrect) { scan.Buffer.Error = ParserMessages.ParserStopped; }
                return null;
            }
        }

        private EmptyPStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            // Class and Name are set before the token check so that even a failed node reports
            // itself as the EMPTYP keyword.
            Class = UiClass.Keyword;
            Name = Keywords.EMPTYP;

            ParseFirstToken();

            if (FirstToken.Hash == hashEmptyP1 || FirstToken.Hash == hashEmptyP)
            {
                // Reads the single argument from the remaining input; a null result means the
                // argument text could not be parsed at all.
                LogoExpression arg = ParseArgExpression(mainInputScan, this, wExpr, false);
                if (arg == null) { Error = ParserMessages.ExprFormat; return; }
                subexprList.Add(arg);
                // LastToken and End are taken from the argument before it is validated, so the
                // node's span covers the argument even when the node is later marked incorrect.
                LastToken = arg.LastToken;
                End = LastToken;
                // A non-string, non-collection argument marks this node incorrect without setting
                // its own Error text.
                if (!arg.IsCorrect || !IsStringOrCollectionValue(arg, false)) { IsCorrect = false; return; }
                RepCounting = arg.RepCounting;

                // arglen becomes an int-typed expression for the argument's length or count,
                // chosen by the argument's static RunType; the final test compares it with zero.
                Expression arglen = null;
                switch (arg.RunType)
                {
                    case ReturnType.String:
                        // A string's emptiness is its Length, so "" gives 0 and the keyword yields
                        // true.
                        if (!arg.CanOutputBlock) { arglen = Expression.Call(arg.Expr, m_String_getLength); }
                        else
                        {
                            // When the argument can output a block, its value is first stored in a
                            // temporary so that ThrowIfOutputReq can run after evaluation and
                            // before the length is read.
                            ParameterExpression val = Expression.Variable(typeof(string));
                            arglen = Expression.Block(typeof(int),
                                new ParameterExpression[] { val },
                                Expression.Assign(val, arg.Expr), ThrowIfOutputReq(wExpr, arg), Expression.Call(val, m_String_getLength));
                        }
                        break;
                    case ReturnType.Double:
                        // A number is judged by the length of its text under
                        // Configuration.NumFormat, so a value formatted as "12.5" gives length 4
                        // and the result is false.
                        if (!arg.CanOutputBlock) { arglen = Expression.Call(Expression.Call(arg.Expr, m_Double_ToString, Expression.Constant(Configuration.NumFormat)), m_String_getLength); }
                        else
                        {
                            ParameterExpression val = Expression.Variable(typeof(double));
                            arglen = Expression.Block(typeof(int),
                                new ParameterExpression[] { val },
                                Expression.Assign(val, arg.Expr), ThrowIfOutputReq(wExpr, arg), Expression.Call(Expression.Call(val, m_Double_ToString, Expression.Constant(Configuration.NumFormat)), m_String_getLength));
                        }
                        break;
                    case ReturnType.List:
                    case ReturnType.PList:
                    case ReturnType.Array:
                        // Lists, property lists and arrays are all read through ILogoRCollection's
                        // Count, so an empty list gives 0 and true.
                        if (!arg.CanOutputBlock) { arglen = Expression.Call(arg.Expr, m_ILogoRCollection_getCount); }
                        else
                        {
                            ParameterExpression val = Expression.Variable(typeof(ILogoRCollection));
                            arglen = Expression.Block(typeof(int),
                                new ParameterExpression[] { val },
                                Expression.Assign(val, arg.Expr), ThrowIfOutputReq(wExpr, arg), Expression.Call(val, m_ILogoRCollection_getCount));
                        }
                        break;
                    // With RunType Var the value's type is only known at run time, so the emitted
                    // code tests it in order: collection, then string, then double, and otherwise
                    // it fails.
                    case ReturnType.Var:
                        // The failure path stores ExpectedStringOrCollection in the workspace,
                        // then throws a LogoRunException that carries the argument's first and
                        // last tokens and the message read back from the workspace.
                        MethodCallExpression thSTop = Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(ParserMessages.ExpectedStringOrCollection));
                        Expression throwSTop = Expression.Block(thSTop,
                            Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(arg.FirstToken), Expression.Constant(arg.LastToken), Expression.Call(wExpr, Workspace.m_getError))));

                        ParameterExpression val2 = Expression.Variable(typeof(object));
                        ParameterExpression col = Expression.Variable(typeof(ILogoRCollection));
                        ParameterExpression str = Expression.Variable(typeof(string));
                        ParameterExpression len = Expression.Variable(typeof(int));

                        List<Expression> exprList = new List<Expression>();
                        exprList.Add(Expression.Assign(val2, arg.Expr));
                        // The ProcessPromise step is emitted directly after the assignment, so the
                        // output and null checks below see its effect on val2.
                        exprList.Add(ProcessPromise(val2));
                        if (arg.CanOutputBlock) { exprList.Add(ThrowIfOutputReq(wExpr, arg)); }
                        // The null check runs before any type test, so a null value is reported
                        // through ThrowIfNull rather than reaching throwSTop.
                        exprList.Add(ThrowIfNull(val2, wExpr, arg));
                        // TypeAs yields null instead of throwing when the value is not a
                        // collection, which lets the next step fall through to the string and
                        // double tests.
                        exprList.Add(Expression.Assign(col, Expression.TypeAs(val2, typeof(ILogoRCollection))));
                        // Nested conditionals assign len from Count, string Length, or formatted
                        // double length. Only the final else branch throws, so len is always
                        // assigned when the block completes.
                        exprList.Add(Expression.IfThenElse(Expression.NotEqual(col, Expression.Constant(null)), Expression.Assign(len, Expression.Call(col, m_ILogoRCollection_getCount)),
                            Expression.Block(new ParameterExpression[] { str }, Expression.Assign(str, Expression.TypeAs(val2, typeof(string))),
                                Expression.IfThenElse(Expression.NotEqual(str, Expression.Constant(null)), Expression.Assign(len, Expression.Call(str, m_String_getLength)),
                                Expression.IfThenElse(Expression.TypeIs(val2, typeof(double)), Expression.Assign(len, Expression.Call(Expression.Call(Expression.Convert(val2, typeof(double)), m_Double_ToString, Expression.Constant(Configuration.NumFormat)), m_String_getLength)),
                                throwSTop)))));
                        exprList.Add(len);
                        // str is declared in the inner block only; val2, col and len belong to the
                        // outer block, whose value is len because it is the last expression.
                        arglen = Expression.Block(typeof(int), new ParameterExpression[] { val2, col, len }, exprList);
                        break;
                }
                // The keyword's value is true exactly when the computed length or count equals 0.
                expression = Expression.Equal(arglen, Expression.Constant(0, typeof(int)));
                RunType = ReturnType.Bool;
            }
            else { Error = ParserMessages.UnexpectedToken; }
        }
    }

    // Word keyword
    public sealed class WordStatement : LogoExpression
    {
        /// <summary>
        /// Hash of the WORD keyword, compared with the first token's hash.
        /// </summary>
        private static readonly int hashWord = Keywords.WORD.GetHashCode();

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        private static WordStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            // Unlike EMPTYP, the enclosed flag is passed on, because WORD accepts extra arguments
            // in its parenthesised form.
            try { return new WordStatement(scan, parent, wExpr, enclosed); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) { scan.Buffer.Error = ParserMessages.ParserStopped; }
                return null;
            }
        }

        private WordStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Keyword;
            Name = Keywords.WORD;

            ParseFirstToken();
            if (FirstToken.Hash == hashWord)
            {
                // The first of two required arguments. It must be a string value, and
                // ParseStringValue supplies the string-typed expression used in the concatenation.
                LogoExpression argA = ParseArgExpression(mainInputScan, this, wExpr, false);
                if (argA == null) { Error = ParserMessages.ExprFormat; return; }
                subexprList.Add(argA);
                if (!argA.IsCorrect || !IsStringValue(argA)) { IsCorrect = false; return; }
                Expression strValA = ParseStringValue(argA, wExpr, false);

                // second argument
                LogoExpression argB = ParseArgExpression(mainInputScan, this, wExpr, false);
                if (argB == null) { Error = ParserMessages.ExprFormat; return; }
                // LastToken moves forward with each argument parsed, so the node's span ends at
                // the last argument read.
                LastToken = argB.LastToken;
                subexprList.Add(argB);
                if (!argB.IsCorrect || !IsStringValue(argB)) { IsCorrect = false; return; }
                Expression strValB = ParseStringValue(argB, wExpr, false);

                // The node counts repetitions if any of its arguments do; the enclosed loop keeps
                // ORing later arguments in.
                RepCounting = argA.RepCounting || argB.RepCounting;
                // Two arguments are joined with String.Concat(string, string); for example "ab and
                // "cd give "abcd".
                expression = Expression.Call(m_String_Concat_str_str, strValA, strValB);

                // parse enclosed expressions into the word

                if (enclosed)
                {
                    // In the enclosed form every remaining token group is consumed and appended to
                    // the right. (word "a "b "c) builds Concat(Concat("a","b"),"c") = "abc"; with
                    // exactly two arguments the loop does not run.
                    while (mainInputScan.Count > 0)
                    {
                        LogoExpression arg = ParseArgExpression(mainInputScan, this, wExpr, false);
                        if (arg == null) { Error = ParserMessages.ExprFormat; return; }
                        LastToken = arg.LastToken;
                        subexprList.Add(arg);
                        if (!arg.IsCorrect || !IsStringValue(arg)) { IsCorrect = false; return; }

                        Expression strVal = ParseStringValue(arg, wExpr, false);

                        RepCounting |= arg.RepCounting;
                        expression = Expression.Call(m_String_Concat_str_str, expression, strVal);
                    }
                }

                // RunType is only set once all arguments are valid; every early return leaves it
                // at the Null passed to the base constructor.
                RunType = ReturnType.String;
                End = LastToken;
            }
            else { Error = ParserMessages.UnexpectedToken; }
        }
    }

    // ToWord keyword
    public sealed class ToWordStatement : LogoExpression
    {
        /// <summary>
        /// Hash of the TOWORD keyword, compared with the first token's hash.
        /// </summary>
        private static readonly int hashToWord = Keywords.TOWORD.GetHashCode();

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        private static ToWordStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new ToWordStatement(scan, parent, wExpr); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) { scan.Buffer.Error = ParserMessages.ParserStopped; }
                return null;
            }
        }

        private ToWordStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Keyword;
            Name = Keywords.TOWORD;

            ParseFirstToken();
            if (FirstToken.Hash == hashToWord)
            {
                // TOWORD takes one argument of any value type, unlike WORD which requires a string
                // value.
                LogoExpression forArg = ParseArgExpression(mainInputScan, this, wExpr, false);
                if (forArg == null) { Error = ParserMessages.ExprFormat; return; }
                subexprList.Add(forArg);
                LastToken = forArg.LastToken;
                End = LastToken;
                if (!forArg.IsCorrect) { IsCorrect = false; return; }
                // A Null RunType means the argument produces no value; the error is attached to
                // the argument node, not to this one.
                if (forArg.RunType == ReturnType.Null) { forArg.Error = ParserMessages.ExpectedValue; IsCorrect = false; return; }
                // A Newline RunType means the input ended where a value was expected.
                if (forArg.RunType == ReturnType.Newline) { forArg.Error = ParserMessages.UnexpectedEnd; IsCorrect = false; return; }

                RepCounting = forArg.RepCounting;
                // Conversion to text is delegated to ParseStringValue with its flag set to true,
                // whereas WORD calls it with false.
                expression = ParseStringValue(forArg, wExpr, true);
                RunType = ReturnType.String;
            }
            else { Error = ParserMessages.UnexpectedToken; }
        }
    }

    // List, Sentence and Se keyword
    public sealed class ListStatement : LogoExpression
    {
        /// <summary>
        /// The mode selects the keyword hash to accept, the LogoList method used to add each
        /// element, and the node's Name.
        /// </summary>
        private enum Mode : int { List = 0, Sentence = 1, Se = 2 };

        private static readonly int hashList = Keywords.LIST.GetHashCode();
        private static readonly int hashSentence = Keywords.SENTENCE.GetHashCode();
        private static readonly int hashSe = Keywords.SE.GetHashCode();

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetList = GetListImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetSentence = GetSentenceImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetSe = GetSeImplementation;

        private static ListStatement GetListImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new ListStatement(scan, parent, wExpr, Mode.List, enclosed); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) { scan.Buffer.Error = ParserMessages.ParserStopped; }
                return null;
            }
        }

        private static ListStatement GetSentenceImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new ListStatement(scan, parent, wExpr, Mode.Sentence, enclosed); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) { scan.Buffer.Error = ParserMessages.ParserStopped; }
                return null;
            }
        }

        private static ListStatement GetSeImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new ListStatement(scan, parent, wExpr, Mode.Se, enclosed); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) { scan.Buffer.Error = ParserMessages.ParserStopped; }
                return null;
            }
        }

        private ListStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, Mode m, bool enclosed)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Keyword;

            // The switch covers every Mode value, so hash and minfo are always replaced before
            // use.
            int hash = 0;
            MethodInfo minfo = null;

            switch (m)
            {
                case Mode.List:
                    hash = hashList;
                    // LIST adds each argument with AddLast, while SENTENCE and SE both use
                    // Enqueue; any difference between the two lies in LogoList.
                    minfo = LogoList.m_AddLast;
                    Name = Keywords.LIST;
                    break;
                case Mode.Sentence:
                    hash = hashSentence;
                    minfo = LogoList.m_Enqueue;
                    Name = Keywords.SENTENCE;
                    break;
                case Mode.Se:
                    hash = hashSe;
                    minfo = LogoList.m_Enqueue;
                    Name = Keywords.SE;
                    break;
            }

            ParseFirstToken();
            if (FirstToken.Hash == hash)
            {
                // val is one temporary reused for every argument; lst holds the new LogoList and
                // is returned as the block's value.
                ParameterExpression val = Expression.Variable(typeof(object), "obj");
                ParameterExpression lst = Expression.Variable(typeof(LogoList), "result");
                List<Expression> exprList = new List<Expression>();
                // The list is created first in the block, so each argument's add call runs against
                // the same fresh list.
                exprList.Add(Expression.Assign(lst, Expression.New(typeof(LogoList))));

                // Without parentheses exactly two arguments are read. In the enclosed form all
                // remaining arguments are read, and (list) with none yields an empty list.
                if (!enclosed)
                {
                    LogoExpression argL = ParseArgExpression(mainInputScan, this, wExpr, false);
                    if (argL == null) { Error = ParserMessages.ExprFormat; return; }
                    subexprList.Add(argL);
                    if (!argL.IsCorrect) { IsCorrect = false; return; }
                    // A Null or Newline argument is rejected at parse time, with the message set
                    // on the argument node.
                    if (argL.RunType == ReturnType.Null) { argL.Error = ParserMessages.ExpectedValue; IsCorrect = false; return; }
                    if (argL.RunType == ReturnType.Newline) { argL.Error = ParserMessages.UnexpectedEnd; IsCorrect = false; return; }

                    LogoExpression argR = ParseArgExpression(mainInputScan, this, wExpr, false);
                    if (argR == null) { Error = ParserMessages.ExprFormat; return; }
                    LastToken = argR.LastToken;
                    subexprList.Add(argR);
                    if (!argR.IsCorrect) { IsCorrect = false; return; }
                    if (argR.RunType == ReturnType.Null) { argR.Error = ParserMessages.ExpectedValue; IsCorrect = false; return; }
                    if (argR.RunType == ReturnType.Newline) { argR.Error = ParserMessages.UnexpectedEnd; IsCorrect = false; return; }

                    RepCounting = argL.RepCounting || argR.RepCounting;

                    // Converting to object boxes numbers and booleans so all element types share
                    // one variable and one add method.
                    exprList.Add(Expression.Assign(val, Expression.Convert(argL.Expr, typeof(object))));
                    // The output check and null check come before the add call, so a failing
                    // argument throws before anything is added to the list.
                    if (argL.CanOutputBlock) { exprList.Add(ThrowIfOutputReq(wExpr, argL)); }
                    exprList.Add(ThrowIfNull(val, wExpr, argL));
                    exprList.Add(Expression.Call(lst, minfo, val));

                    exprList.Add(Expression.Assign(val, Expression.Convert(argR.Expr, typeof(object))));
                    if (argR.CanOutputBlock) { exprList.Add(ThrowIfOutputReq(wExpr, argR)); }
                    exprList.Add(ThrowIfNull(val, wExpr, argR));
                    exprList.Add(Expression.Call(lst, minfo, val));
                }
                else
                {
                    while (mainInputScan.Count > 0)
                    {
                        LogoExpression argE = ParseArgExpression(mainInputScan, this, wExpr, false);
                        if (argE == null) { Error = ParserMessages.ExprFormat; return; }
                        LastToken = argE.LastToken;
                        subexprList.Add(argE);
                        if (!argE.IsCorrect) { IsCorrect = false; return; }
                        if (argE.RunType == ReturnType.Null) { argE.Error = ParserMessages.ExpectedValue; IsCorrect = false; return; }
                        if (argE.RunType == ReturnType.Newline) { argE.Error = ParserMessages.UnexpectedEnd; IsCorrect = false; return; }

                        // parse enclosed expressions into list

                        RepCounting |= argE.RepCounting;
                        // Each enclosed argument emits the same assign, check, and add sequence as
                        // the two-argument form, in source order.
                        exprList.Add(Expression.Assign(val, Expression.Convert(argE.Expr, typeof(object))));
                        if (argE.CanOutputBlock) { exprList.Add(ThrowIfOutputReq(wExpr, argE)); }
                        exprList.Add(ThrowIfNull(val, wExpr, argE));
                        exprList.Add(Expression.Call(lst, minfo, val));
                    }
                }

                // Placing lst last makes the block's value the filled list, matching the block's
                // declared LogoList type.
                exprList.Add(lst);
                expression = Expression.Block(typeof(LogoList), new ParameterExpression[] { val, lst }, exprList);

                // The result is typed List for every mode, SENTENCE and SE included.
                RunType = ReturnType.List;
                End = LastToken;
            }
            else { Error = ParserMessages.UnexpectedToken; }
        }
    }

    // Push and Queue keyword
    public sealed class PushStatement : LogoExpression
    {
        /// <summary>
        /// Push adds at the front of the list and Queue at the back.
        /// </summary>
        private enum Mode : byte { Push, Queue };

        private static readonly int hashPush = Keywords.PUSH.GetHashCode();
        private static readonly int hashQueue = Keywords.QUEUE.GetHashCode();

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetPush = GetPushImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetQueue = GetQueueImplementation;

        private static PushStatement GetPushImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            // The enclosed flag is dropped, so PUSH and QUEUE always take exactly two arguments.
            try { return new PushStatement(scan, parent, wExpr, Mode.Push); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) { scan.Buffer.Error = ParserMessages.ParserStopped; }
                return null;
            }
        }

        private static PushStatement GetQueueImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new PushStatement(scan, parent, wExpr, Mode.Queue); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) { scan.Buffer.Error = ParserMessages.ParserStopped; }
                return null;
            }
        }

        private PushStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, Mode m)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Keyword;
            int hash = 0;
            MethodInfo minfo = null;
            switch (m)
            {
                // The chosen LogoList method is later called on the list given as the first
                // argument.
                case Mode.Push: hash = hashPush; minfo = LogoList.m_AddFirst; break;
                case Mode.Queue: hash = hashQueue; minfo = LogoList.m_AddLast; break;
            }

            ParseFirstToken();
            // Name is taken from the token's lowercase text instead of a Keywords constant, so it
            // is set even when the hash check below fails.
            Name = FirstToken.CodeLower;
            if (FirstToken.Hash == hash)
            {
                // The first argument must be a list value; ParseListValue later turns it into the
                // expression whose list is changed.
                LogoExpression arg1st = ParseArgExpression(mainInputScan, this, wExpr, false);
                if (arg1st == null) { Error = ParserMessages.ExprFormat; return; }
                LastToken = arg1st.LastToken;
                subexprList.Add(arg1st);
                if (!arg1st.IsCorrect || !IsListValue(arg1st)) { IsCorrect = false; return; }

                LogoExpression argVal = ParseArgExpression(mainInputScan, this, wExpr, false);
                if (argVal == null) { Error = ParserMessages.ExprFormat; return; }
                LastToken = argVal.LastToken;
                subexprList.Add(argVal);

                // Enclosed argVal not allowed
                if (!argVal.IsCorrect) { IsCorrect = false; return; }
                // A value argument with Null RunType is reported on the argument node.
                if (argVal.RunType == ReturnType.Null) { argVal.Error = ParserMessages.ExpectedValue; IsCorrect = false; return; }
                // Unlike the Null case, the UnexpectedEnd message is set on this node itself.
                if (argVal.RunType == ReturnType.Newline) { Error = ParserMessages.UnexpectedEnd; return; }

                RepCounting = argVal.RepCounting || arg1st.RepCounting;
                End = LastToken;

                // The value is boxed into an object temporary so it can be checked and then passed
                // to the add method.
                ParameterExpression val = Expression.Variable(typeof(object), "val");
                List<Expression> exprList = new List<Expression>();
                exprList.Add(Expression.Assign(val, Expression.Convert(argVal.Expr, typeof(object))));
                if (argVal.CanOutputBlock) { exprList.Add(ThrowIfOutputReq(wExpr, argVal)); }
                // The null check is emitted only when the value's RunType is Var.
                if (argVal.RunType == ReturnType.Var) { exprList.Add(ThrowIfNull(val, wExpr, argVal)); }
                // Adds the value to the list expression from the first argument; the block has no
                // explicit type, so its value is whatever this call returns.
                exprList.Add(Expression.Call(ParseListValue(arg1st, wExpr), minfo, val));
                expression = Expression.Block(new ParameterExpression[] { val }, exprList);
            }
            else { Error = ParserMessages.UnexpectedToken; }
        }
    }
}
