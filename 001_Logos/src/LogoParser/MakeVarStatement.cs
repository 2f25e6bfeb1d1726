/*
 * Turns Logo variable assignments and collection constructors into LINQ expression trees. Each
 * class has public static delegates that call a private constructor. If that constructor throws,
 * the delegate records a parser-stopped error on the token buffer and returns null. Each
 * constructor checks the keyword token's hash, then parses its arguments from mainInputScan into
 * subexprList and marks failures through Error or IsCorrect. If the parse succeeds, it sets
 * expression and RunType. For assignments, MakeExpression builds code that evaluates the name and
 * value and guards them. It then stores the value by stack slot or by name, and throws
 * LogoRunException when the workspace setter reports failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;

namespace Logos
{
    // MAKE | LOCALMAKE | NAME | LET
    public sealed class MakeVarStatement : LogoExpression
    {
        /// <summary>
        /// Selects which pair of Workspace setters to use and which keyword hash the first token
        /// must match. Let and Local use the local setters; Name and Global use the general ones.
        /// </summary>
        private enum Mode : byte { Let, Local, Global, Name };

        /// <summary>
        /// Shared placeholder that the constructor uses when CreateCode is false, so syntax can be
        /// checked without building real assignment code.
        /// </summary>
        private static readonly Expression dummyExpr = Expression.Empty();
        /// <summary>
        /// Keyword hashes are computed once here and compared against FirstToken.Hash in the
        /// constructor, instead of comparing strings on every parse.
        /// </summary>
        private static readonly int hashLet = Keywords.LET.GetHashCode();
        private static readonly int hashLocal = Keywords.LOCALMAKE.GetHashCode();
        private static readonly int hashName = Keywords.NAME.GetHashCode();
        private static readonly int hashMake = Keywords.MAKE.GetHashCode();

        /// <summary>
        /// Each Get*Implementation method wraps the constructor, so a parse failure caused by an
        /// exception becomes a null result instead of propagating.
        /// </summary>
        private static MakeVarStatement GetNameImplementation(TokenQueue scan, Parser parent,
            ParameterExpression wExpr, bool enclosed)
        {
            // The Name and Global variants append the exception message to the buffer error; the
            // Local and Let variants below report only the generic message.
            try { return new MakeVarStatement(scan, parent, wExpr, Mode.Name); }
            catch (Exception ex)
            {
                // The error is written only while the buffer is still marked correct, so an
                // earlier error already on the buffer is not overwritten.
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped + Environment.NewLine + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Exposed as a delegate with the common parser factory signature; the enclosed flag is
        /// accepted but not used by MakeVarStatement.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
            GetName = new Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>(GetNameImplementation);

        private static MakeVarStatement GetGlobalImplementation(TokenQueue scan, Parser parent,
            ParameterExpression wExpr, bool enclosed)
        {
            try { return new MakeVarStatement(scan, parent, wExpr, Mode.Global); }
            catch (Exception ex)
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped + Environment.NewLine + ex.Message;
                return null;
            }
        }

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
            GetGlobal = new Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>(GetGlobalImplementation);

        private static MakeVarStatement GetLocalImplementation(TokenQueue scan, Parser parent,
            ParameterExpression wExpr, bool enclosed)
        {
            try { return new MakeVarStatement(scan, parent, wExpr, Mode.Local); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
            GetLocal = new Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>(GetLocalImplementation);

        private static MakeVarStatement GetLetImplementation(TokenQueue scan, Parser parent,
            ParameterExpression wExpr, bool enclosed)
        {
            try { return new MakeVarStatement(scan, parent, wExpr, Mode.Let); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
            GetLet = new Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>(GetLetImplementation);

         /// <summary>
         /// Parses one assignment statement. For NAME the value comes first and the name second;
         /// every other mode takes the name first. The order of subexprList depends on this, and
         /// MakeExpression relies on it.
         /// </summary>
         private MakeVarStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, Mode m)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Keyword;
            int hash = 0;
            MethodInfo m_withHash = null;
            MethodInfo m_noHash = null;
            switch (m)
            {
                case Mode.Let:
                    m_withHash = Workspace.m_SetLocalVariable_str_int_o;
                    m_noHash = Workspace.m_SetLocalVariable_str_o;
                    hash = hashLet;
                    break;
                case Mode.Local:
                    m_withHash = Workspace.m_SetLocalVariable_str_int_o;
                    m_noHash = Workspace.m_SetLocalVariable_str_o;
                    hash = hashLocal;
                    break;
                case Mode.Name:
                    m_withHash = Workspace.m_SetVariable_str_int_o;
                    m_noHash = Workspace.m_SetVariable_str_o;
                    hash = hashName;
                    break;
                case Mode.Global:
                    m_withHash = Workspace.m_SetVariable_str_int_o;
                    m_noHash = Workspace.m_SetVariable_str_o;
                    hash = hashMake;
                    break;
            }
            ParseFirstToken();
            // Name holds the lowercased keyword text. MakeExpression compares it with
            // Keywords.NAME to decide which subexpression is the name.
            Name = FirstToken.CodeLower;
            // A keyword token that does not match the mode's hash is rejected with
            // UnexpectedToken. For example, a Global parse whose first token is LOCALMAKE fails
            // here.
            if (FirstToken.Hash == hash)
            {
                // For NAME 5 "x, the value 5 ends up at subexprList[0] and "x at subexprList[1].
                // For MAKE "x 5, the order is reversed.
                if (m == Mode.Name)
                {
                    // Each Prepare call returns false after recording its own error, so the
                    // constructor just stops and leaves expression unset.
                    if (!PrepareValue(wExpr))
                        return;
                    if (!PrepareName(wExpr))
                        return;
                }
                else
                {
                    if (!PrepareName(wExpr))
                        return;
                    if (!PrepareValue(wExpr))
                        return;
                }
                if (!CreateCode)
                    expression = dummyExpr;
                else
                    expression = MakeExpression(this, wExpr, m_withHash, m_noHash);
                // End is set to the last token of the second parsed argument, so the statement's
                // range covers both inputs.
                End = LastToken;
            }
            else
                Error = ParserMessages.UnexpectedToken;
        }

        private bool PrepareName(ParameterExpression wExpr)
        {
            // With no tokens left the name is missing entirely, so the error is UnexpectedEnd
            // rather than a format error.
            if (mainInputScan.Count == 0)
            {
                Error = ParserMessages.UnexpectedEnd;
                return false;
            }
            //word expression
            LogoExpression arg = ParseArgExpression(mainInputScan, this, wExpr, false, new CancellationToken(),
                FnCallMode.Call, "arg");
            if (arg == null)
            {
                Error = ParserMessages.ExprFormat;
                return false;
            }
            // LastToken and subexprList are updated before validation, so a faulty argument still
            // extends the statement's range and still appears among the subexpressions.
            LastToken = arg.LastToken;
            subexprList.Add(arg);
            // A name that is not a string value only clears IsCorrect; any message is expected to
            // come from the argument or IsStringValue.
            if (!arg.IsCorrect || !IsStringValue(arg))
            {
                IsCorrect = false;
                return false;
            }
            // RepCounting is OR-accumulated, so the statement carries the flag if either argument
            // has it.
            RepCounting |= arg.RepCounting;
            return true;
        }

        /// <summary>
        /// Parses the value argument and rejects expressions that produce nothing (ReturnType.Null)
        /// or that stand for a line end (ReturnType.Newline).
        /// </summary>
        private bool PrepareValue(ParameterExpression wExpr)
        {
            if (mainInputScan.Count == 0)
            {
                Error = ParserMessages.UnexpectedEnd;
                return false;
            }
            //expression
            LogoExpression arg = ParseArgExpression(mainInputScan, this, wExpr, false, new CancellationToken(),
                FnCallMode.Call, "arg");
            if (arg == null)
            {
                Error = ParserMessages.ExprFormat;
                return false;
            }
            LastToken = arg.LastToken;
            subexprList.Add(arg);

            if (!arg.IsCorrect)
            {
                IsCorrect = false;
                return false;
            }
            // The ExpectedValue error is attached to the argument rather than the statement, so
            // the message points at the expression that yields no value.
            if (arg.RunType == ReturnType.Null)
            {
                arg.Error = ParserMessages.ExpectedValue;
                IsCorrect = false;
                return false;
            }
            // A Newline result means the input ran out where a value was needed, so it is reported
            // as UnexpectedEnd on the statement itself.
            if (arg.RunType == ReturnType.Newline)
            {
                Error = ParserMessages.UnexpectedEnd;
                return false;
            }
            RepCounting |= arg.RepCounting;
            return true;
        }

        // -1 = non-local
        private static int GetStackIndex(LogoExpression expr, int argHash)
        {
            // Walks up the parents to the nearest enclosing Function and returns the position of
            // the argument whose hash matches. Only that first Function is searched. A
            // BreakStackIdx flag on the expression or on any parent in between stops the search
            // and gives -1. For example, inside a function with arguments [a, b], the hash of "b"
            // returns 1.
            if (expr.BreakStackIdx)
                return -1;
            LogoExpression parent = expr.Parent as LogoExpression;
            while (parent != null)
            {
                if (parent is Function func)
                {
                    for (int i = 0; i < func.Args.Count; i++)
                        if (func.Args[i].Hash == argHash)
                            return i;
                    break;
                }
                if (parent.BreakStackIdx)
                    break;
                parent = parent.Parent as LogoExpression;
            }
            return -1;
        }

        public static Expression MakeExpression(LogoExpression prototype, ParameterExpression wExpr,
            MethodInfo m_withHash, MethodInfo m_noHash)
        {
            LogoExpression nameExpr, valueExpr;
            // The string Keywords.NAME matches the lowercased keyword stored in Name by the
            // constructor, so NAME statements read the value from slot 0 and the name from slot 1.
            if (prototype.Name == Keywords.NAME)
            {
                valueExpr = prototype.Subexpr[0];
                nameExpr = prototype.Subexpr[1];
            }
            else
            {
                nameExpr = prototype.Subexpr[0];
                valueExpr = prototype.Subexpr[1];
            }
            // This throw is shared by every branch and fires when a setter returns false. It
            // carries the statement's first and last tokens plus the workspace's current error
            // text, so the runtime error points at this statement.
            UnaryExpression throwNoVariable =
                Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str,
                    Expression.Constant(prototype.FirstToken, typeof(Token)), Expression.Constant(prototype.LastToken, typeof(Token)),
                    Expression.Call(wExpr, Workspace.m_getError)));

            List<Expression> lst = new List<Expression>();
            Expression valExpr = valueExpr.Expr;
            Expression arg0Str = null;
            ParameterExpression objTemp = Expression.Variable(typeof(object));
            // toObj boxes the value expression. It is only built here; each branch decides whether
            // it is evaluated directly or through objTemp.
            UnaryExpression toObj = Expression.Convert(valExpr, typeof(object));
            // Constant-name path. The hash and the stack slot are resolved while the tree is
            // built. For MAKE "Count 3, hash0 is the hash of "count", while arg0Str keeps "Count"
            // as written.
            if (nameExpr.IsConstant && nameExpr.RunType == ReturnType.String)
            {
                string name0 = nameExpr.ConstValue as string;
                int hash0 = name0.ToLower().GetHashCode();
                ConstantExpression arg0Hash0 = Expression.Constant(hash0, typeof(int));
                arg0Str = Expression.Constant(name0, typeof(string));
                // A non-negative index means the name is an argument of the enclosing function.
                // The value is then written straight into that slot, and the mode's setter is
                // bypassed.
                int stackIdx0 = GetStackIndex(prototype, hash0);
                ConstantExpression arg0Idx = Expression.Constant(stackIdx0, typeof(int));
                // A Var-typed value can be null at run time, so it is stored in objTemp first. An
                // output request is checked if one can occur, and then ThrowIfNull runs before
                // anything is stored.
                if (valueExpr.RunType == ReturnType.Var)
                {
                    lst.Add(Expression.Assign(objTemp, valExpr));
                    if (valueExpr.CanOutputBlock)
                        lst.Add(ThrowIfOutputReq(wExpr, valueExpr));
                    lst.Add(ThrowIfNull(objTemp, wExpr, valueExpr));
                    if (stackIdx0 >= 0)
                        lst.Add(Expression.Call(wExpr, Workspace.m_SetLocalVarValByBaseIndex_int_o, arg0Idx,
                            objTemp));
                    else
                        lst.Add(Expression.IfThen(
                            Expression.IsFalse(Expression.Call(wExpr, m_withHash, arg0Str, arg0Hash0, objTemp)),
                            throwNoVariable));
                    // The block declares objTemp as its local. Its value is the last expression in
                    // lst, which is the store or the guarded setter call.
                    return Expression.Block(new ParameterExpression[] { objTemp }, lst);
                }
                // With no Var type and no possible output request, no temporary is needed, and the
                // store is a single call or a guarded call.
                if (!valueExpr.CanOutputBlock)
                {
                    if (stackIdx0 >= 0)
                        return Expression.Call(wExpr, Workspace.m_SetLocalVarValByBaseIndex_int_o, arg0Idx, toObj);
                    return Expression.IfThen(
                        Expression.IsFalse(Expression.Call(wExpr, m_withHash, arg0Str, arg0Hash0, toObj)),
                        throwNoVariable);
                }
                else
                {
                    // When the value can raise an output request, it is evaluated into objTemp
                    // first. The request check then runs between evaluation and storing, so a
                    // pending request throws before any variable changes.
                    Expression setSt;
                    if (stackIdx0 >= 0)
                        setSt = Expression.Call(wExpr, Workspace.m_SetLocalVarValByBaseIndex_int_o, arg0Idx, objTemp);
                    else
                        setSt = Expression.IfThen(
                            Expression.IsFalse(Expression.Call(wExpr, m_withHash, arg0Str, arg0Hash0, objTemp)),
                            throwNoVariable);
                    return Expression.Block(new ParameterExpression[] { objTemp },
                        Expression.Assign(objTemp, toObj),
                        ThrowIfOutputReq(wExpr, valueExpr),
                        setSt);
                }
            }
            //variable name is expression
            arg0Str = ParseStringValue(nameExpr, wExpr, false);
            // The remaining branches cover the four combinations of name and value CanOutputBlock.
            // Each adds an output-request check only after the sub-expression that can raise one.
            if (!nameExpr.CanOutputBlock && !valueExpr.CanOutputBlock)
            {
                if (valueExpr.RunType == ReturnType.Var)
                    return Expression.Block(new ParameterExpression[] { objTemp },
                        Expression.Assign(objTemp, valExpr),
                        ThrowIfNull(objTemp, wExpr, valueExpr),
                        Expression.IfThen(
                            Expression.IsFalse(Expression.Call(wExpr, m_noHash, arg0Str, objTemp)),
                            throwNoVariable));
                return Expression.IfThen(
                    Expression.IsFalse(Expression.Call(wExpr, m_noHash, arg0Str, toObj)),
                    throwNoVariable);
            }
            if (nameExpr.CanOutputBlock && !valueExpr.CanOutputBlock)
            {
                // The name is evaluated into sTemp before the value, so its output-request check
                // runs immediately after the name and before the value is computed.
                ParameterExpression sTemp = Expression.Variable(typeof(string), "name");
                if (valueExpr.RunType == ReturnType.Var)
                    return Expression.Block(new ParameterExpression[] { sTemp, objTemp },
                        Expression.Assign(sTemp, arg0Str),
                        ThrowIfOutputReq(wExpr, nameExpr),
                        Expression.Assign(objTemp, valExpr),
                        ThrowIfNull(objTemp, wExpr, valueExpr),
                        Expression.IfThen(
                            Expression.IsFalse(Expression.Call(wExpr, m_noHash, sTemp, objTemp)),
                            throwNoVariable));
                return Expression.Block(new ParameterExpression[] { sTemp },
                    Expression.Assign(sTemp, arg0Str),
                    ThrowIfOutputReq(wExpr, nameExpr),
                    Expression.IfThen(
                        Expression.IsFalse(Expression.Call(wExpr, m_noHash, sTemp, toObj)),
                        throwNoVariable));
            }
            // Only the value can raise an output request here, so the name expression arg0Str is
            // passed inline to the setter with no temporary.
            if (!nameExpr.CanOutputBlock && valueExpr.CanOutputBlock)
            {
                if (valueExpr.RunType == ReturnType.Var)
                    return Expression.Block(new ParameterExpression[] { objTemp },
                        Expression.Assign(objTemp, valExpr),
                        ThrowIfOutputReq(wExpr, valueExpr),
                        ThrowIfNull(objTemp, wExpr, valueExpr),
                        Expression.IfThen(
                            Expression.IsFalse(Expression.Call(wExpr, m_noHash, arg0Str, objTemp)),
                            throwNoVariable));
                return Expression.Block(new ParameterExpression[] { objTemp },
                    Expression.Assign(objTemp, toObj),
                    ThrowIfOutputReq(wExpr, valueExpr),
                    Expression.IfThen(
                        Expression.IsFalse(Expression.Call(wExpr, m_noHash, arg0Str, objTemp)),
                        throwNoVariable));
            }
            //nameExpr.CanOutputBlock && valueExpr.CanOutputBlock
            ParameterExpression sTemp2 = Expression.Variable(typeof(string), "name");
            if (valueExpr.RunType == ReturnType.Var)
                return Expression.Block(new ParameterExpression[] { sTemp2, objTemp },
                    Expression.Assign(sTemp2, arg0Str),
                    ThrowIfOutputReq(wExpr, nameExpr),
                    Expression.Assign(objTemp, valExpr),
                    ThrowIfOutputReq(wExpr, valueExpr),
                    ThrowIfNull(objTemp, wExpr, valueExpr),
                    Expression.IfThen(
                        Expression.IsFalse(Expression.Call(wExpr, m_noHash, sTemp2, objTemp)),
                        throwNoVariable));
            return Expression.Block(new ParameterExpression[] { sTemp2, objTemp },
                Expression.Assign(sTemp2, arg0Str),
                ThrowIfOutputReq(wExpr, nameExpr),
                Expression.Assign(objTemp, toObj),
                ThrowIfOutputReq(wExpr, valueExpr),
                Expression.IfThen(
                    Expression.IsFalse(Expression.Call(wExpr, m_noHash, sTemp2, objTemp)),
                    throwNoVariable));
        }
    }

    // PLIST
    public sealed class PListStatement : LogoExpression
    {
        /// <summary>
        /// Hash of the PLIST keyword, compared against the first token in the constructor.
        /// </summary>
        private static readonly int hashPList = Keywords.PLIST.GetHashCode();
        private static PListStatement GetImplementation(TokenQueue scan, Parser parent,
            ParameterExpression wExpr, bool enclosed)
        {
            // Same wrapper as the others: an exception becomes a null result and a buffer error,
            // but only if the buffer has no error yet.
            try { return new PListStatement(scan, parent, wExpr); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
            Get = new Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>(GetImplementation);

        /// <summary>
        /// PLIST takes no inputs. Name is assigned before the keyword token is read, unlike
        /// MakeVarStatement, which takes its Name from the token.
        /// </summary>
        private PListStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Keyword;
            Name = Keywords.PLIST;
            ParseFirstToken();
            if (FirstToken.Hash == hashPList)
            {
                // Builds a new LogoDictionary through its int constructor, passing the constant
                // 16. The statement's value is that empty dictionary, typed PList.
                expression = Expression.New(LogoDictionary.c_int, Expression.Constant(16, typeof(int)));
                RunType = ReturnType.PList;
            }
            else
                Error = ParserMessages.UnexpectedToken;
        }
    }

    // NEWARRAY
    public sealed class NewArrayStatement : LogoExpression
    {
        private static readonly int hashNewArray = Keywords.NEWARRAY.GetHashCode();
        private static NewArrayStatement GetImplementation(TokenQueue scan, Parser parent,
            ParameterExpression wExpr, bool enclosed)
        {
            try { return new NewArrayStatement(scan, parent, wExpr); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
            Get = new Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>(GetImplementation);

        /// <summary>
        /// NEWARRAY takes exactly one input, which must be correct and numeric. The result is a
        /// LogoArray created from that input.
        /// </summary>
        private NewArrayStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Keyword;
            Name = Keywords.NEWARRAY;
            ParseFirstToken();
            if (FirstToken.Hash == hashNewArray)
            {
                // No token-count check precedes this parse, so running out of input shows up as a
                // null or faulty argument rather than UnexpectedEnd.
                LogoExpression arg = ParseArgExpression(mainInputScan, this, wExpr, false, new CancellationToken(),
                    FnCallMode.Call, "arg");
                if (arg == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                LastToken = arg.LastToken;
                subexprList.Add(arg);
                if (arg.IsCorrect && IsNumValue(arg))
                {
                    // ParseIntValue turns the numeric argument into an int-typed expression for
                    // the constructor below.
                    Expression idxExpr = ParseIntValue(arg, wExpr);
                    RepCounting = arg.RepCounting;
                    // The LogoArray(int, bool) constructor is looked up by reflection on every
                    // NEWARRAY parse, and true is passed as its second argument.
                    ConstructorInfo c_int = typeof(LogoArray).GetConstructor(new Type[] { typeof(int), typeof(bool) });
                    expression = Expression.New(c_int, idxExpr, Expression.Constant(true, typeof(bool)));
                    RunType = ReturnType.Array;
                    End = LastToken;
                }
                else
                    IsCorrect = false;
            }
            else
                Error = ParserMessages.UnexpectedToken;
        }
    }

    // ARRAY
    public sealed class ArrayStatement : LogoExpression
    {
        private static readonly int hashArray = Keywords.ARRAY.GetHashCode();
        private static ArrayStatement GetImplementation(TokenQueue scan, Parser parent,
            ParameterExpression wExpr, bool enclosed)
        {
            try { return new ArrayStatement(scan, parent, wExpr, enclosed); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
            Get = new Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>(GetImplementation);

        /// <summary>
        /// ARRAY builds a LogoArray from its inputs. Without enclosed it takes exactly two; with
        /// enclosed it takes every remaining input.
        /// </summary>
        private ArrayStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Keyword;
            Name = Keywords.ARRAY;
            ParseFirstToken();
            if (FirstToken.Hash == hashArray)
            {
                // Example: ARRAY 1 2 gives two subexpressions. In enclosed form, three inputs give
                // three elements.
                if (!enclosed)
                {
                    LogoExpression arg0 = ParseArgExpression(mainInputScan, this, wExpr, false, new CancellationToken(),
                        FnCallMode.Call, "arg");
                    if (arg0 == null)
                    {
                        Error = ParserMessages.ExprFormat;
                        return;
                    }
                    // The first input does not update LastToken; the statement's range is taken
                    // from the second input below.
                    subexprList.Add(arg0);
                    if (!arg0.IsCorrect)
                    {
                        IsCorrect = false;
                        return;
                    }
                    // Each input must produce a value. Null and Newline results put the error on
                    // the input itself, which differs from MakeVarStatement's handling of Newline.
                    if (arg0.RunType == ReturnType.Null)
                    {
                        arg0.Error = ParserMessages.ExpectedValue;
                        IsCorrect = false;
                        return;
                    }
                    if (arg0.RunType == ReturnType.Newline)
                    {
                        arg0.Error = ParserMessages.UnexpectedEnd;
                        IsCorrect = false;
                        return;
                    }
                    LogoExpression arg1 = ParseArgExpression(mainInputScan, this, wExpr, false, new CancellationToken(), FnCallMode.Call, "arg");
                    if (arg1 == null)
                    {
                        Error = ParserMessages.ExprFormat;
                        return;
                    }
                    LastToken = arg1.LastToken;
                    subexprList.Add(arg1);
                    End = LastToken;
                    if (!arg1.IsCorrect)
                    {
                        IsCorrect = false;
                        return;
                    }
                    if (arg1.RunType == ReturnType.Null)
                    {
                        arg1.Error = ParserMessages.ExpectedValue;
                        IsCorrect = false;
                        return;
                    }
                    if (arg1.RunType == ReturnType.Newline)
                    {
                        arg1.Error = ParserMessages.UnexpectedEnd;
                        IsCorrect = false;
                        return;
                    }
                    // In the two-input form RepCounting is set rather than OR-ed, while the
                    // enclosed loop accumulates it.
                    RepCounting = arg0.RepCounting || arg1.RepCounting;
                }
                else
                {
                    // The loop runs until mainInputScan is empty. An empty scan gives zero
                    // elements and builds an empty object array.
                    while (mainInputScan.Count > 0)
                    {
                        LogoExpression arg = ParseArgExpression(mainInputScan, this, wExpr, false, new CancellationToken(), FnCallMode.Call, "arg");
                        if (arg == null)
                        {
                            Error = ParserMessages.ExprFormat;
                            return;
                        }
                        LastToken = arg.LastToken;
                        subexprList.Add(arg);
                        End = LastToken;
                        if (!arg.IsCorrect)
                        {
                            IsCorrect = false;
                            return;
                        }
                        if (arg.RunType == ReturnType.Null)
                        {
                            arg.Error = ParserMessages.ExpectedValue;
                            IsCorrect = false;
                            return;
                        }
                        if (arg.RunType == ReturnType.Newline)
                        {
                            arg.Error = ParserMessages.UnexpectedEnd;
                            IsCorrect = false;
                            return;
                        }
                        RepCounting |= arg.RepCounting;
                    }
                }

                ParameterExpression objTemp = Expression.Variable(typeof(object), "obj");
                ParameterExpression objArr = Expression.Variable(typeof(object[]), "obja");

                List<Expression> lst = new List<Expression>();
                // The object array is sized to the number of parsed inputs, and each input is
                // written at its own index in parse order.
                lst.Add(Expression.Assign(objArr,
                    Expression.New(c_ObjectArray_int, Expression.Constant(subexprList.Count, typeof(int)))));

                for (int i = 0; i < subexprList.Count; i++)
                {
                    // Each element is evaluated, boxed into objTemp, checked for an output request
                    // if one can occur, and checked for null, all before SetValue stores it.
                    lst.Add(Expression.Assign(objTemp, Expression.Convert(subexprList[i].Expr, typeof(object))));
                    if (subexprList[i].CanOutputBlock)
                        lst.Add(ThrowIfOutputReq(wExpr, subexprList[i]));
                    lst.Add(ThrowIfNull(objTemp, wExpr, subexprList[i]));
                    // m_Array_SetValue_o_int stores objTemp at the constant index i. For three
                    // inputs the indices are 0, 1 and 2.
                    lst.Add(Expression.Call(objArr, m_Array_SetValue_o_int, objTemp, Expression.Constant(i, typeof(int))));
                }
                // The final expression of the block is the new LogoArray wrapping objArr, so the
                // block's declared type LogoArray matches its result.
                lst.Add(Expression.New(LogoArray.c_objArray, objArr));
                expression = Expression.Block(typeof(LogoArray), new ParameterExpression[] { objTemp, objArr }, lst);
                RunType = ReturnType.Array;
                End = LastToken;
            }
            else
                Error = ParserMessages.UnexpectedToken;
        }
    }
}
