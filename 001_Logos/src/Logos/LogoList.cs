/*
 * Holds Logo values in a linked list that serves both as data and as a runnable block of code.
 * Values are read and written by position through indexers that take ints, doubles, numeric
 * strings or boxed objects, with an optional index origin, and pending Promise values are resolved
 * when they are read. To run as code, ToCode renders the list as source text. ScanAndFilter then
 * turns that text into tokens, cached by the text's hash in filter/filterHash. Compile parses the
 * tokens into the RunFunc delegate, cached by compilerHash, and ExecuteCode or ExecuteAnonymous
 * run it against a Workspace, reporting failures through the Workspace instead of throwing.
 * SetFixedBlock installs a delegate directly, and execution then skips compiling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Logos
{
    public sealed class LogoList : LinkedList<object>, ILogoRCollection, IVCloneable, ILogoObject
    {
        /// <summary>
        /// Reflection handles looked up once by exact parameter types, so the object overloads are
        /// chosen; the out parameter of the two execute methods is matched with MakeByRefType.
        /// </summary>
        public static readonly MethodInfo
            m_AddFirst = typeof(LogoList).GetMethod("AddFirst", new Type[] { typeof(object) }),
            m_AddLast = typeof(LogoList).GetMethod("AddLast", new Type[] { typeof(object) }),
            m_Enqueue = typeof(LogoList).GetMethod("Enqueue", new Type[] { typeof(object) }),
            m_ExecuteCode = typeof(LogoList).GetMethod("ExecuteCode", new Type[] { typeof(Workspace), typeof(bool), typeof(object).MakeByRefType() }),
            m_ExecuteAnonymous = typeof(LogoList).GetMethod("ExecuteAnonymous", new Type[] { typeof(Workspace), typeof(bool), typeof(object).MakeByRefType() });

        /// <summary>
        /// Compiled body of this list; null means not compiled (see IsCompiled) and makes
        /// ExecuteCode report an unresolved result.
        /// </summary>
        private Func<Workspace, object> RunFunc;
        /// <summary>
        /// Hash of the ToCode text that filter was built from; ScanAndFilter rebuilds the tokens
        /// only when the current text hashes differently.
        /// </summary>
        private int filterHash;
        private Filter filter;
        /// <summary>
        /// Set by SetFixedBlock; when true, ExecuteCode and AnonymousFn never call Compile, so the
        /// installed delegate survives later changes to the list's items.
        /// </summary>
        private bool fixedBlock;
        /// <summary>
        /// filterHash plus one when allowRunType was true. Example: filterHash 100 compiled with
        /// allowRunType true stores 101, so a later call with false computes 100 and recompiles.
        /// </summary>
        private int compilerHash;
        /// <summary>
        /// Expression produced by the last ParseToFunc call, exposed through Expr.
        /// </summary>
        private LogoExpression lExpr;

        /// <summary>
        /// Splices one level only: a LogoList argument contributes its elements, but lists nested
        /// inside it stay single elements; any other value is appended as one element.
        /// </summary>
        public void Enqueue(object obj)
        {
            LogoList lst = obj as LogoList;
            if (lst != null)
                foreach (object o in lst) AddLast(o);
            else
                AddLast(obj);
        }

        // indexing
        public object this[int index]
        {
            get
            {
                // Indexes here are zero-based; the error message adds Configuration.DefOriginValue
                // so the reported index matches the user's origin.
                if (index >= 0 && index < Count)
                {
                    // Walks from whichever end is nearer. Example: Count 10, index 7: 7 < 5 is
                    // false, so it starts at Last (j = 9) and steps back twice.
                    if (index < Count >> 1)
                    {
                        int i = 0;
                        LinkedListNode<object> node = First;
                        for (; i < index; i++) node = node.Next;
                        return node.Value;
                    }

                    int j = Count - 1;
                    LinkedListNode<object> lastItem = Last;
                    for (; j > index; j--) lastItem = lastItem.Previous;
                    return lastItem.Value;
                }
                else
                {
                    throw new IndexOutOfRangeException(string.Format(Variables.VariableMessages.OutOfRange, index + Configuration.DefOriginValue));
                }
            }
            set
            {
                // Same nearer-end walk as the getter, but it replaces the node's value in place
                // without changing the list's length.
                if (index >= 0 && index < Count)
                {
                    if (index < Count >> 1)
                    {
                        int i = 0;
                        LinkedListNode<object> node = First;
                        for (; i < index; i++) node = node.Next;
                        node.Value = value;
                    }
                    else
                    {
                        int j = Count - 1;
                        LinkedListNode<object> lastItem = Last;
                        for (; j > index; j--) lastItem = lastItem.Previous;
                        lastItem.Value = value;
                    }
                }
                else
                {
                    throw new IndexOutOfRangeException(string.Format(Variables.VariableMessages.OutOfRange, index + Configuration.DefOriginValue));
                }
            }
        }

        public object this[double dindex]
        {
            get
            {
                // The cast truncates toward zero, so the fractional check rejects non-integers.
                // Example: 2.5 gives index 2 and difference 0.5, so it throws; 3.0 passes through
                // to the int indexer.
                int index = (int)dindex;
                if (dindex - index == 0.0)
                {
                    return this[index];
                }
                else
                {
                    throw new ArgumentException(string.Format(ParserMessages.ExpectedInteger1, dindex.ToString(Configuration.NumFormat)));
                }

            }
            set
            {
                int index = (int)dindex;
                if (dindex - index == 0.0)
                {
                    this[index] = value;
                }
                else
                {
                    throw new ArgumentException(string.Format(ParserMessages.ExpectedInteger1, dindex.ToString(Configuration.NumFormat)));
                }

            }
        }

        public object this[string key]
        {
            get
            {
                double i;
                // Parsed with Configuration.NumFormat, so "3" reaches the double indexer as 3.0,
                // while "3.5" still fails there as a non-integer.
                if (double.TryParse(key, NumberStyles.Float, Configuration.NumFormat, out i))
                {
                    return this[i];
                }
                else
                {
                    throw new ArgumentException(ParserMessages.ExpectedNumEquivalent);
                }
            }
            set
            {
                double i;
                if (double.TryParse(key, NumberStyles.Float, Configuration.NumFormat, out i))
                {
                    this[i] = value;
                }
                else
                {
                    throw new ArgumentException(ParserMessages.ExpectedNumEquivalent);
                }
            }
        }

        public object this[object obj]
        {
            get
            {
                // Only a boxed double or a string is accepted; any other boxed number, such as an
                // int, ends in ArgumentException.
                if (obj is double)
                {
                    return this[(double)obj];
                }
                string key = obj as string;
                if (key != null)
                {
                    return this[key];
                }
                throw new ArgumentException(ParserMessages.ExpectedNumEquivalent);
            }
            set
            {
                if (obj is double)
                {
                    this[(double)obj] = value;
                    return;
                }
                string key = obj as string;
                if (key != null)
                {
                    this[key] = value;
                    return;
                }
                throw new ArgumentException(ParserMessages.ExpectedNumEquivalent);
            }
        }

        /// <summary>
        /// Converts an origin-based index to zero-based. Example: origin 1 and dindex 1 give index
        /// 0, the first element.
        /// </summary>
        public object this[double dindex, int origin]
        {
            get
            {
                int index = (int)dindex;
                if (dindex - index == 0.0)
                {
                    return this[index - origin];
                }
                else
                {
                    throw new ArgumentException(string.Format(ParserMessages.ExpectedInteger1, index));
                }

            }
            set
            {
                int index = (int)dindex;
                if (dindex - index == 0.0)
                {
                    this[index - origin] = value;
                }
                else
                {
                    throw new ArgumentException(string.Format(ParserMessages.ExpectedInteger1, index));
                }

            }
        }

        /// <summary>
        /// Same as the plain string indexer, but forwards the origin so the parsed number is
        /// shifted before the range check.
        /// </summary>
        public object this[string key, int origin]
        {
            get
            {
                double i;
                if (double.TryParse(key, NumberStyles.Float, Configuration.NumFormat, out i))
                {
                    return this[i, origin];
                }
                else
                {
                    throw new ArgumentException(ParserMessages.ExpectedNumEquivalent);
                }
            }
            set
            {
                double i;
                if (double.TryParse(key, NumberStyles.Float, Configuration.NumFormat, out i))
                {
                    this[i, origin] = value;
                }
                else
                {
                    throw new ArgumentException(ParserMessages.ExpectedNumEquivalent);
                }
            }
        }

        /// <summary>
        /// Dispatches like the single-argument object indexer while carrying the origin through.
        /// </summary>
        public object this[object obj, int origin]
        {
            get
            {
                if (obj is double)
                {
                    return this[(double)obj, origin];
                }
                string key = obj as string;
                if (key != null)
                {
                    return this[key, origin];
                }
                throw new ArgumentException(ParserMessages.ExpectedNumEquivalent);
            }
            set
            {
                if (obj is double)
                {
                    this[(double)obj, origin] = value;
                    return;
                }
                string key = obj as string;
                if (key != null)
                {
                    this[key, origin] = value;
                    return;
                }
                throw new ArgumentException(ParserMessages.ExpectedNumEquivalent);
            }
        }

        // element access
        public object FirstValue { get { return First.Value; } }
        /// <summary>
        /// On an empty list First and Last are null, so callers must ensure the list has items
        /// before reading these.
        /// </summary>
        public object LastValue { get { return Last.Value; } }

        /// <summary>
        /// Does not modify this list: it copies the list through the copy constructor, which also
        /// carries over the filter and RunFunc, then adds to the copy.
        /// </summary>
        public ILogoRCollection FirstPut(object item)
        {
            LogoList other = new LogoList(this);
            other.AddFirst(item);
            return other;
        }

        public ILogoRCollection LastPut(object item)
        {
            LogoList other = new LogoList(this);
            other.AddLast(item);
            return other;
        }

        /// <summary>
        /// Builds a new list of every item after the first; an empty or one-item list yields an
        /// empty list. No compile state is carried over.
        /// </summary>
        public ILogoRCollection ButFirst
        {
            get
            {
                LogoList result = new LogoList();

                LinkedListNode<object> node = First;
                if (node != null)
                    node = node.Next;
                while (node != null)
                {
                    result.AddLast(node.Value);
                    node = node.Next;
                }
                return result;
            }
        }

        /// <summary>
        /// Copies items until reaching the node whose Next is null, so the last item is left out;
        /// an empty or one-item list yields an empty list.
        /// </summary>
        public ILogoRCollection ButLast
        {
            get
            {
                LogoList result = new LogoList();

                LinkedListNode<object> node = First;
                if (node != null)
                {
                    while (node.Next != null)
                    {
                        result.AddLast(node.Value);
                        node = node.Next;
                    }
                }
                return result;
            }
        }

        // constructors
        public LogoList() : base()
        {
        }

        /// <summary>
        /// Shallow copy: items are shared references, the filter is duplicated, and RunFunc is
        /// shared only when copyCode is true. compilerHash and fixedBlock stay at their defaults,
        /// so a later Compile on the copy normally rebuilds RunFunc.
        /// </summary>
        public LogoList(LogoList src, bool copyCode = true)
        {
            foreach (object item in src) AddLast(item);
            filterHash = src.filterHash;
            if (src.filter != null) filter = new Filter(src.filter);
            if (copyCode) RunFunc = src.RunFunc;
        }

        /// <summary>
        /// Copies only the items; no tokens or compiled code are carried over.
        /// </summary>
        public LogoList(ILogoRCollection src)
        {
            foreach (object item in src) AddLast(item);
        }

        /// <summary>
        /// Deep copy with a guard against cycles. Items that are null or not class instances are
        /// added as they are. refs is created lazily with this list as its first entry and is
        /// passed down, so any class item already seen in the traversal, including this list
        /// itself, is added by reference instead of being copied again.
        /// </summary>
        public object GetValueCopy(object context, List<object> refs = null)
        {
            LogoList result = new LogoList();
            foreach (object item in this)
                if (item == null || !item.GetType().IsClass)
                    result.AddLast(item);
                else
                {
                    if (refs == null)
                    {
                        refs = new List<object>();
                        refs.Add(this);
                    }
                    bool found = false;
                    foreach (object obj in refs)
                        if (ReferenceEquals(item, obj))
                        {
                            found = true; break;
                        }
                    if (!found)
                    {
                        refs.Add(item);
                        result.AddLast(Variable.GetValueCopy(item, context, refs));
                    }
                    else
                        result.AddLast(item);
                }
            return result;
        }

        // conversion
        public double ItemAsDouble(int index)
        {
            // A Promise is resolved and written back, so later reads of that slot skip the
            // promise. Doubles are returned directly and numeric strings are parsed; anything else
            // raises ArithmeticException.
            object item = this[index];
            Promise p = item as Promise;
            if (p != null)
            {
                item = p.Result();
                this[index] = item;
            }
            if (item is double)
                return (double)item;
            double dres = 0.0;
            if (item is string && double.TryParse((string)item, NumberStyles.Float, Configuration.NumFormat, out dres))
            {
                return dres;
            }
            throw new ArithmeticException("\"" + item.ToString() + "\": " + ParserMessages.ExpectedNumEquivalent); // to number error
        }

        /// <summary>
        /// Same conversion rules as ItemAsDouble, but resolved promises are not stored back into
        /// the list.
        /// </summary>
        public double[] ToVector()
        {
            int index = 0;
            double[] result = new double[Count];
            foreach (object item in this)
            {
                object i2 = item;
                Promise p = item as Promise;
                if (p != null)
                {
                    i2 = p.Result();
                }
                if (i2 is double)
                {
                    result[index] = (double)i2;
                }
                else
                {
                    double dres;
                    if (i2 is string && double.TryParse((string)i2, NumberStyles.Float, Configuration.NumFormat, out dres))
                    {
                        result[index] = dres;
                    }
                    else
                        throw new ArithmeticException("\"" + i2.ToString() + "\": " + ParserMessages.ExpectedNumEquivalent); // to number error
                }
                index++;
            }
            return result;
        }

        /// <summary>
        /// Replaces every Promise in place with its result. ToCode and ToString call this, so
        /// rendering a list forces its pending values.
        /// </summary>
        public void DoResults()
        {
            LinkedListNode<object> node = First;
            while(node != null)
            {
                Promise p = node.Value as Promise;
                if (p != null)
                     node.Value = p.Result();
                node = node.Next;
            }
        }

        // scanning

        public static LogoList ParseList(TokenQueue scan)
        {
            LogoList result = new LogoList();
            bool end = false;
            while (scan.Count > 0 && !end)
            {
                scan.BufferFront();
                LogoList sublst; LogoArray arr;
                switch (scan.Buffer.Class)
                {
                    // String tokens are stored as their Code text, not as parsed numbers.
                    case Token.TClass.String:
                        result.AddLast(scan.Buffer.Code);
                        break;
                    case Token.TClass.Symbol:
                        switch (scan.Buffer.CodeLower)
                        {
                            case "[":
                                sublst = ParseList(scan);
                                if (sublst != null)
                                    result.AddLast(sublst);
                                else
                                    return null;
                                break;
                            case "{":
                                arr = LogoArray.ParseArray(scan);
                                if (arr != null)
                                    result.AddLast(arr);
                                else
                                    return null;
                                break;
                            case "]":
                                end = true;
                                break;
                            default:
                                return null;
                        }
                        break;
                    case Token.TClass.Newline:
                        // A newline inside brackets is skipped only when the configuration allows
                        // it; otherwise the whole parse fails with null.
                        if (Configuration.AcceptNewlineInBrackets)
                            break;
                        else
                            return null;
                    default:
                        return null;
                }
            }
            return result;
        }

        // compilation

        public void ResetCompilation()
        {
            RunFunc = null;
            anonymous = null;
        }

        public bool IsCompiled { get { return RunFunc != null; } }

        /// <summary>
        /// Returns void when nothing is compiled; otherwise it returns the return type of the
        /// delegate's method.
        /// </summary>
        public Type FuncType()
        {
            if (RunFunc != null) return RunFunc.Method.ReturnType;
            return typeof(void);
        }

        public void ScanAndFilter(int line = -1, int col = -1)
        {
            string preCode = ToCode();
            // The cache key is the hash of the rendered text, so changing any item, or a promise
            // resolving to a different text, triggers a rescan.
            int hval = preCode.GetHashCode();
            // get tokens from code
            if (filterHash != hval || filter == null)
            {
                filterHash = hval;
                // Cleared before scanning so that a failed scan leaves no filter and the next call
                // tries again even if the hash matches.
                filter = null;
                Scanner scanner = new Scanner();
                if (scanner.Run(preCode, line, col))
                {
                    Filter newFilter = new Filter();
                    if (!newFilter.Run(scanner))
                    {
                        // Reports the first token marked incorrect; only when every token looks
                        // correct is the generic scanner failure raised.
                        foreach (Token t in newFilter)
                            if (!t.IsCorrect)
                                throw new LogoCompilerException(t.ToStringFull(), t.Error, preCode);
                        throw new LogoCompilerException(ScannerMessages.ScannerCrush, preCode);
                    }
                    filter = newFilter;
                }
                else
                {
                    foreach (Token t in scanner)
                        if (!t.IsCorrect)
                            throw new LogoCompilerException(t.ToStringFull(), t.Error, preCode);
                    throw new LogoCompilerException(ScannerMessages.ScannerCrush, preCode);
                }
            }
        }

        public void SetFixedBlock(Expression code, ParameterExpression wExpr)
        {
            // The workspace parameter expression must be the same instance used inside code, or
            // the lambda cannot bind it.
            ParameterExpression[] pars = new ParameterExpression[] { wExpr };
            // Wraps a void body in a block ending in a null constant so it fits Func<Workspace,
            // object>; such blocks therefore always return null.
            if (code.Type == typeof(void))
                code = Expression.Block(typeof(object), code, Expression.Constant(null));
            RunFunc = Expression.Lambda<Func<Workspace, object>>(code, pars).Compile();
            fixedBlock = true;
        }

        public void SetFixedBlock(Function f, ParameterExpression wExpr)
        {
            anonymous = f;
            // Runs the Function's own delegate and discards its result, so this block always
            // yields null.
            RunFunc = (Workspace w) =>
            {
                f.RunFunc(w);
                return null;
            };
            fixedBlock = true;
        }

        /// <summary>
        /// Function built by AnonymousFn or set by SetFixedBlock; it is kept until ResetCompilation
        /// clears it.
        /// </summary>
        Function anonymous = null;

        public LogoExpression Expr { get { return lExpr; } }

        /// <summary>
        /// May throw: ScanAndFilter raises LogoCompilerException on bad tokens, and parsing errors
        /// propagate from ParseToFunc. RunFunc is rebuilt only when the token hash or the
        /// allowRunType choice changed, or when nothing is compiled yet.
        /// </summary>
        public void Compile(Parser parent, bool allowRunType, int line = -1, int col = -1)
        {
            // get tokens from code
            ScanAndFilter(line, col);
            int hval = filterHash;
            if (allowRunType)
                hval++;
            // compile code
            if (compilerHash != hval || !IsCompiled)
            {
                RunFunc = LogoExpression.ParseToFunc(filter, parent, out lExpr).Compile();
                compilerHash = hval;
            } 
        }

        /// <summary>
        /// Never throws. Compile and runtime failures are stored in w.Exception and w.Error, result
        /// is set to null, and false is returned.
        /// </summary>
        public bool ExecuteCode(Workspace w, bool allowRunType, out object result)
        {
            try
            {
                if (!fixedBlock)
                    Compile(w.Parent, allowRunType);
            }
            catch (Exception ex)
            {
                w.Exception = new LogoRunException(ParserMessages.CompileError, ex);
                w.Error = ex.Message;
                result = null;
                return false;
            }
            try
            {
                // Clears any output left by earlier code before this body runs.
                w.SetOutput(null);
                if (RunFunc != null)
                {
                    result = RunFunc(w);
                    return true;
                }
                else // result undefined
                {
                    // No exception object exists for this case, so only the error text is set.
                    w.Exception = null;
                    w.Error = Variables.VariableMessages.UnresolvedError;
                    result = null;
                    return false;
                }
            }
            catch (LogoRunException lex) // Logo runtime exception
            {
                w.Exception = lex;
                w.Error = lex.Message;
                result = null;
                return false;
            }
            catch (Exception ex)
            {
                w.Exception = new LogoRunException(ParserMessages.RuntimeError, ex); // Internal run exception
                w.Error = ex.Message;
                result = null;
                return false;
            }
        }

        /// <summary>
        /// The Function is created and compiled once, with itself as the parser parent. Later
        /// changes to the items do not recompile it through this path until ResetCompilation clears
        /// anonymous.
        /// </summary>
        public Function AnonymousFn(Workspace w, bool allowRunType)
        {
            if (anonymous == null)
            {
                Function fn = new Function(0, w.Parent);
                if (!fixedBlock) Compile(fn, allowRunType);
                anonymous = fn;
            }
            return anonymous;
        }

        public bool ExecuteAnonymous(Workspace w, bool allowRunType, out object result)
        {
            Function anonym = null;
            try
            {
                anonym = AnonymousFn(w, allowRunType);
            }
            catch (Exception ex)
            {
                w.Exception = new LogoRunException(ParserMessages.CompileError, ex);
                w.Error = ex.Message;
                result = null;
                return false;
            }
            try
            {
                // Non-fixed blocks must register the anonymous function with the parent before
                // running; if registration fails, the result is reported as unresolved.
                if (fixedBlock || w.Parent.RedefFunction(anonym))
                {
                    w.SetOutput(null);
                    if (RunFunc != null)
                    {
                        result = RunFunc(w);
                    }
                    else
                    {
                        result = null;
                    }
                    // Registration is removed after a completed run so the anonymous function does
                    // not stay defined in the parent.
                    if (!fixedBlock) w.Parent.UndefFunction(anonym.Name);
                    return true;
                }
                else // result undefined
                {
                    w.Exception = null;
                    w.Error = Variables.VariableMessages.UnresolvedError;
                    result = null;
                    return false;
                }
            }
            catch (LogoRunException lex) // Logo runtime exception
            {
                w.Exception = lex;
                w.Error = lex.Message;
                result = null;
                return false;
            }
            catch (Exception ex)
            {
                w.Exception = new LogoRunException(ParserMessages.RuntimeError, ex); // Internal run exception
                w.Error = ex.Message;
                result = null;
                return false;
            }
        }

        // converion to code

        public string ToCode()
        {
            if (Count > 0)
            {
                DoResults();
                LinkedListNode<object> node = First;
                string item;
                if (node.Value is double)
                    item = ((double)node.Value).ToString(Configuration.NumFormat);
                else
                    item = node.Value.ToString();
                string result = item;
                node = node.Next;
                while (node != null)
                {
                    // No space is inserted after a one-character item that is one of the prefix
                    // characters, so ":" then "x" renders as ":x", while "print" then "3" renders
                    // as "print 3".
                    if (item.Length > 1 || (item[0] != ':' && item[0] != '"' &&
                        item[0] != '(' && item[0] != '[' && item[0] != '{' && item[0] != '#' && item[0] != '$'))
                        result += ' ';
                    if (node.Value is double)
                        item = ((double)node.Value).ToString(Configuration.NumFormat);
                    else
                        item = node.Value.ToString();
                    result += item;
                    node = node.Next;
                }
                return result;
            }
            return string.Empty;
        }

        /// <summary>
        /// Shared by every list, so the nesting limit counts all ToString calls in progress; deeper
        /// than eight levels, including a list that contains itself, renders as "[...]".
        /// </summary>
        static int depth = 0;
        static readonly int depthlimit = 8;

        static string ItemToString(LinkedListNode<object> item)
        {
            if (item.Value != null)
            {
                if (item.Value is double)
                    return ((double)item.Value).ToString(Configuration.NumFormat);
                else
                    return item.Value.ToString();
            }
            return "null";
        }

        public override string ToString()
        {
            if (Count > 0)
            {
                // The counter is decremented on both return paths so that it returns to its
                // earlier value after each call.
                depth++;
                if (depth > depthlimit)
                {
                    depth--;
                    return "[...]";
                }
                DoResults();
                LinkedListNode<object> node = First;
                // Items are separated by single spaces and null items show as "null". Example:
                // items 1.0 and a list of 2.0 and 3.0 render as "[1 [2 3]]" under an invariant
                // number format.
                string result = "[" + ItemToString(node);
                node = node.Next;
                while (node != null)
                {
                    result += " " + ItemToString(node);
                    node = node.Next;
                }
                result += "]";
                depth--;
                return result;
            }
            return "[]";
        }

        public override int GetHashCode()
        {
            // Follows the current rendered text, so the hash changes whenever the contents change;
            // computing it also resolves pending promises through ToCode.
            return ToCode().GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Equality is identity: two distinct lists with the same items are not equal, which
            // stays consistent with the text-based hash.
            return ReferenceEquals(this, obj);
        }

        public static bool operator ==(LogoList l1, LogoList l2)
        {
            return ReferenceEquals(l1, l2);
        }

        public static bool operator !=(LogoList l1, LogoList l2)
        {
            return !(l1 == l2);
        }

        /// <summary>
        /// Applies the task to each element in order and collects the results in a new list; nested
        /// LogoLists are ILogoObjects themselves, so the call fans out through them. Any element
        /// that is not an ILogoObject aborts with LogoRunException.
        /// </summary>
        public object Execute(FunctionTask todo, object[] arguments)
        {
            LogoList result = new LogoList();
            foreach (object item in this)
            {
                ILogoObject lo = item as ILogoObject;
                if (lo != null)
                    result.AddLast(lo.Execute(todo, arguments));
                else
                    throw new LogoRunException(ParserMessages.ExpectedObject, null);
            }
            return result;
        }

        /// <summary>
        /// Runs the action on each element in order; if a later element is not an ILogoObject, the
        /// exception is raised after the earlier elements have already run.
        /// </summary>
        public void Execute(ActionTask todo, object[] arguments)
        {
            foreach (object item in this)
            {
                ILogoObject lo = item as ILogoObject;
                if (lo != null)
                    lo.Execute(todo, arguments);
                else
                    throw new LogoRunException(ParserMessages.ExpectedObject, null);

            }
        }
    }
}
