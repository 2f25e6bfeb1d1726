/*
 * Defines a named or anonymous procedure: it parses a TO header and its inputs, gathers the body
 * tokens up to the matching END, and compiles the body into RunFunc, a delegate over a Workspace.
 * GetDefinition drives this from the parser in a fixed order: the parsing constructor,
 * ParseHeaderArgs, StreamBody, then CompileBody queued on CompilationManager. The expression it
 * emits calls RegisterFunction, which puts the function into the turtle's table when the program
 * runs. If streaming or compilation fails, the parent's previous definition is restored or the
 * name is undefined. Each function also keeps a locked list of child objects whose virtual tables
 * follow its redefinitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using Logos.Functions;

namespace Logos
{
    public class Function : LogoExpression, IVCloneable
    {
        /// <summary>
        /// Prebuilt names arg0 to arg255 for inputs of anonymous functions; the nArgs constructor
        /// indexes from Configuration.DefOriginValue, so that base plus nArgs must stay at or below
        /// 256.
        /// </summary>
        protected static readonly string[] defArgNames = new string[256];
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
            Get = GetDefinition;
        /// <summary>
        /// Reflected handle GetDefinition uses to emit a call to RegisterFunction into the compiled
        /// program.
        /// </summary>
        public static readonly MethodInfo m_RegisterFunction_w_p =
            typeof(Function).GetMethod("RegisterFunction", new Type[] { typeof(Workspace), typeof(Function) });
        /// <summary>
        /// Filled by ParseHeaderArgs and StreamBody; CompileBody parses from a new queue built over
        /// it when given no code.
        /// </summary>
        protected TokenQueue bodyScan = new TokenQueue(TokenQueue.QClass.Code);
        protected readonly List<ArgumentDef> arguments = new List<ArgumentDef>();
        /// <summary>
        /// Numbers anonymous names across all instances; ResetAnonymousCounter sets it back to
        /// zero.
        /// </summary>
        private static int anonymousCounter = 0;
        /// <summary>
        /// The definition this one replaced in its parent; GetDefinition restores it if streaming
        /// or compilation fails and clears it once the body compiles with no error.
        /// </summary>
        public Function PrevDef;
        /// <summary>
        /// Token Hash values are compared with these to find nested definitions and their ends.
        /// </summary>
        public static readonly int HashTo = Keywords.TO.GetHashCode();
        public static readonly int HashEnd = Keywords.END.GetHashCode();

        /// <summary>
        /// Created on first RegisterChild; every access locks on the arguments list.
        /// </summary>
        private List<LogoObject> children;
        public static readonly MethodInfo m_Execute = typeof(Function).GetMethod("Execute", new Type[] { typeof(Workspace) });

        static Function()
        {
            for (int i = 0; i < defArgNames.Length; i++) defArgNames[i] = string.Format("arg{0}", i);
        }

        public List<ArgumentDef> Args { get { return this.arguments; } }
        public int ArgMinCount { get; protected set; }
        public int ArgDefCount { get; protected set; }
        public int ArgMaxCount { get; protected set; }
        public bool IsVirtual { get; protected set; }
        public bool IsSystem { get; protected set; }
        public bool IsEvent { get; set; }

        public static Function GetDefinition(
            TokenQueue scan
            , Parser up
            , ParameterExpression wExpr
            , bool enclosed = false)
        {
            // The original parser is kept for the compilation queue, because the loop below walks
            // up to the nearest enclosing Function, whose name table receives the new definition.
            Parser scanParserCtx = up;
            //find the parent function
            Function parentFn = null;
            while (up != null && parentFn == null)
            {
                parentFn = up as Function;
                up = up.Parent;
            }
            Function f = null;
            try
            {
                f = new Function(scan, parentFn);
                // If the header or inputs fail, this block is skipped and f, carrying its error,
                // still gets the registration expression below.
                if (f.IsCorrect && f.ParseHeaderArgs()) //still not defined
                {
                    //if parent, is it already defined
                    if ((parentFn != null) && (!parentFn.RedefFunction(f))) return f;
                    //stream the body, will return false if unmatched TO or END
                    if (!(f.StreamBody()))
                    {
                        // An unterminated body undoes the redefinition: the earlier definition is
                        // put back, or the name is removed when there was none.
                        if (parentFn != null)
                        {
                            if (f.PrevDef != null) parentFn.RedefFunction(f.PrevDef);
                            else parentFn.UndefFunction(f.Name);
                        }
                        return f;
                    }
                    // The body compiles later with a cancellation token. An empty or whitespace
                    // result means success and drops PrevDef; the second delegate, given a
                    // message, stores it in Error and rolls back the parent's table the same way.
                    CompilationManager.Enqueue(
                        scanParserCtx,
                        (c) =>
                        {
                            string result = f.CompileBody(null, (CancellationToken)c);
                            if (string.IsNullOrWhiteSpace(result)) f.PrevDef = null;
                            return result;
                        },
                        delegate (string msg)
                        {
                            f.Error = FunctionMessages.CodeError + Environment.NewLine + msg;
                            if (parentFn != null)
                            {
                                if (f.PrevDef != null) parentFn.RedefFunction(f.PrevDef);
                                else parentFn.UndefFunction(f.Name);
                            }
                        }
                    );
                }
                // The parse result is a call that registers f with the running workspace's turtle,
                // so the definition takes effect when the compiled code runs, not while parsing.
                f.expression = Expression.Call(Function.m_RegisterFunction_w_p,
                    wExpr, Expression.Constant(f, typeof(Function)));
            }
            catch
            {
                // Any exception discards f; if no token is buffered and some remain, the next one
                // is buffered and marked ParserStopped so the error has a location.
                if (scan.Buffer == null && scan.Count > 0)
                {
                    scan.BufferFront();
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                }
                f = null;
            }
            return f;
        }

        /// <summary>
        /// Updates the turtle's virtual table with f; a non-null entry is passed to SetupEvent on
        /// the turtle's controller.
        /// </summary>
        public static void RegisterFunction(Workspace w, Function f)
        {
            Turtle turtle = w.Parent;
            var entry = turtle.UpdateVTable(f);
            if (entry != null) turtle.Ctrl.SetupEvent(entry);
        }
        /// <summary>
        /// The copy's parent is context when context is a Function, and null otherwise.
        /// </summary>
        public Object GetValueCopy(Object context, List<Object> refs)
        {
            return new Function(this, context as Function);
        }
        public static void ResetAnonymousCounter() { Function.anonymousCounter = 0; }

        /// <summary>
        /// CompileBody sets this on its return paths and ResetCompilation clears it;
        /// WaitForCompiler blocks on it.
        /// </summary>
        private System.Threading.ManualResetEventSlim compilerDone =
            new System.Threading.ManualResetEventSlim(false);

        /// <summary>
        /// Inputs are named from defArgNames starting at Configuration.DefOriginValue: with a base
        /// of 1 and nArgs of 2, the inputs are arg1 and arg2, and the min, default and max counts
        /// are all 2.
        /// </summary>
        public Function(int nArgs = 0, Parser parent = null)
            : base(null, parent, ReturnType.Null)
        {
            Name = "anonymous_" + (Function.anonymousCounter++).ToString();
            int defBase = Configuration.DefOriginValue; //defArgNames index
            for (int i = 0; i < nArgs; i++)
                this.arguments.Add(new ArgumentDef(
                    Function.defArgNames[i + defBase], ArgumentType.Required));
            ArgMinCount = nArgs;
            ArgDefCount = nArgs;
            ArgMaxCount = nArgs;
            IsCompiled = false;
            IsVirtual = IsSystem = IsEvent = false;
        }

        /// <summary>
        /// Inputs are copied one by one and the body is assigned through BodyScan, which resets
        /// compilation. Only system functions keep the source's RunFunc and OutType; any other copy
        /// must compile again before it runs.
        /// </summary>
        public Function(Function src, Function parentFn = null)
            : base(null, parentFn, ReturnType.Null)
        {
            Name = src.Name;
            foreach (ArgumentDef argdef in src.Args)
                this.arguments.Add(new ArgumentDef(argdef));
            ArgMinCount = src.ArgMinCount;
            ArgDefCount = src.ArgDefCount;
            ArgMaxCount = src.ArgMaxCount;
            BodyScan = src.BodyScan;
            IsSystem = src.IsSystem;
            if (IsSystem)
            {
                RunFunc = src.RunFunc;
                OutType = src.OutType;
            }
            else
            {
                IsCompiled = false;
            }
            IsVirtual = IsEvent = false;
        }

        /// <summary>
        /// The first buffered token must be TO and the next an Identifier, whose lowercase code
        /// becomes the name; Function and FnArguments are then on the state stack for
        /// ParseHeaderArgs. Otherwise Error is set and the anonymous name stays.
        /// </summary>
        protected Function(TokenQueue scan, Function parentFn = null)
            : base(scan, parentFn, ReturnType.Null)
        {
            Class = UiClass.FnDef;
            Name = "anonymous_" + (Function.anonymousCounter++).ToString();
            ArgMinCount = 0;
            ArgDefCount = 0;
            ArgMaxCount = 0;
            IsCompiled = false;
            IsVirtual = true;
            IsSystem = false;
            IsEvent = false;
            // Makes sure a token is buffered so that FlushBuffer returns the first token of the
            // definition.
            if (mainInputScan.Buffer == null) mainInputScan.BufferFront();
            FirstToken = mainInputScan.FlushBuffer();
            LastToken = FirstToken;
            if (FirstToken.Hash == HashTo)
            {
                stateStack.Push(State.Function);
                Begin = FirstToken;
                mainInputScan.BufferFront();
                if (mainInputScan.Buffer != null &&
                    mainInputScan.Buffer.Class == Token.TClass.Identifier)
                {
                    Name = mainInputScan.Buffer.CodeLower;
                    RunType = ReturnType.Null;
                    OutType = ReturnType.Var;
                    stateStack.Push(State.FnArguments);
                } else
                {
                    Error = FunctionMessages.MinHeaderIncomplete;
                }
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }

        public LogoList GetTurtlesFromChildren()
        {
            var turtles = new LogoList();
            // Uses the same lock as RegisterChild and RemoveChild; returns an empty list if no
            // children were registered.
            lock (this.arguments)
            {
                if (children != null)
                    foreach (LogoObject o in children)
                    {
                        if (o is Turtle t) turtles.AddLast(t.Ctrl);
                    }
            }
            return turtles;
        }

        public bool RegisterChild(LogoObject o)
        {
            lock (this.arguments)
            {
                if (children == null)
                {
                    int capacity = 16;
                    // A function with no parent is the global one, so its list starts larger.
                    if (Parent == null) capacity = 256; //global
                    children = new List<LogoObject>(capacity);
                }
                children.Add(o);
            }
            return true;
        }

        public bool RemoveChild(LogoObject o)
        {
            // When no list exists, removal reports success.
            lock (this.arguments)
                return (children != null) ? children.Remove(o) : true;
        }
        /// <summary>
        /// Spreads a redefinition down the tree: each child's table is updated, and only children
        /// whose Update returns true pass f on to their own children.
        /// </summary>
        public void UpdateDerivedVTables(Function f)
        {
            lock (this.arguments)
            {
                if (children != null)
                    foreach (LogoObject o in children)
                        if (o.W.VirtualFunctions.Update(f, true))
                            o.UpdateDerivedVTables(f);
            }
        }
        /// <summary>
        /// Same walk as UpdateDerivedVTables, recursing only below children whose Remove returns
        /// true.
        /// </summary>
        public void RemoveFromDerivedVTables(Function f)
        {
            lock (this.arguments)
            {
                if (children != null)
                    foreach (LogoObject o in children)
                        if (o.W.VirtualFunctions.Remove(f, true))
                            o.RemoveFromDerivedVTables(f);
            }
        }

        /// <summary>
        /// Reads header tokens while FnArguments is on top. ':' and a name add a required input;
        /// bracketed groups add optional or rest inputs; a number sets the default input count; a
        /// newline, identifier or other token starts the body. ArgDefCount starts at -1 and falls
        /// back to ArgMinCount when no number is given.
        /// </summary>
        private bool ParseHeaderArgs()
        {
            if (stateStack.Peek() != State.FnArguments)
            {
                Error = ParserMessages.UnexpectedState;
                return false;
            }
            this.ArgDefCount = -1;
            this.ArgMinCount = 0;
            this.ArgMaxCount = 0;

            while ((mainInputScan.Count > 0) && (stateStack.Peek() == State.FnArguments))
            {
                mainInputScan.BufferFront();
                switch (mainInputScan.Buffer.Class)
                {
                    case Token.TClass.Symbol:
                        switch (mainInputScan.Buffer.Code)
                        {
                            case ":":
                                // A ':' after an optional or rest input cannot begin another
                                // required input, so the header ends here and the token becomes
                                // the first body token.
                                if (arguments.Count > 0 && arguments[arguments.Count - 1].Class != ArgumentType.Required)
                                {
                                    //required inputs cannot follow optional inputs, it is body
                                    stateStack.Pop();
                                    stateStack.Push(State.FnBody);
                                    bodyScan.Enqueue(mainInputScan.FlushBuffer());
                                    break;
                                }
                                //handle case where ':' is at end on input
                                LastToken = mainInputScan.Buffer;
                                if (mainInputScan.Count > 0)
                                {
                                    mainInputScan.BufferFront();
                                    LastToken = mainInputScan.Buffer;
                                    // The token after ':' must be of String class to serve as the
                                    // name; if it is not, or ':' is the last token, the header is
                                    // incomplete.
                                    if (mainInputScan.Buffer.Class != Token.TClass.String)
                                    {
                                        this.Error = FunctionMessages.FullHeaderIncomplete + Environment.NewLine +
                                            mainInputScan.Buffer.ToStringFull() + Environment.NewLine + ParserMessages.ExpectedString;
                                        return false;
                                    }
                                }
                                else
                                {
                                    this.Error = FunctionMessages.FullHeaderIncomplete + Environment.NewLine +
                                            mainInputScan.Buffer.ToStringFull() + Environment.NewLine + ParserMessages.ExpectedIdentifier;
                                    return false;
                                }
                                //add new Input to "this" Function
                                string name = mainInputScan.Buffer.Code;
                                // Duplicates are found by comparing each existing input's Hash
                                // with the hash of the lowercased new name.
                                int hashCode = name.ToLower().GetHashCode();
                                foreach (ArgumentDef argdef in arguments)
                                {
                                    if (argdef.Hash == hashCode)
                                    {
                                        Error = String.Format(FunctionMessages.ArgRedefinition, name);
                                        return false;
                                    }
                                }
                                try
                                {
                                    arguments.Add(new ArgumentDef(name, ArgumentType.Required));
                                }
                                catch (Exception ex)
                                {
                                    Error = ex.Message;
                                    return false;
                                }
                                this.ArgMinCount++;
                                this.ArgMaxCount++;
                                break;
                            case "[":
                                LastToken = mainInputScan.Buffer;
                                stateStack.Push(State.InBrackets);
                                // StreamBrackets leaves State.Error on top when the brackets fail;
                                // details of a faulty buffered token are appended to the first
                                // token's error.
                                TokenQueue brackets = StreamBrackets("[");
                                if (stateStack.Peek() == State.Error)
                                {
                                    Error = FunctionMessages.FullHeaderIncomplete;
                                    if (!mainInputScan.Buffer.IsCorrect)
                                    {
                                        FirstToken.Error += Environment.NewLine +
                                            mainInputScan.Buffer.ToStringFull() + Environment.NewLine + mainInputScan.Buffer.Error;
                                    }
                                    return false;
                                }
                                LastToken = mainInputScan.Buffer;
                                brackets.BufferFront();
                                string argName;
                                // The first bracketed token must be a String ":name" with at least
                                // one character after the colon; for "[:size 10]" the input is
                                // size and the remaining tokens form the default.
                                if (brackets.Buffer.Class == Token.TClass.String &&
                                    brackets.Buffer.Code.Length > 1 && brackets.Buffer.Code[0] == ':')
                                {
                                    argName = brackets.Buffer.Code.Substring(1);
                                    int argHash = argName.ToLower().GetHashCode();
                                    foreach (ArgumentDef argdef in arguments)
                                    {
                                        if (argdef.Hash == argHash)
                                        {
                                            Error = String.Format(FunctionMessages.ArgRedefinition, argName);
                                            return false;
                                        }
                                    }
                                }
                                else
                                {
                                    Error = FunctionMessages.FullHeaderIncomplete + Environment.NewLine +
                                        brackets.Buffer.ToStringFull() + Environment.NewLine + ParserMessages.UnexpectedToken;
                                    return false;
                                }
                                // An optional or rest input may follow only required or optional
                                // inputs; after a rest input the header is marked incorrect.
                                if (arguments.Count == 0 ||
                                    arguments[arguments.Count - 1].Class == ArgumentType.Required ||
                                    arguments[arguments.Count - 1].Class == ArgumentType.Optional)
                                {
                                    ArgumentDef newArg = null;
                                    try
                                    {
                                        // Tokens left after the name make an optional input and
                                        // raise the maximum by one; none left make a rest input,
                                        // and the maximum becomes int.MaxValue. For example ":a
                                        // [:b 1] [:c]" gives min 1 and max int.MaxValue.
                                        if (brackets.Count > 0)
                                        {
                                            newArg = new ArgumentDef(argName, ArgumentType.Optional, brackets, this);
                                            this.ArgMaxCount++;
                                        }
                                        else
                                        {
                                            newArg = new ArgumentDef(argName, ArgumentType.Rest);
                                            this.ArgMaxCount = int.MaxValue;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Error = ex.Message;
                                        return false;
                                    }
                                    arguments.Add(newArg);
                                    break;
                                }
                                IsCorrect = false;
                                return false;
                            default:
                                stateStack.Pop();
                                stateStack.Push(State.FnBody);
                                bodyScan.Enqueue(mainInputScan.FlushBuffer());
                                break;
                        }
                        break; //Symbol
                    case Token.TClass.Number:
                        // The number ends the header and is not added to the body; ":a [:b 1] 2"
                        // sets the default count to 2.
                        ArgDefCount = (int)mainInputScan.Buffer.Value;
                        stateStack.Pop();
                        stateStack.Push(State.FnBody);
                        break;
                    case Token.TClass.Newline:
                        stateStack.Pop();
                        stateStack.Push(State.FnBody);
                        break;
                    case Token.TClass.Identifier:
                        stateStack.Pop();
                        // END right after the header also pops the Function state and closes an
                        // empty definition, so StreamBody then returns at once because FnBody is
                        // not on top.
                        if (mainInputScan.Buffer.Hash != HashEnd) //END is not always expected
                        {
                            stateStack.Push(State.FnBody);
                            bodyScan.Enqueue(mainInputScan.FlushBuffer());
                        }
                        else
                        {
                            stateStack.Pop(); //out of Statement
                            LastToken = mainInputScan.FlushBuffer();
                            End = LastToken;
                        }
                        break;
                    default:
                        stateStack.Pop();
                        stateStack.Push(State.FnBody);
                        bodyScan.Enqueue(mainInputScan.FlushBuffer());
                        break;
                }
            }
            if (this.ArgDefCount == -1) this.ArgDefCount = this.ArgMinCount;
            return true;
        }
        /// <summary>
        /// Copies tokens into bodyScan up to the END that matches the header's TO, counting depth
        /// so nested TO...END pairs stay in the body. For "TO a ... TO b ... END ... END", depth
        /// goes 1, 2, 1, 0. If the tokens run out while depth is still above zero, Error is set to
        /// UnfinishedBody and false is returned.
        /// </summary>
        public bool StreamBody()
        {
            if (stateStack.Peek() != State.FnBody) return true; //already streamed

            int depth = 1;
            bool scanning = true;
            while (scanning && mainInputScan.Count > 0)
            {
                mainInputScan.BufferFront();
                LastToken = mainInputScan.Buffer;
                switch (mainInputScan.Buffer.Class)
                {
                    case Token.TClass.Identifier:
                        if (mainInputScan.Buffer.Hash == HashTo)
                        {
                            bodyScan.Enqueue(mainInputScan.FlushBuffer());
                            ++depth;
                        }
                        else if (mainInputScan.Buffer.Hash == HashEnd)
                        {
                            if (depth > 1)
                            {
                                bodyScan.Enqueue(mainInputScan.FlushBuffer());
                            }
                            else
                            {
                                scanning = false;
                                stateStack.Pop(); //remove FnBody from top of stack
                                stateStack.Pop(); //remove top State.Function

                                LastToken = mainInputScan.FlushBuffer();
                                End = LastToken;
                            }
                            // At the closing END, depth drops to 0, and the check below treats the
                            // body as finished.
                            --depth;
                        }
                        else
                        {
                            bodyScan.Enqueue(mainInputScan.FlushBuffer());
                        }
                        break;
                    default:
                        bodyScan.Enqueue(mainInputScan.FlushBuffer());
                        break;
                }
            }
            if (depth > 0)
            {
                Error = FunctionMessages.UnfinishedBody;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Any exception from the wait is discarded, so a cancelled wait returns like a finished
        /// one.
        /// </summary>
        public void WaitForCompiler(System.Threading.CancellationToken ct = new CancellationToken())
        {
            try
            {
                this.compilerDone.Wait(ct);
            }
            catch {}
        }
        public bool IsCompiled { get; protected set; }
        /// <summary>
        /// System functions keep their delegate. Others drop RunFunc, clear the parsed
        /// subexpressions and return the state stack to Neutral so the body can be parsed again.
        /// </summary>
        public void ResetCompilation()
        {
            if (IsSystem) return;
            this.compilerDone.Reset();
            IsCompiled = false;
            RunFunc = null;
            stateStack.Clear(); stateStack.Push(State.Neutral);
            subexprList.Clear();
        }
        public string CreateRunFunc(ParameterExpression wExpr, CancellationToken ct = new CancellationToken())
        {
            var lambda = ParseToLambda(wExpr);
            // Cancellation is checked after the lambda is built and before Compile; the result is
            // empty on success and the exception message otherwise.
            if (ct.IsCancellationRequested) return ParserMessages.ActionCancelled;
            try
            {
                RunFunc = lambda.Compile();
                IsCompiled = true;
            }
            catch (Exception ex)
            {
                IsCompiled = false;
                Error = ex.Message;
                return ex.Message;
            }
            return string.Empty;
        }

        /// <summary>
        /// Parses code, or a new queue over bodyScan when code is null, and compiles only if
        /// CreateCode is set. compilerDone is set on both return paths so waiters are released; the
        /// result is the error text, empty on success.
        /// </summary>
        public string CompileBody(TokenQueue code = null,
            CancellationToken ct = new CancellationToken())
        {
            ParameterExpression WExpr = Expression.Parameter(typeof(Workspace), "workspace");
            ResetCompilation();
            if (code == null) code = new TokenQueue(bodyScan);
            this.Error = this.ParseScan(code, WExpr, false, ct);
            if (!IsCorrect) { this.compilerDone.Set(); return Error; }
            string msg = string.Empty;
            if (CreateCode) msg = CreateRunFunc(WExpr, ct);
            this.compilerDone.Set();
            return msg;
        }

        public Func<Workspace, bool> RunFunc { get; protected set; }
        /// <summary>
        /// Output is cleared before each run. An uncompiled body is compiled first, and on failure
        /// the name and message go to w.Error and false is returned.
        /// </summary>
        public virtual bool Execute(Workspace w)
        {
            if (IsCompiled)
            {
                w.SetOutput(null);
                return RunFunc(w);
            }
            string msg = CompileBody();
            if (IsCompiled)
            {
                w.SetOutput(null);
                return RunFunc(w);
            }
            w.Error = Name + ": " + msg;
            return false;
        }

        public TokenQueue BodyScan
        {
            get
            {
                // The getter rescans BodyCode, so once the function is compiled it reflects the
                // parsed subexpressions rather than bodyScan.
                var scan = new Scanner();
                var body = this.BodyCode;
                scan.Run(body);
                return scan;
            }
            set //Filtered scan
            {
                // The setter dequeues every token from value into bodyScan, then resets
                // compilation.
                bodyScan.Clear();
                if (value != null)
                    while (value.Count > 0) bodyScan.Enqueue(value.Dequeue());
                ResetCompilation();
            }
        }
        public string BodyCode
        {
            get
            {
                string ret = string.Empty;
                // Compiled bodies are rebuilt by joining subexpressions with single spaces, giving
                // an empty text for system functions; uncompiled ones return bodyScan's code.
                if (IsCompiled)
                {
                    if (!IsSystem && subexprList.Count > 0)
                    {
                        ret = subexprList[0].ToString();
                        for (int i = 1; i < subexprList.Count; i++)
                        {
                            ret += ' ' + subexprList[i].ToString();
                        }
                    }
                }
                else
                {
                    ret = bodyScan.Code;
                }
                return ret;
            }
            set
            {
                // Scanning and filtering the text and then assigning BodyScan resets compilation.
                var scan = new Scanner();
                scan.Run(value);
                var fScan = new Filter();
                fScan.Run(scan);
                this.BodyScan = fScan;
            }
        }

        public override int GetHashCode()
        {
            return Hash;
        }

        /// <summary>
        /// Functions are equal when Hash, input count, each input's hash code and the hash of the
        /// body code all match.
        /// </summary>
        public override bool Equals(object obj)
        {
            var f = obj as Function;
            if (f != null)
            {
                if (Hash != f.Hash) return false;
                if (arguments.Count != f.arguments.Count) return false;
                for (int i = 0; i < arguments.Count; i++)
                    if (arguments[i].GetHashCode() != f.arguments[i].GetHashCode()) return false;
                if (BodyScan.Code.GetHashCode() != f.BodyScan.Code.GetHashCode()) return false;
                return true;
            }
            return false;
        }

        public static bool operator ==(Function f1, Function f2)
        {
            // Two nulls are equal and a single null is not; otherwise Equals decides.
            if (object.ReferenceEquals(f1, null))
                return object.ReferenceEquals(f2, null);
            else if (object.ReferenceEquals(f2, null))
                return object.ReferenceEquals(f1, null);
            else return f1.Equals(f2);
        }

        public static bool operator !=(Function f1, Function f2)
        {
            return !(f1 == f2);
        }

        /// <summary>
        /// Inputs are joined by single spaces: a required a and an optional b with default 1 give
        /// ":a [:b 1]".
        /// </summary>
        public string ArgumentsToString()
        {
            string ret = string.Empty;
            foreach (ArgumentDef a in arguments) ret += a.ToString() + ' ';
            if (ret.Length > 0) ret = ret.Substring(0, ret.Length - 1); //remove last ' '
            return ret;
        }

        /// <summary>
        /// TO, the name and the inputs go on the first line, the body follows on its own line when
        /// it is not blank, and END comes last.
        /// </summary>
        public override string ToString()
        {
            string header = Keywords.TO + ' ' + Name;
            string args = ArgumentsToString();
            if (!(string.IsNullOrWhiteSpace(args))) header += ' ' + args;

            string body = BodyCode;
            if (!string.IsNullOrWhiteSpace(body)) header += Environment.NewLine + body;

            return header + Environment.NewLine + Keywords.END;
        }
    }
}
