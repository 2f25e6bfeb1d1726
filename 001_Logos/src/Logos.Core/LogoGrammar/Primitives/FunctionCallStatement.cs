/*
 * Parses a call to a Logo function and compiles it into a LINQ expression tree that runs the call
 * against a workspace. The constructor reads argument tokens in the order of the function's
 * parameter definitions. It sorts them into supplied values, default expressions for omitted
 * optionals, and a trailing rest list, and counts each group in fields that code generation and
 * ConvertToMemberCall read later. The generated code evaluates the arguments, stores them as
 * workspace locals, enters or tags a local frame, executes the function, then leaves or merges the
 * frame and reads the output. Construction goes through GetCall, which turns any thrown exception
 * into a null result, and ConvertToMemberCall can later swap the compiled expression for one that
 * only builds an argument array for a run-time delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using Logos.Functions;

namespace Logos
{
    /// <summary>
    /// Both the parse counts and the expression stored by the constructor are reused by
    /// ConvertToMemberCall, so the counting fields must stay consistent with the order of entries
    /// in subexprList.
    /// </summary>
    public sealed class FunctionCallStatement : LogoExpression, IMemberFunctionCall, IMemberCall
    {
        /// <summary>
        /// Token that starts the call; the member-call delegate uses its Hash to find the function
        /// at run time and uses it as both ends of the token range in run errors.
        /// </summary>
        private readonly Token FuncToken;

        /// <summary>
        /// Number of arguments taken from the call's own tokens before the rest parameter: required
        /// ones plus any optionals the caller supplied. They occupy the first entries of
        /// subexprList and match f.Args by position.
        /// </summary>
        private int kRequiredArgs;
        /// <summary>
        /// Number of values gathered for the rest parameter; they follow the supplied and defaulted
        /// arguments in subexprList.
        /// </summary>
        private int kRestArgs;

        /// <summary>
        /// Workspace parameter kept from construction so ConvertToMemberCall builds its null and
        /// output checks against the same workspace expression.
        /// </summary>
        private ParameterExpression localWorkspace;

        /// <summary>
        /// A factory function that either creates a new object of type FunctionCallStatement or
        /// returns a null.  If there is an issue in constructing the object - such as unmatched parentheses -
        /// in most cases an error would be thrown.  This function catches the error and returns null.
        /// </summary> 
        private static FunctionCallStatement GetCallImplementation(TokenQueue scan,
            Parser parent, ParameterExpression wExpr, Function func, FnCallMode m, bool enclosed)
        {
            // Any exception from the constructor, including the NotImplementedException for an
            // unmapped return type, is caught here, so callers only ever see null.
            try
            {
                return new FunctionCallStatement(scan, parent, wExpr, func, m, enclosed);
            }
            catch
            {
                // ParserStopped is recorded on the buffer only when a buffer exists and has no
                // error yet, so an earlier, more specific message is kept.
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        /// <summary>
        /// Creates a FunctionCallStatement to handle a workspace 'call' or $use$.
        /// </summary>
        /// <param name="wExpr">The expression for the workspace being used to execute the call.</param>
        /// <param name="f">The function being called.</param>
        /// <param name="m">Indicates calling mode for the function.</param>
        /// <param name="enclosed">Indicates whether the args of the function call are bounded in parentheses or brackets.</param>
        private FunctionCallStatement(TokenQueue scan,
            Parser parent, ParameterExpression wExpr, Function f, FnCallMode m, bool enclosed=false)
            : base(scan, parent, ReturnType.Null)
        {
            // Assign the function name token and the last argument token.

            ParseFirstToken();
            // FirstToken is captured before argument parsing advances LastToken, giving the start
            // of the range used in run errors.
            FuncToken = FirstToken;
            Name = f.Name;

            // Functions that are also registered globally are marked as primitives for the UI
            // class.
            if (Parser.HasGlobalFunction(Name))
                Class = UiClass.Primitive;

            // Set up inherited attributes from the function definition.
            // But wait for compilation to be finished in case the f has not yet finished parsing

            if (m == FnCallMode.Use)
            {
                // Use mode reads compiled state of f, so this blocks until f has finished
                // compiling; the token is the default one, so the wait cannot be cancelled.
                f.WaitForCompiler(default(CancellationToken));

                UseStatement useStatement = null;
                Parser p = parent;
                // Walks up from the immediate parent, which itself counts, to the nearest
                // enclosing UseStatement.
                do
                {
                    useStatement = p as UseStatement;
                    p = p.Parent;
                } while (useStatement == null && p != null);

                if (useStatement == null)
                {
                    // A use outside any UseStatement is a compile error; the constructor stops
                    // here without building an expression.
                    Error = ParserMessages.CompileError;
                    return;
                }

                Function function = null;
                // The second walk starts above the UseStatement and stops at the nearest enclosing
                // Function, into which the local functions of f are merged.
                p = useStatement.Parent;
                do
                {
                    function = p as Function;
                    p = p.Parent;
                } while (function == null && p != null);

                if (function != null)
                    function.MergeLocalFunctions(f);
                else
                {
                    Error = ParserMessages.CompileError;
                    return;
                }
            }

            // The call's value type comes from the function definition and also selects the CLR
            // return type below.
            RunType = f.OutType;
            localWorkspace = wExpr;

            Expression funcExp = null;            

            // A virtual function is looked up by hash in the workspace's VirtualFunctions table
            // each time the call runs, so its block-output and repeat-counting behaviour is
            // unknown here and both flags are set to true.
            if (f.IsVirtual)
            {
                funcExp = Expression.Call(
                    Expression.Property(wExpr, "VirtualFunctions"),
                    VTable.m_Get_int,
                    Expression.Constant(f.Hash));

                CanOutputBlock = true;
                RepCounting = true;
            }
            else
            {
                // Non-virtual calls embed the Function object as a constant, so the same
                // definition runs every time and its own flags are copied.
                funcExp = Expression.Constant(f, typeof(Function));
                CanOutputBlock = f.CanOutputBlock;
                RepCounting = f.RepCounting;
            }

            // Map arguments to the function definition.

            var isRST = false;
            // inxOpt counts arguments consumed from the input, inxReq counts optionals filled from
            // defaults, and kArgs caps the inputs consumed by a non-enclosed call. Example: with
            // kArgs of 1 and parameters (required a, optional b), a is parsed and inxOpt becomes
            // 1, so b takes its default, leaving kRequiredArgs 1 and inxReq 1.
            int inxReq = 0, inxOpt = 0, kArgs = f.ArgDefCount;

            // If the function call is in an enclosed statement,
            // we can take as many arguments as we can get, not just the number of required parameters.

            if (enclosed)
                kArgs = f.ArgMaxCount;

            // Each fixed parameter appends exactly one subexpression and the rest parameter zero
            // or more, because code generation indexes subexprList by parameter position.
            for (int k = 0; k < f.Args.Count; k++)
            {
                var varDef = f.Args[k];
                LogoExpression ae;

                // Required or Optional Parameter (during normal execution)

                if (varDef.Class == ArgumentType.Required ||
                   (varDef.Class == ArgumentType.Optional &&
                    ((enclosed && mainInputScan.Count > 0) || (!enclosed && inxOpt < kArgs))))
                {
                    // Input is exhausted while fewer than kArgs arguments have been consumed, so
                    // the caller gave too few arguments.
                    if (inxOpt < kArgs && mainInputScan.Count == 0)
                    {
                        Error = FunctionMessages.ArgExpected;
                        return;
                    }

                    // Parses one argument from the remaining tokens; a null result means the
                    // parser gave up and falls through to the ParserStopped message below.
                    ae = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");
                    if (ae != null)
                    {
                        // Evaluate the next argument. If parser encounters error in parsing, return.

                        LastToken = ae.LastToken;
                        // LastToken advances with each argument so error ranges and End cover the
                        // whole call.
                        subexprList.Add(ae);

                        inxOpt++; kRequiredArgs++;

                        if (!ae.IsCorrect)
                        {
                            IsCorrect = false;
                            return;
                        }

                        // An argument of type Null or Newline yields no value; the error is placed
                        // on the argument expression itself, prefixed with the parameter name.
                        if (ae.RunType == ReturnType.Null || ae.RunType == ReturnType.Newline)
                        {
                            ae.Error = varDef.Name + ": ";
                            if (ae.RunType == ReturnType.Newline)
                                ae.Error += ParserMessages.UnexpectedEnd;

                            else if (ae.RunType == ReturnType.Null)
                                ae.Error += ParserMessages.ExpectedValue;

                            IsCorrect = false;
                            return;
                        }
                        // The call counts repetitions if any of its arguments does.
                        RepCounting |= ae.RepCounting;
                        continue;
                    }

                    // An error in parsing

                    Error = varDef.Name + ": " + ParserMessages.ParserStopped;
                    return;
                }

                // Scan and optional argument that has not been specified.

                if (varDef.Class == ArgumentType.Optional &&
                    ((!enclosed && inxOpt >= kArgs) ||
                     (enclosed && mainInputScan.Count == 0)))
                {
                    // Taking a default sets BreakStackIdx for this statement; ConvertToMemberCall
                    // clears it again.
                    BreakStackIdx = true;

                    // The default is parsed from a token queue supplied by the parameter
                    // definition, not from the call's input, so it consumes none of the caller's
                    // tokens.
                    var expr = ParseArgExpression(varDef.DefExprScan(), this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");
                    if (expr != null)
                    {
                        // Disable ui for default value
                        expr.DisableUiFormatting();

                        subexprList.Add(expr);
                        // Only inxReq grows here and inxOpt is untouched, so in a non-enclosed
                        // call every later optional also falls back to its default.
                        inxReq++;
                        if (!expr.IsCorrect)
                        {
                            IsCorrect = false;
                            return;
                        }
                        if (expr.RunType == ReturnType.Null || expr.RunType == ReturnType.Newline)
                        {
                            // Errors in a default expression carry ArgOptionalError after the
                            // parameter name, separating them from errors in supplied arguments.
                            expr.Error = varDef.Name + ": " + FunctionMessages.ArgOptionalError + " ";
                            if (expr.RunType == ReturnType.Newline)
                                expr.Error += ParserMessages.UnexpectedEnd;

                            else if (expr.RunType == ReturnType.Null)
                                expr.Error += ParserMessages.ExpectedValue;

                            IsCorrect = false;
                            return;
                        }
                        RepCounting |= expr.RepCounting;
                        continue;
                    }

                    // An error in parsing

                    Error = varDef.Name + ": " + ParserMessages.ParserStopped;
                    return;
                }

                // Collect Rest of the arguments

                if (varDef.Class == ArgumentType.Rest)
                {
                    // isRST records that a rest parameter exists even when no values are
                    // collected, so an empty list is still stored for it.
                    isRST = true;
                    // Enclosed calls gather every remaining argument; non-enclosed calls gather
                    // only until kArgs inputs have been consumed in total.
                    while ((enclosed && mainInputScan.Count > 0) || (!enclosed && inxOpt < kArgs))
                    {
                        // The same shortfall check as for fixed parameters, applied before each
                        // rest value.
                        if (inxOpt < kArgs && mainInputScan.Count == 0)
                        {
                            Error = FunctionMessages.ArgExpected;
                            return;
                        }

                        ae = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");
                        if (ae != null)
                        {
                            LastToken = ae.LastToken;
                            subexprList.Add(ae);

                            // Rest values add to inxOpt, so they share the kArgs budget with the
                            // fixed arguments.
                            inxOpt++; kRestArgs++;
                            if (!ae.IsCorrect)
                            {
                                IsCorrect = false;
                                return;
                            }

                            if (ae.RunType == ReturnType.Null || ae.RunType == ReturnType.Newline)
                            {
                                ae.Error = varDef.Name + ": ";
                                if (ae.RunType == ReturnType.Newline)
                                    ae.Error += ParserMessages.UnexpectedEnd;

                                else if (ae.RunType == ReturnType.Null)
                                    ae.Error += ParserMessages.ExpectedValue;

                                IsCorrect = false;
                                return;
                            }
                            RepCounting |= ae.RepCounting;
                            continue;
                        }

                        // An error in parsing

                        Error = varDef.Name + ": " + ParserMessages.ParserStopped;
                        return;
                    }

                    // no arguments specified. Do nothing.

                    continue;
                }

                // No input for an optional: Abort.

                Error = ParserMessages.ParserStopped;
                // Reached only by a parameter class other than required, optional or rest, since
                // the two optional conditions above are exact complements.
                return;
            }

            // The following block resolves the return type of the function.
            Type rt;
            // Maps the Logo return type to a CLR type; a missing key throws, which GetCall turns
            // into null. A null entry is allowed and means the output is not read back as a typed
            // value.
            if (!LogoExpression.typeDictionary.TryGetValue(RunType, out rt))
                throw new NotImplementedException("Return type not implemented in fn call.");

            // With code creation off, only the output read or an empty expression is produced;
            // arguments are not evaluated and the function is not run.
            if (CreateCode)
            {
                // Tag for function stack checkpoint

                var tag = Expression.Parameter(typeof(int), "tag");

                // Main code to check for break if enabled.
                var seqList = new List<Expression>();

                if (Configuration.DetectExprBreak)
                {
                    // With break detection on, a cancelled workspace gets the cancelled error and
                    // the call throws before any argument is evaluated.
                    seqList.Add(Expression.IfThen(Expression.Call(wExpr, Workspace.m_Cancelled),
                        Expression.Block(
                        Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(TurtleCtrlNames.TurtleCancelled)
                        ),
                        Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(FirstToken, typeof(Token)), Expression.Constant(LastToken, typeof(Token)),
                        Expression.Call(wExpr, Workspace.m_getError))))));
                }

                // The workspace stack depth at entry is stored in tag and later handed to
                // EnterLocalFrame or TagLocalFrame.
                seqList.Add(Expression.Assign(tag, Expression.Call(wExpr, Workspace.m_StackTotalDepth)));

                if (kRequiredArgs > 0)
                {
                    var reqArgsExpr = new ParameterExpression[kRequiredArgs];

                    // The first half holds the evaluations into temporaries and the second half
                    // the stores into locals, so every supplied argument is evaluated before any
                    // parameter is stored. Example: with two arguments the block runs eval0,
                    // eval1, put0, put1.
                    var reqInputList = new Expression[kRequiredArgs * 2];

                    for (int k = 0; k < kRequiredArgs; k++)
                    {
                        var ae = subexprList[k];
                        reqArgsExpr[k] = Expression.Variable(typeof(object));

                        // Var results can be null at run time and are checked; statically typed
                        // results are boxed to object. Arguments that can output a block also get
                        // ThrowIfOutputReq after evaluation.
                        if (!ae.CanOutputBlock)
                        {
                            if (ae.RunType == ReturnType.Var)
                                reqInputList[k] = Expression.Block(
                                   Expression.Assign(reqArgsExpr[k], ae.Expr),
                                   ThrowIfNull(reqArgsExpr[k], wExpr, ae)
                                   );
                            else
                            reqInputList[k] = Expression.Assign(reqArgsExpr[k],
                                            Expression.Convert(ae.Expr, typeof(object)));
                        }
                        else
                        {
                            if (ae.RunType == ReturnType.Var)
                                reqInputList[k] = Expression.Block(
                                   Expression.Assign(reqArgsExpr[k], ae.Expr),
                                   LogoExpression.ThrowIfOutputReq(wExpr, ae),
                                   ThrowIfNull(reqArgsExpr[k], wExpr, ae)
                                   );
                            else
                            reqInputList[k] = Expression.Block(
                                             Expression.Assign(reqArgsExpr[k],
                                             Expression.Convert(ae.Expr, typeof(object))),
                                             LogoExpression.ThrowIfOutputReq(wExpr, ae));
                        }
                    }

                    // Create local variables for all required parameters.

                    for (int k = 0; k < kRequiredArgs; k++)
                    {
                        // f.Args[k] pairs with subexprList[k] because supplied arguments were
                        // parsed in declaration order.
                        var varDef = f.Args[k];
                        reqInputList[kRequiredArgs + k] =
                            Expression.Call(wExpr, Workspace.m_PutLocalVariable_str_int_o,
                                Expression.Constant(varDef.Name),
                                Expression.Constant(varDef.Hash),
                                reqArgsExpr[k]);
                    }

                    // The temporaries are scoped to this block, so they exist only while the
                    // arguments are being stored.
                    seqList.Add(Expression.Block(reqArgsExpr, reqInputList));
                }

                // Create local variables for all optional parameters.

                for (int k = kRequiredArgs; k < kRequiredArgs + inxReq; k++)
                {
                    // Each default is evaluated and stored on its own, one after another, so
                    // defaults run after all supplied parameters have been stored.
                    var defVar = f.Args[k];
                    var ae = subexprList[k];
                    var e = Expression.Variable(typeof(object), "value");
                    if (!ae.CanOutputBlock)
                    {
                        if (ae.RunType == ReturnType.Var)
                            seqList.Add(Expression.Block(new[] { e },
                                Expression.Assign(e, ae.Expr),
                                ThrowIfNull(e, wExpr, ae),
                                Expression.Call(wExpr, Workspace.m_PutLocalVariable_str_int_o,
                                   Expression.Constant(defVar.Name),
                                   Expression.Constant(defVar.Hash), e)));
                        else
                        seqList.Add(Expression.Call(wExpr, Workspace.m_PutLocalVariable_str_int_o,
                            Expression.Constant(defVar.Name),
                            Expression.Constant(defVar.Hash), Expression.Convert(ae.Expr, typeof(object))));
                    }
                    else
                    {
                        if (ae.RunType == ReturnType.Var)
                            seqList.Add(Expression.Block(new[] { e },
                                Expression.Assign(e, ae.Expr),
                                 LogoExpression.ThrowIfOutputReq(wExpr, ae),
                                 ThrowIfNull(e, wExpr, ae),
                                Expression.Call(wExpr, Workspace.m_PutLocalVariable_str_int_o,
                                   Expression.Constant(defVar.Name),
                                   Expression.Constant(defVar.Hash), e)));
                        else
                        seqList.Add(Expression.Block(new[] { e },
                             Expression.Assign(e, Expression.Convert(ae.Expr, typeof(object))),
                             LogoExpression.ThrowIfOutputReq(wExpr, ae),
                            Expression.Call(wExpr, Workspace.m_PutLocalVariable_str_int_o,
                                Expression.Constant(defVar.Name),
                                Expression.Constant(defVar.Hash), e)));
                    }
                }

                // Create local rest parameters

                if (kRestArgs > 0)
                {
                    // Rest values are appended in call order to a new LogoList that is stored as a
                    // single local.
                    var e = Expression.Variable(typeof(LogoList), "list");
                    var callist = new List<Expression>();
                    callist.Add(Expression.Assign(e,
                        Expression.New(typeof(LogoList))));

                    // Rest values follow the supplied and defaulted entries in subexprList.
                    // Example: 1 supplied, 1 default and 3 rest values give indices 2 through 4.
                    for (int k = kRequiredArgs + inxReq; k < kRequiredArgs + inxReq + kRestArgs; k++)
                    {
                        var ae = subexprList[k];
                        var e2 = Expression.Variable(typeof(object), "value");
                        if (!ae.CanOutputBlock)
                        {
                            if (ae.RunType == ReturnType.Var)
                                callist.Add(Expression.Block(new[] { e2 },
                                    Expression.Assign(e2, ae.Expr),
                                    ThrowIfNull(e2, wExpr, ae),
                                    Expression.Call(e, LogoList.m_AddLast, e2)));
                            else
                            callist.Add(Expression.Call(e, LogoList.m_AddLast, Expression.Convert(ae.Expr, typeof(object))));
                        }
                        else
                        {
                            if (ae.RunType == ReturnType.Var)
                                callist.Add(Expression.Block(new[] { e2 },
                                    Expression.Assign(e2, ae.Expr),
                                    LogoExpression.ThrowIfOutputReq(wExpr, ae),
                                    ThrowIfNull(e2, wExpr, ae),
                                    Expression.Call(e, LogoList.m_AddLast, e2)));
                            else
                                callist.Add(Expression.Block(new[] { e2 },
                                Expression.Assign(e2, Expression.Convert(ae.Expr, typeof(object))),
                                LogoExpression.ThrowIfOutputReq(wExpr, ae), // Check that function call has not produced a result
                                Expression.Call(e, LogoList.m_AddLast, e2)));
                        }
                    }

                    // The last declared local variable contains the rest parameters.

                    var defVar = f.Args[f.Args.Count - 1];
                    // The rest list is stored under the last declared parameter's name and hash.
                    callist.Add(
                       Expression.Call(wExpr, Workspace.m_PutLocalVariable_str_int_o,
                                  Expression.Constant(defVar.Name),
                                  Expression.Constant(defVar.Hash), e));

                    seqList.Add(Expression.Block(new[] { e }, callist));
                }

                // If a local variable to catch the rest parameters, if any were declared but are unspecified.

                else if (isRST)
                {
                    // A declared rest parameter with no values still receives an empty LogoList.
                    var defVar = f.Args[f.Args.Count - 1];
                    seqList.Add(
                      Expression.Call(wExpr, Workspace.m_PutLocalVariable_str_int_o,
                                 Expression.Constant(defVar.Name),
                                 Expression.Constant(defVar.Hash),
                                 Expression.New(typeof(LogoList))));
                }

                // Calling or using a function is similar.
                switch (m)
                {
                    // Local frame is only entered on a function call; not while using a workspace/context.
                    case FnCallMode.Call:
                        // Call opens a fresh local frame; Use only tags the current one with the
                        // entry depth. The matching leave or merge follows execution.
                        seqList.Add(Expression.Call(wExpr, Workspace.m_EnterLocalFrame_int, tag));
                        break;
                    case FnCallMode.Use:
                        seqList.Add(Expression.Call(wExpr, Workspace.m_TagLocalFrame_int, tag));
                        break;
                }

                // When Execute returns false, the workspace error becomes FuncExecutionFailed, or
                // that message is put on its own line before an existing error, and a
                // LogoRunException spanning the call's tokens is thrown, so the frame steps below
                // run only on success.
                seqList.Add(Expression.IfThen(Expression.IsFalse(Expression.Call(funcExp, Function.m_Execute, wExpr)),
                    Expression.Block(
                    Expression.IfThenElse(
                                Expression.Equal(Expression.Property(wExpr, "Error"),
                                Expression.Constant(string.Empty)),
                                Expression.Assign(Expression.Property(wExpr, "Error"),
                                Expression.Constant(FunctionMessages.FuncExecutionFailed)),
                                Expression.Assign(Expression.Property(wExpr, "Error"),
                                Expression.Call(typeof(string).GetMethod("Concat", new[] { typeof(string), typeof(string) }),
                                Expression.Constant(FunctionMessages.FuncExecutionFailed + Environment.NewLine),
                                Expression.Property(wExpr, "Error")))),
                    Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str,
                    Expression.Constant(FirstToken, typeof(Token)), Expression.Constant(LastToken, typeof(Token)),
                    Expression.Property(wExpr, "Error"))))));

                // tag is the only variable of the outer block; the argument temporaries live in
                // their own inner blocks.
                var localExp = new[] { tag };
                switch (m)
                {
                    case FnCallMode.Call:
                        // Call discards its frame afterwards; Use merges the frame's locals back
                        // into the enclosing one.
                        seqList.Add(Expression.Call(wExpr, Workspace.m_LeaveLocalFrame));
                        break;
                    case FnCallMode.Use:
                        seqList.Add(Expression.Call(wExpr, Workspace.m_MergeLocalFrame));
                        break;
                }

                // Push return value only if it has a known type.
                // For functions with unknown or no output, the output is not typecast
                // and the expression is evaluated for the statement value directly.

                if (rt != null)
                {
                    // The output is read after the frame is left or merged and converted to rt, so
                    // the block's value is the call's typed result.
                    seqList.Add(Expression.Convert(
                        Expression.Call(wExpr, Workspace.m_GetOutput), rt));
                    expression = Expression.Block(rt, localExp, seqList);
                }
                else
                {
                    // Without a return type the block is untyped and its value is that of its last
                    // expression, the frame call.
                    expression = Expression.Block(localExp, seqList);
                }
            }
            else
            {
                if (rt != null)
                {
                    // Without code creation the expression only reads the workspace output
                    // converted to rt.
                    expression = Expression.Convert(
                        Expression.Call(wExpr, Workspace.m_GetOutput), rt);
                }
                else
                {
                    expression = Expression.Empty();
                }
            }

            // Finalize parsing using the last token
            End = LastToken;
        }

        public FunctionTask ConvertToMemberCall()
        {
            // As a member call, BreakStackIdx is cleared, the result type becomes Var and the call
            // may be promised; the delegate f runs the function and the rewritten expression only
            // supplies its arguments.
            BreakStackIdx = false;
            RunType = ReturnType.Var;
            CanPromise = true;

            Func<Workspace, object[], object> f = (Workspace w, object[] args)
                =>
            {
                // NB: Function arguments are not automatically localized. Use 'exec_env' instead.
                var func = w.VirtualFunctions.Get(FuncToken.Hash);
                if (func != null)
                {
                    // Arguments go to Execute as an array and are not stored as locals here.
                    w.EnterLocalFrame();
                    if (!w.Parent.Execute(func, args))
                    {

                        // IsNullOrWhiteSpace decides whether the failure message replaces the
                        // workspace error or is put on its own line before it.
                        var message = FunctionMessages.FuncExecutionFailed;
                        if (string.IsNullOrWhiteSpace(w.Error))
                            w.Error = message;
                        else message = message + Environment.NewLine + w.Error;
                        throw new LogoRunException(FuncToken, FuncToken, message);
                    }
                    // The frame is left only on success; the output is then read from the
                    // workspace.
                    w.LeaveLocalFrame();
                    return w.GetOutput();
                }

                else throw new LogoRunException(FuncToken, FuncToken,
                    String.Format(FunctionMessages.Undefined1, FuncToken.CodeLower));
            };

            var seqlist = new List<Expression>();

            // Create argument array

            var argExp = Expression.Variable(typeof(object[]), "args");

            // Array length covers supplied and rest arguments. Example: 2 supplied and 3 rest
            // values give a five-element array filled at indices 0 through 4 from the first five
            // subexpressions.
            var numArgs = kRequiredArgs + kRestArgs;


            // The array is created at run time with the constructor taking an int length.
            seqlist.Add(Expression.Assign(argExp,
               Expression.New(c_ObjectArray_int, Expression.Constant(numArgs))));

            for (var k = 0; k < numArgs; k++)
            {
                var ae = subexprList[k];
                var c = Expression.Constant(k);
                var e = Expression.Variable(typeof(object), "value");
                // Same null and block-output checks as in the constructor, built against the
                // stored workspace parameter.
                if (!ae.CanOutputBlock)
                {
                    if (ae.RunType == ReturnType.Var)
                        seqlist.Add(Expression.Block(new[] { e },
                            Expression.Assign(e, ae.Expr),
                            ThrowIfNull(e, localWorkspace, ae),
                            Expression.Call(argExp, m_Array_SetValue_o_int, e, c)));
                    else
                    seqlist.Add(Expression.Call(argExp, m_Array_SetValue_o_int, Expression.Convert(ae.Expr, typeof(object)), c));
                }
                else
                {
                    if (ae.RunType == ReturnType.Var)
                        seqlist.Add(Expression.Block(new[] { e },
                            Expression.Assign(e, ae.Expr),
                             LogoExpression.ThrowIfOutputReq(localWorkspace, ae),
                             ThrowIfNull(e, localWorkspace, ae),
                            Expression.Call(argExp, m_Array_SetValue_o_int, e, c)));
                    else
                    seqlist.Add(Expression.Block(new[] { e },
                        Expression.Assign(e, Expression.Convert(ae.Expr, typeof(object))),
                        LogoExpression.ThrowIfOutputReq(localWorkspace, ae),
                        Expression.Call(argExp, m_Array_SetValue_o_int, e, c)));
                }
            }

            // The array variable is the last expression, so it becomes the block's value.
            seqlist.Add(argExp);

            // Build the expression

            expression = Expression.Block(typeof(object[]), new[] { argExp }, seqlist);

            // The task pairs the delegate with a mode preferring a remote call; the expression
            // built above supplies its argument array.
            return new FunctionTask(f, MemberCallMode.PreferRemoteCall);
        }

        /// <summary>
        /// Public entry point for building a call; it points at the catching factory, so a failed
        /// parse yields null rather than an exception.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, Function, FnCallMode, bool, LogoExpression> GetCall =
            GetCallImplementation;

    }
}
