/*
 * Builds an expression tree that calls a function value at run time, in three modes. Call and Use
 * parse the call keyword and then an expression that must evaluate to a function. Dot has no
 * keyword: it takes the next buffered token as a function name and looks it up by hash in the
 * workspace's VirtualFunctions table when the code runs. The emitted block evaluates the function,
 * records the stack depth, fills an object[] of arguments, enters or tags a local frame and
 * executes through the workspace parent. It then leaves the frame and yields the output (Call,
 * Dot) or merges the frame (Use). ConvertToMemberCall later turns a Dot instance into a delegate
 * plus an argument-array expression.
 */
using Logos.Functions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

namespace Logos
{
    // Intended for call keyword - handles parsing and implementing
    public sealed class FnDynamicCallStatement : LogoExpression, IMemberFunctionCall, IMemberCall
    {
        /// <summary>
        /// Kept so that ConvertToMemberCall, which runs after construction, builds its null and
        /// output checks against the same workspace parameter.
        /// </summary>
        ParameterExpression localWorkspace;
        /*
            c := StackTotalDepth()
            // Is call keyword or enclosed?
                //If enclosed form...
                args := new object[<subexprList.Count>]
                // Loop over each of the subexpressions.
                value := *subexprs[k]
                args[k] := value
            // else is call keyword...
                args := new object[0]

            // If call mode...
            w.EnterLocalFrame((int)c)
            // else is use mode...
            w.TagLocalFrame((int)c)

            func := *arg0
            if func==nil then
                error
            elseif func.OutType != Variant.Null then // checks if a Use expr
                    error
            if not *w.Parent.Execute(func, args) // evaluates with Execute or ExecuteFn
                error

            // If call mode...
            w.LeaveLocalFrame()
            resultVal := *w.GetOutput()
            yield resultVal
            // else if use mode...
            w.MergeLocalFrame()
            yield Variant.Null
        */
        FnCallMode mode;
        FnDynamicCallStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, FnCallMode m, bool enclosed)
            : base(scan, parent, ReturnType.Null)
        {
            mode = m;
            Name = Keywords.CALL;
            Expression funcInfo=null;
            // Use and Call both begin with the call keyword; every other mode is handled as the
            // keyword-less Dot form below.
            if (mode == FnCallMode.Use || mode == FnCallMode.Call)
            {
                Class = UiClass.Keyword;
                ParseFirstToken();

                if (FirstToken != null)
                {
                    if (FirstToken.Hash == hashCall)
                    {
                        // In the keyword modes the first parsed expression is the function itself,
                        // so it becomes subexprList[0], ahead of any later arguments.
                        var arg = ParseArgExpression(mainInputScan, this, wExpr,false, default(System.Threading.CancellationToken), FnCallMode.Call, "arg");
                        // Detect parser error
                        if (arg == null) { this.Error = ParserMessages.ExprFormat; return; }
                        subexprList.Add(arg);
                        LastToken = arg.LastToken;

                        // When the expression is not a function value, the statement is flagged
                        // incorrect and no expression tree is built.
                        if (!arg.IsCorrect || !IsFuncValue(arg)) { IsCorrect = false; return; }
                        CanOutputBlock |= arg.CanOutputBlock;
                        RepCounting |= arg.RepCounting;

                        FnErrTagStart = arg.FirstToken;
                        FnErrTagStop = arg.LastToken;
                        // An empty name, a zero hash and a false NoKeyword mark a function that
                        // has no known name; ConvertToMemberCall refuses such an instance.
                        FuncName = string.Empty;
                        FuncHash = 0;
                        NoKeyword = false;

                        // The resulting expression is evaluated into fn at run time.
                        funcInfo = ParseFuncValue(arg, wExpr);
                    }
                    else
                    {
                        FirstToken.Error = ParserMessages.UnexpectedToken;
                        IsCorrect = false;
                        return;
                    }
                }
                else
                {
                    // The throw is caught by the Get wrappers, which mark the buffered token and
                    // return null.
                    throw new LogoCompilerException(ParserMessages.UnexpectedEnd, string.Empty);
                }
            }
            else
            {
                // Dot mode reads the name from the buffered front token, buffering it first if
                // needed.
                if (mainInputScan.Buffer == null)
                {
                    mainInputScan.BufferFront();
                }
                if (mainInputScan.Buffer != null)
                {
                    FirstToken = mainInputScan.Buffer;
                    LastToken = FirstToken;
                    Begin = FirstToken;

                    CanOutputBlock = false;
                    RepCounting = false;

                    FnErrTagStart = FirstToken;
                    FnErrTagStop = FirstToken;
                    FuncName = FirstToken.CodeLower;
                    FuncHash = FirstToken.Hash;
                    NoKeyword = true;

                    // Only the hash is fixed at parse time; the function table is consulted each
                    // time the block runs.
                    funcInfo = Expression.Call(Expression.Property(wExpr, "VirtualFunctions"), VTable.m_Get_int, Expression.Constant(FuncHash, typeof(int)));
                }
                else
                {
                    throw new LogoCompilerException(ParserMessages.UnexpectedEnd, string.Empty);
                }
            }
            localWorkspace = wExpr;
            // Named tag, this holds the stack depth that the local frame is later entered or
            // tagged with.
            var c = Expression.Parameter(typeof(int), "tag");
            var fn = Expression.Variable(typeof(Function), "fn"); // holds the evaluated function value
            var args = Expression.Variable(typeof(object[]), "args");

            var block = new List<Expression>();
            // When enabled, cancellation is checked first, before the function expression or any
            // argument is evaluated.
            if (Configuration.DetectExprBreak)
            {
                block.Add(Expression.IfThen(
                            Expression.Call(wExpr, Workspace.m_Cancelled),
                            Expression.Block(
                                Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(TurtleCtrlNames.TurtleCancelled, typeof(string))),

                                Expression.Throw(Expression.New(
                                                    LogoRunException.c_Token_Token_str,
                                                    Expression.Constant(FirstToken, typeof(Token)),
                                                    Expression.Constant(LastToken, typeof(Token)),
                                                    Expression.Call(wExpr, Workspace.m_getError)))
                            )
                        ));
            }
            block.Add(
                Expression.Assign(
                    fn,
                    funcInfo));
            // Use mode accepts only a function whose OutType is Null; otherwise it throws with the
            // span of the function expression rather than the whole statement.
            if (mode == FnCallMode.Use)
            {
                block.Add(Expression.IfThen(
                            Expression.NotEqual(Expression.Property(fn, "OutType"), Expression.Constant(ReturnType.Null, typeof(ReturnType))),
                            Expression.Block(
                                Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(FunctionMessages.ConstrReturnsValue, typeof(string))),

                                Expression.Throw(Expression.New(
                                                    LogoRunException.c_Token_Token_str,
                                                    Expression.Constant(FnErrTagStart, typeof(Token)),
                                                    Expression.Constant(FnErrTagStop, typeof(Token)),
                                                    Expression.Call(wExpr, Workspace.m_getError)))
                            )
                        ));
            }

            // The depth is read after fn is evaluated but before the arguments run, and the frame
            // is entered only after the arguments are filled, using this earlier depth.
            block.Add(Expression.Assign(
                        c,
                        Expression.Call(
                            wExpr,
                            Workspace.m_StackTotalDepth)
                        ));

            // The enclosed form consumes every remaining token in the queue as further arguments.
            if (enclosed)
            {
                var list = new List<LogoExpression>();
                while (mainInputScan.Count > 0)
                {
                    // Parse each argument
                    var arg = ParseArgExpression(mainInputScan, this, wExpr,false, default(System.Threading.CancellationToken), FnCallMode.Call, "arg");
                    if (arg == null) { this.Error = ParserMessages.ExprFormat; return; }
                    // Arguments that produce no value or that stop at a newline get an error on
                    // the argument itself.
                    if (arg.RunType == ReturnType.Null) { arg.Error = ParserMessages.ExpectedValue; }
                    if (arg.RunType == ReturnType.Newline) { arg.Error = ParserMessages.UnexpectedEnd; }
                    if (!arg.IsCorrect) { IsCorrect = false; return; }

                    LastToken = arg.LastToken;
                    subexprList.Add(arg);
                    RepCounting |= arg.RepCounting;
                    list.Add(arg); // Expression to be run as all arguments are parsed.
                }

                // The array is sized to the argument count, so three arguments give new object[3],
                // filled by index k.
                block.Add(Expression.Assign(
                    args,
                    Expression.New(c_ObjectArray_int, Expression.Constant(list.Count, typeof(int)))));
                // Loop over each of the subexpressions, starting at 0.
                for (int k = 0; k < list.Count; k++)
                {
                    var se = list[k];
                    // Constant value of loop counter
                    var i = Expression.Constant(k, typeof(int));
                    // Generic local variable for all subexpression values
                    var value = Expression.Variable(typeof(object), "value");

                    // Branch choice: a non-block Var value is null-checked; any other non-block
                    // value is boxed directly; a block-capable Var gets an output check and then a
                    // null check; any other block-capable value gets only the output check.
                    if (!se.CanOutputBlock)
                    {
                        if (se.RunType == ReturnType.Var) // Catches Var <bool>
                        {
                            block.Add(Expression.Block(
                                new ParameterExpression[] { value },
                                Expression.Assign(
                                    value,
                                    se.Expr), // value = se.Expr
                                ThrowIfNull(value, wExpr, se), // value == null -> error
                                Expression.Call(
                                    args, // args
                                    m_Array_SetValue_o_int, // .SetValue
                                    value, // value
                                    i) // [k]
                                ));
                        }
                        else
                        {
                            block.Add(
                                Expression.Call(
                                    args, // args
                                    m_Array_SetValue_o_int, // .SetValue
                                    Expression.Convert(se.Expr, typeof(object)), // se.Expr
                                    i) // [k]
                                );
                        }
                    }
                    else if (se.RunType == ReturnType.Var)
                    {
                        block.Add(Expression.Block(
                            new ParameterExpression[] { value },
                            Expression.Assign(
                                value,
                                se.Expr), // value = se.Expr
                            ThrowIfOutputReq(wExpr, se), // output=true -> error
                            ThrowIfNull(value, wExpr, se), // value == null -> error
                            Expression.Call(
                                args, // args
                                m_Array_SetValue_o_int, // .SetValue
                                value, // value
                                i) // [k]
                            ));
                    }
                    else
                    {
                        block.Add(Expression.Block(
                            new ParameterExpression[] { value },
                            Expression.Assign(
                                value,
                                Expression.Convert(se.Expr, typeof(object))), // Convert to base type
                            ThrowIfOutputReq(wExpr, se), // output=true -> error
                            Expression.Call(
                                args, // args
                                m_Array_SetValue_o_int, // .SetValue
                                value, // value
                                i) // [k]
                            ));
                    }
                }
            }
            else
            {
                // Without the enclosed form the function receives an empty array.
                block.Add(Expression.Assign(
                            args,
                            Expression.New(c_ObjectArray_int, Expression.Constant(0, typeof(int)))));
            }

            ParameterExpression[] vars;
            // This is only built here; it is added to the block after the frame call below, so
            // Execute runs inside the new or tagged frame.
            var run = Expression.IsFalse(
                        Expression.Call(
                            Expression.Property(wExpr, "Parent"),
                            LogoObject.m_Execute_Fn_obj,
                            fn,
                            args));
            // Call and Dot enter a new frame at the recorded depth, while Use only tags it so that
            // the variables the function sets can be merged afterwards.
            switch (mode)
            {
                case FnCallMode.Dot:
                case FnCallMode.Call:
                    block.Add(Expression.Call(
                                    wExpr,
                                    Workspace.m_EnterLocalFrame_int,
                                    c)); // Add stack guard
                    break;
                case FnCallMode.Use:
                    block.Add(Expression.Call(
                                    wExpr,
                                    Workspace.m_TagLocalFrame_int,
                                    c)); // Tag stack guard to save variables
                    break;
            }

            // On failure an empty workspace error becomes the generic failure message; a non-empty
            // one is prefixed with that message and a newline. The throw then reports the span
            // from FirstToken to LastToken.
            block.Add(
                Expression.IfThen(run,
                    Expression.Block(
                        Expression.IfThenElse(
                        Expression.Equal(
                            Expression.Call(
                                wExpr,
                                Workspace.m_getError
                                ),
                            Expression.Constant(string.Empty, typeof(string))
                            ),
                        Expression.Call(
                            wExpr,
                            Workspace.m_setError,
                            Expression.Constant(FunctionMessages.FuncExecutionFailed, typeof(string))
                            ),
                        Expression.Call(
                            wExpr,
                            Workspace.m_setError,
                            Expression.Call(
                                m_String_Concat_str_str,
                                Expression.Constant(FunctionMessages.FuncExecutionFailed + Environment.NewLine, typeof(string)), // fn exec failed
                                Expression.Call(
                                wExpr,
                                Workspace.m_getError
                                )
                                )
                            )
                        ),
                        Expression.Throw(Expression.New(
                                                LogoRunException.c_Token_Token_str,
                                                Expression.Constant(FirstToken, typeof(Token)),
                                                Expression.Constant(LastToken, typeof(Token)),
                                                Expression.Call(wExpr, Workspace.m_getError)))
            )
                )
                );
            // c, fn and args are scoped to the block, so every run of the statement gets its own
            // copies.
            vars = new ParameterExpression[] { c, fn, args };

            switch (mode)
            {
                case FnCallMode.Dot:
                case FnCallMode.Call:
                    block.Add(Expression.Call(
                                    wExpr,
                                    Workspace.m_LeaveLocalFrame)); // Remove stack guard
                    // The output is boxed to object so that the block's declared type matches.
                    block.Add(
                        Expression.Convert(
                            Expression.Call(
                                wExpr,
                                Workspace.m_GetOutput),
                            typeof(object)
                            )
                        );
                    expression = Expression.Block(typeof(object),
                                    vars,
                                    block);
                    // Call yields a value of type Var.
                    RunType = mode == FnCallMode.Dot ? ReturnType.Null : ReturnType.Var; // a Dot call only becomes a value through '@' (ConvertToMemberCall)
                    break;
                case FnCallMode.Use:
                    block.Add(Expression.Call(
                                    wExpr,
                                    Workspace.m_MergeLocalFrame)); // Merge stack guard
                    // A Use statement produces no usable value, so RunType is Null.
                    expression = Expression.Block(
                                    vars,
                                    block);
                    RunType = ReturnType.Null;
                    break;
            }
            // End is set to the last token consumed, which is the final argument in the enclosed
            // form.
            End = LastToken;
        }

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetCall = GetCallImplementation;
        /// <summary>
        /// Any exception thrown during construction is absorbed here; the buffered token is marked
        /// stopped if it was still correct, and null is returned.
        /// </summary>
        static FnDynamicCallStatement GetCallImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new FnDynamicCallStatement(scan, parent, wExpr, FnCallMode.Call, enclosed);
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

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetUse = GetUseImplementation;
        /// <summary>
        /// Same error handling as GetCallImplementation, but builds Use mode.
        /// </summary>
        static FnDynamicCallStatement GetUseImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new FnDynamicCallStatement(scan, parent, wExpr, FnCallMode.Use, enclosed);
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

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetDot = GetDotImplementation;
        /// <summary>
        /// Same error handling as GetCallImplementation, but builds Dot mode, which reads a
        /// function name instead of the keyword.
        /// </summary>
        static FnDynamicCallStatement GetDotImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new FnDynamicCallStatement(scan, parent, wExpr, FnCallMode.Dot, enclosed);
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

        /// <summary>
        /// Compared with the first token's Hash to recognise the call keyword.
        /// </summary>
        static readonly int hashCall = Keywords.CALL.GetHashCode();


        // ------------------------------------ Member calls -----------------------------------

        public bool NoKeyword { get; private set; }
        /// <summary>
        /// In Dot mode this is the lowercased name token; in the keyword modes it is empty.
        /// </summary>
        public string FuncName { get; private set; }
        public int FuncHash { get; private set; }
        /// <summary>
        /// Error span for run-time failures: the function expression in the keyword modes, the name
        /// token in Dot mode.
        /// </summary>
        Token FnErrTagStart { get; set; }
        Token FnErrTagStop { get; set; }

        /// <summary>
        /// Valid only for the keyword-less Dot form; otherwise it sets ExpectedConstName and throws
        /// ApplicationException. It makes the expression a promisable Var value, moves the call
        /// into a delegate and replaces this instance's expression with one that only builds the
        /// argument array.
        /// </summary>
        public FunctionTask ConvertToMemberCall()
        {
            if (!NoKeyword)
            {
                Error = Logos.Functions.FunctionMessages.ExpectedConstName;
                throw new ApplicationException();
            }

            RunType = ReturnType.Var;
            CanPromise = true;

            string funcName = FuncName;
            int funcId = FuncHash;

            // Name, hash and error tokens are copied into one object so the delegate reads them
            // without going through this expression's properties.
            var tags = new { FnErrTagStart, FnErrTagStop, funcName, funcId};
            // Each invocation looks the function up again by hash. An undefined name throws
            // Undefined1 with the name. A defined one runs inside a fresh local frame, and the
            // delegate returns the workspace output.
            Func<Workspace, object[], object> call = (w, args) =>
            {
                var f = w.VirtualFunctions.Get(tags.funcId);
                if (f != null)
                {
                    w.EnterLocalFrame();
                    if (!w.Parent.Execute(f, args))
                    {
                        var e = Logos.Functions.FunctionMessages.FuncExecutionFailed;
                        // A blank workspace error becomes the generic message. Otherwise the
                        // thrown text is the generic message, a newline and the existing error,
                        // while w.Error itself is left unchanged.
                        if (string.IsNullOrWhiteSpace(w.Error)) { w.Error = e; }
                        else { e = e + Environment.NewLine + w.Error; }
                        throw new LogoRunException(tags.FnErrTagStart, tags.FnErrTagStop, e);
                    }
                    w.LeaveLocalFrame();
                    return w.GetOutput();
                }
                else
                {
                    throw new LogoRunException(tags.FnErrTagStart, tags.FnErrTagStop, string.Format(FunctionMessages.Undefined1, tags.funcName));
                }
            };

            var block = new List<Expression>();
            var args = Expression.Variable(typeof(object[]), "args");

            // All subexprList entries become arguments here, using the same per-argument branch
            // rules as the constructor.
            block.Add(Expression.Assign(
                        args,
                        Expression.New(c_ObjectArray_int, Expression.Constant(subexprList.Count, typeof(int)))));
            for (int k = 0; k < subexprList.Count; k++)
            {
                var se = subexprList[k];
                // Constant value of loop counter
                var i = Expression.Constant(k, typeof(int));
                // Generic local variable for all subexpression values
                var value = Expression.Variable(typeof(object), "value");

                if (!se.CanOutputBlock)
                {
                    if (se.RunType == ReturnType.Var) // Catches Var <bool>
                    {
                        block.Add(Expression.Block(
                            new ParameterExpression[] { value },
                            Expression.Assign(
                                value,
                                se.Expr), // value = se.Expr
                            ThrowIfNull(value, localWorkspace, se), // value == null -> error
                            Expression.Call(
                                args, // args
                                m_Array_SetValue_o_int, // .SetValue
                                value, // value
                                i) // [k]
                            ));
                    }
                    else
                    {
                        block.Add(
                            Expression.Call(
                                args, // args
                                m_Array_SetValue_o_int, // .SetValue
                                Expression.Convert(se.Expr, typeof(object)), // se.Expr
                                i) // [k]
                            );
                    }
                }
                else if (se.RunType == ReturnType.Var)
                {
                    block.Add(Expression.Block(
                        new ParameterExpression[] { value },
                        Expression.Assign(
                            value,
                            se.Expr), // value = se.Expr
                        ThrowIfOutputReq(localWorkspace, se), // output=true -> error
                        ThrowIfNull(value, localWorkspace, se), // value == null -> error
                        Expression.Call(
                            args, // args
                            m_Array_SetValue_o_int, // .SetValue
                            value, // value
                            i) // [k]
                        ));
                }
                else
                {
                    block.Add(Expression.Block(
                        new ParameterExpression[] { value },
                        Expression.Assign(
                            value,
                            Expression.Convert(se.Expr, typeof(object))), // Convert to base type
                        ThrowIfOutputReq(localWorkspace, se), // output=true -> error
                        Expression.Call(
                            args, // args
                            m_Array_SetValue_o_int, // .SetValue
                            value, // value
                            i) // [k]
                        ));
                }
            }

            // As the last item in the block, args is the block's value, so the expression
            // evaluates to the filled array.
            block.Add(args);
            expression = Expression.Block(
                typeof(object[]),
                new ParameterExpression[] { args },
                block
            );
            return new FunctionTask(call, MemberCallMode.PreferRemoteCall);
        }


        /// <summary>
        /// Gives the keyword text, or the function name in Dot mode, then a space and the
        /// subexpressions separated by spaces, with the whole wrapped in parentheses when enclosed.
        /// With no subexpressions the text still ends in that space.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            if (!NoKeyword)
            {
                sb.Append(Keywords.CALL);
            }
            else
            {
                sb.Append(FuncName);
            }
            sb.Append(' ');
            if (subexprList.Count > 0)
            {
                sb.Append(subexprList[0]);
            }
            for (int i = 1; i < subexprList.Count; i++)
            {
                sb.Append(' ');
                sb.Append(subexprList[i]);
            }
            if (IsEnclosed)
            {
                sb.Insert(0, '(');
                sb.Append(')');
            }
            return sb.ToString();
        }
    }
}
