/*
 * Implements a fixed-length Logo array that stores items as objects at zero-based positions while
 * showing origin-based positions in messages. Indexers accept an int, a whole-number double, a
 * numeric string or a boxed value, and each form narrows to the int indexer, which rewrites range
 * errors into origin-based messages. FirstPut, LastPut, ButFirst and ButLast leave the array
 * unchanged and return resized copies. Items may hold Promise objects, which ItemAsDouble,
 * ToVector, DoResults and ToString replace in place with their results. ParseArray builds arrays
 * from tokens, and GetValueCopy deep-copies while tracking references already seen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

using Microsoft.CSharp.RuntimeBinder;

namespace Logos {//NOTE: arrays are "0"-Indexed internally, and "Origin"-Indexed in interfaces
    /// <summary>
    /// Fixed-size array whose length is set at construction; only item slots can change afterwards.
    /// </summary>
    public sealed class LogoArray : ILogoRWCollection
    {
        #region Basic Stuff
        /// <summary>
        /// Zero-based storage; every indexer and protocol member reads and writes through this
        /// field.
        /// </summary>
        private readonly object[] items;

        /// <summary>
        /// Raw zero-based access; a bad index is rethrown with the index shifted by DefOriginValue,
        /// so with origin 1 a failed read at 5 reports 6.
        /// </summary>
        public object this[int index] {
            get {try {return items[index];}
                 catch (IndexOutOfRangeException) {
                      throw new IndexOutOfRangeException(
                                String.Format(Variables.VariableMessages.OutOfRange, index + Configuration.DefOriginValue)
                                );
                 }
            }

            set {try {items[index] = value;}
                 catch (IndexOutOfRangeException) {
                      throw new IndexOutOfRangeException(
                                String.Format(Variables.VariableMessages.OutOfRange, index + Configuration.DefOriginValue)
                                );
                 }
            }
        }

        /// <summary>
        /// Accepts only whole numbers: 2.0 truncates to 2 with no remainder and reads slot 2, while
        /// 2.5 leaves 0.5 and throws ArgumentException.
        /// </summary>
        public object this[double dindex] {
            get {
                int index = (int)dindex;
                if (dindex - index == 0d)
                    return this[index];
                throw new ArgumentException(String.Format(ParserMessages.ExpectedInteger1, dindex.ToString(Configuration.NumFormat)));
            }

            set {
                int d = (int)dindex;
                if (dindex - d == 0d)
                    this[d] = value;
                else throw new ArgumentException(String.Format(ParserMessages.ExpectedInteger1, dindex.ToString(Configuration.NumFormat)));
            }
        }

        /// <summary>
        /// Parses the key as a double using Configuration.NumFormat, then applies the whole-number
        /// check of the double indexer, so "3" reaches slot 3.
        /// </summary>
        public object this[string key] {
            get {
                double d;
                if (Double.TryParse(key, System.Globalization.NumberStyles.Float, Configuration.NumFormat, out d))
                      return this[d];
                else throw new ArgumentException(ParserMessages.ExpectedNumEquivalent);
            }

            set {
                double d;
                if (Double.TryParse(key, System.Globalization.NumberStyles.Float, Configuration.NumFormat, out d))
                      this[d] = value;
                else throw new ArgumentException(ParserMessages.ExpectedNumEquivalent);
            }
        }

        /// <summary>
        /// Only a boxed double or a string is accepted; a boxed int fails the double? test and is
        /// not a string, so it throws ArgumentException.
        /// </summary>
        public object this[object obj] {
            get {
                double? dobj = obj as double?;
                if (dobj.HasValue)
                    return this[dobj.Value];
                string str = obj as string;
                if (str != null)
                    return this[str];
                throw new ArgumentException(ParserMessages.ExpectedNumEquivalent);
            }

            set {
                double? dobj = obj as double?;
                if (dobj.HasValue)
                    this[dobj.Value] = value;
                else {
                    string str = obj as string;
                    if (str != null)
                        this[str] = value;
                    else throw new ArgumentException(ParserMessages.ExpectedNumEquivalent);
                }
            }
        }

        /// <summary>
        /// Converts an origin-based position to storage by subtracting origin, so with origin 1 the
        /// position 1 reads items[0].
        /// </summary>
        public object this[double dindex, int origin] {
            get {
                int index = (int)dindex;
                if (dindex - index == 0d)
                    return this[index-origin];
                throw new ArgumentException(String.Format(ParserMessages.ExpectedInteger1, dindex));
            }

            set {
                int d = (int)dindex;
                if (dindex - d == 0d)
                    this[d-origin] = value;
                else throw new ArgumentException(String.Format(ParserMessages.ExpectedInteger1, dindex));
            }
        }

        /// <summary>
        /// String form of the origin-based indexer, parsed the same way as the single-argument
        /// string indexer.
        /// </summary>
        public object this[string key, int origin] {
            get {
                double d;
                if (Double.TryParse(key, System.Globalization.NumberStyles.Float, Configuration.NumFormat, out d))
                      return this[d, origin];
                else throw new ArgumentException(ParserMessages.ExpectedNumEquivalent);
            }

            set {
                double d;
                if (Double.TryParse(key, System.Globalization.NumberStyles.Float, Configuration.NumFormat, out d))
                      this[d, origin] = value;
                else throw new ArgumentException(ParserMessages.ExpectedNumEquivalent);
            }
        }

        /// <summary>
        /// Same double-or-string dispatch as the single-argument object indexer, but it keeps the
        /// origin.
        /// </summary>
        public object this[object obj, int origin] {
            get {
                double? dobj = obj as double?;
                if (dobj.HasValue)
                    return this[dobj.Value, origin];
                string str = obj as string;
                if (str != null)
                    return this[str, origin];
                throw new ArgumentException(ParserMessages.ExpectedNumEquivalent);
            }

            set {
                double? dobj = obj as double?;
                if (dobj.HasValue)
                    this[dobj.Value, origin] = value;
                else {
                    string str = obj as string;
                    if (str != null)
                        this[str, origin] = value;
                    else throw new ArgumentException(ParserMessages.ExpectedNumEquivalent);
                }
            }
        }

        public int Count {
            get {return items.Length;}
        }

        public IEnumerator GetEnumerator() { return new ArrayEnumerator(this); }

        /// <summary>
        /// Walks the storage array captured at construction; count holds the last valid position,
        /// so MoveNext advances until position reaches Length - 1.
        /// </summary>
        private class ArrayEnumerator : IEnumerator
        {
            private readonly int count;
            private readonly object[] array;
            private int position = -1;

            public ArrayEnumerator(LogoArray array)
            {
                this.array = array.items;
                count = this.array.Length-1;
            }

            public bool MoveNext()
            {
                // For an empty array count is -1 and position starts at -1, so the first MoveNext
                // returns false.
                if (position < count) {
                    position++;
                    return true;
                }
                return false;
            }

            public object Current {
                get {return array[position];}
            }

            public void Reset() { position = -1; }
        }
        #endregion

        #region Collection Protocol
        /// <summary>
        /// Reads storage directly, so an empty array throws a plain IndexOutOfRangeException
        /// without the origin-based message.
        /// </summary>
        public object FirstValue {
            get {return items[0];}
        }

        public object LastValue {
            get {return items[items.Length - 1];}
        }

        /// <summary>
        /// Builds a new array one slot longer, copies the old items into slots 1..Count and puts
        /// the new item in slot 0, so {1 2} becomes {item 1 2}.
        /// </summary>
        public ILogoRCollection FirstPut(object item)
        {
            LogoArray larr = new LogoArray(Count + 1);
            System.Array.Copy(items, 0, larr.items, 1, Count);
            larr[0] = item;
            return larr;
        }

        /// <summary>
        /// Copies the items into the front of a longer array and writes the new item into the extra
        /// last slot at index Count.
        /// </summary>
        public ILogoRCollection LastPut(object item)
        {
            LogoArray larr = new LogoArray(Count + 1);
            System.Array.Copy(items, larr.items, Count);
            larr[Count] = item;
            return larr;
        }

        /// <summary>
        /// Needs at least one item; with none, len is -1 and constructing the new array throws.
        /// </summary>
        public ILogoRCollection ButFirst {
            get {
                int len = items.Length - 1;
                LogoArray larr = new LogoArray(len, false);
                System.Array.Copy(items, 1, larr.items, 0, len);
                return larr;
            }
        }

        /// <summary>
        /// Copies all but the last slot; like ButFirst it needs a non-empty array.
        /// </summary>
        public ILogoRCollection ButLast {
            get {
                int len = items.Length - 1;
                LogoArray larr = new LogoArray(len, false);
                System.Array.Copy(items, 0, larr.items, 0, len);
                return larr;
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// With init true every slot starts as 0d, so a new Logo array reads as zeros; callers pass
        /// false when they overwrite every slot right away.
        /// </summary>
        public LogoArray(int size, bool init = true)
        {
            items = new object[size];
            if (init) {
                for (int i = 0; i < size; i++)
                    items[i] = 0d;
            }
        }

        public LogoArray(double x, double y) { items = new object[] {x, y}; }

        public LogoArray(double x, double y, double z)
        {
            items = new object[] {x, y, z};
        }

        public LogoArray(double x, double y, double z, double t)
        {
            items = new object[4];
            items[0] = x;
            items[1] = y;
            items[2] = z;
            items[3] = t;
        }

        /// <summary>
        /// Array.Copy boxes each double into an object slot.
        /// </summary>
        public LogoArray(double[] src)
        {
            items = new object[src.Length];
            System.Array.Copy(src, items, src.Length);
        }

        public LogoArray(object[] src)
        {
            items = new object[src.Length];
            System.Array.Copy(src, items, src.Length);
        }
        #endregion

        /// <summary>
        /// Sizes storage from src.Count and then fills it by enumeration, so src must yield exactly
        /// Count items.
        /// </summary>
        public LogoArray(ILogoRCollection src)
        {
            int i = 0;
            items = new object[src.Count];
            foreach (var item in src)
                items[i++] = item;
        }

        #region Data Methods and Operators
        /// <summary>
        /// Deep-copies items: null and value-type items are copied directly, class items go through
        /// Variable.GetValueCopy, and refs is shared down the recursion.
        /// </summary>
        public object GetValueCopy(object context, List<object> refs = null)
        {
            LogoArray res = new LogoArray(items.Length, false);
            for (int i = 0; i < items.Length; i++) {
                dynamic item = items[i];
                if ((object)item == null || !item.GetType().IsClass)
                    res[i] = item;
                else {
                    // The first class item seeds refs with this array, so a nested reference back
                    // to it is detected.
                    if (refs == null) {
                        refs = new List<object>();
                        refs.Add(this);
                    }
                    bool referenced = false;
                    foreach (object obj in refs) {
                        if (object.ReferenceEquals(item, obj)) {
                            referenced = true;
                            break;
                        }
                    }
                    // An item already in refs keeps the same reference in the copy instead of
                    // being copied again; an array holding itself therefore keeps pointing at the
                    // original.
                    if (!referenced) {
                        refs.Add(item);
                        res[i] = Variable.GetValueCopy(item, context, refs);
                    }
                    else res[i] = item;
                }
            }

            return res;
        }

        /// <summary>
        /// Returns the item at a zero-based index as a double, resolving a Promise first and
        /// accepting numeric strings parsed with NumFormat.
        /// </summary>
        public double ItemAsDouble(int index)
        {
            object item = items[index];
            {
                Promise p = item as Promise;
                if (p != null) {
                    item = p.Result();
                    // Writes the resolved value back so later reads of this slot do not wait on
                    // the Promise again.
                    this[index] = item;
                }
            }

            if (item is double)
                return (double)item;
            else {
                double d = 0d;
                string str = item as string;
                if (str != null
                    && Double.TryParse(str,
                                       System.Globalization.NumberStyles.Float,
                                       Configuration.NumFormat,
                                       out d))
                    return d;
                else throw new ArithmeticException("\"" + item.ToString() + "\": "
                                                   + ParserMessages.ExpectedNumEquivalent);
            }
        }

        /// <summary>
        /// Same per-item conversion as ItemAsDouble applied to every slot; the first item that
        /// cannot be converted throws, with earlier Promise slots already resolved in place.
        /// </summary>
        public double[] ToVector()
        {
            double[] res = new double[Count];
            for (int i = 0; i < items.Length; i++) {
                object item = items[i];
                {
                    Promise p = item as Promise;
                    if (p != null) {
                        item = p.Result();
                        this[i] = item;
                    }
                }

                if (item is double)
                    res[i] = (double)item;
                else {
                    double d = 0d;
                    string str = item as string;
                    if (str != null
                        && Double.TryParse(str,
                                           System.Globalization.NumberStyles.Float,
                                           Configuration.NumFormat,
                                           out d))
                        res[i] = d;
                    else throw new ArithmeticException("\"" + item.ToString() + "\": "
                                                       + ParserMessages.ExpectedNumEquivalent);
                }
            }
            return res;
        }

        /// <summary>
        /// Replaces every Promise slot with its result; ToString calls this before printing.
        /// </summary>
        public void DoResults()
        {
            for (int i = 0; i < items.Length; i++) {
                Promise p = items[i] as Promise;
                if (p != null)
                    items[i] = p.Result();
            }
        }

        /// <summary>
        /// Reads tokens up to the closing "}" and returns the items as an array, or null on any
        /// unexpected token; the opening "{" has already been consumed, as the recursive call for
        /// nested "{" shows.
        /// </summary>
        public static LogoArray ParseArray(TokenQueue scan)
        {
            List<object> items = new List<object>();
            bool ok = false;
            double d;
            // The loop also ends if the queue runs out, in which case the items gathered so far
            // are returned.
            while (scan.Count > 0 && !ok) {
                scan.BufferFront();
                switch (scan.Buffer.Class) {
                case Token.TClass.String:
                    // String tokens become doubles when they parse, then true or false by keyword,
                    // and otherwise stay as their text.
                    if (double.TryParse(scan.Buffer.Code,
                                        System.Globalization.NumberStyles.Float,
                                        Configuration.NumFormat,
                                        out d))

                        items.Add(d);
                    else if (scan.Buffer.CodeLower == Keywords.TRUE)
                        items.Add(true);
                    else if (scan.Buffer.CodeLower == Keywords.FALSE)
                        items.Add(false);
                    else
                        items.Add(scan.Buffer.Code);
                    break;
                case Token.TClass.Symbol:
                    switch (scan.Buffer.CodeLower) {
                    case "{":
                        // A failure anywhere inside a nested array or list makes this whole parse
                        // return null.
                        LogoArray tmpa = ParseArray(scan);
                        if (tmpa != null)
                            items.Add(tmpa);
                        else return null;
                        break;
                    case "[":
                        LogoList tmpl = LogoList.ParseList(scan);
                        if (tmpl != null)
                            items.Add(tmpl);
                        else return null;
                        break;
                    case "}":
                        ok = true;
                        break;
                    default:
                        return null;
                    }
                    break;
                case Token.TClass.Newline:
                    // Newlines inside braces are skipped only when
                    // Configuration.AcceptNewlineInBrackets is set.
                    if (!Configuration.AcceptNewlineInBrackets)
                        return null;
                    break;
                default:
                    return null;
                }
            }

            // The gathered items are copied into an array of the exact size without zero-filling,
            // since every slot is written.
            LogoArray arr = new LogoArray(items.Count, false);
            for (int i = 0; i < items.Count; i++)
                arr[i] = items[i];
            return arr;
        }

        /// <summary>
        /// Sends the task to each item, which must be an ILogoObject, and collects the results in
        /// the same order; the first item that is not one throws and the partial results are
        /// dropped.
        /// </summary>
        public object Execute(FunctionTask todo, object[] arguments)
        {
            LogoArray res = new LogoArray(items.Length, false);
            for (int i = 0; i < items.Length; i++) {
                ILogoObject obj = items[i] as ILogoObject;
                if (obj != null)
                    res[i] = obj.Execute(todo, arguments);
                else throw new LogoRunException(ParserMessages.ExpectedObject, null);
            }
            return res;
        }

        /// <summary>
        /// Acts on items in order; items before a non-object item have already run when the
        /// exception is raised.
        /// </summary>
        public void Execute(ActionTask todo, object[] arguments)
        {
            for (int i = 0; i < items.Length; i++) {
                ILogoObject obj = items[i] as ILogoObject;
                if (obj != null)
                    obj.Execute(todo, arguments);
                else throw new LogoRunException(ParserMessages.ExpectedObject, null);
            }
        }

        /// <summary>
        /// The hash comes from the printed form, so building it also resolves any Promise items
        /// through ToString.
        /// </summary>
        public override int GetHashCode() { return ToString().GetHashCode(); }

        //NOTE: maybe this is too strict
        public override bool Equals(object obj)
        { return object.ReferenceEquals(this, obj); }

        /// <summary>
        /// Equality is by identity, so two arrays with the same contents still compare unequal.
        /// </summary>
        public static bool operator== (LogoArray a1, LogoArray a2)
        { return object.ReferenceEquals(a1, a2); }

        public static bool operator!= (LogoArray a1, LogoArray a2) { return !(a1 == a2); }

        /// <summary>
        /// Per-thread count of nested ToString calls, so printing on one thread does not affect
        /// another.
        /// </summary>
        [ThreadStatic]
        private static int depth = 0;
        /// <summary>
        /// Nesting beyond this many levels prints as "{...}", which also ends printing of an array
        /// that contains itself.
        /// </summary>
        private static readonly int depthlimit = 8;

        /// <summary>
        /// Formats doubles with NumFormat so printed numbers match the format ParserMessages and
        /// parsing use elsewhere in this class.
        /// </summary>
        private static string ItemToString(object item)
        {
            if (item != null) {
                if (item is double) {
                    return ((double)item).ToString(Configuration.NumFormat);
                } else {
                    return item.ToString();
                }
            }
            else return "null";
        }

        /// <summary>
        /// Prints items separated by spaces inside braces; nested arrays recurse through
        /// ItemToString, raising depth by one per level.
        /// </summary>
        public override string ToString()
        {
            if (items.Length > 0) {
                depth++;
                // At the ninth nested level the counter is lowered again before returning, so the
                // caller's own decrement stays balanced.
                if (depth > depthlimit) {
                    depth--;
                    return "{...}";
                }

                DoResults();
                string res = "{" + ItemToString(items[0]);
                for (int i = 1; i < items.Length; i++)
                    res += " " + ItemToString(items[i]);
                res += "}";
                depth--;
                return res;
            }
            return "{}";
        }
        #endregion

        #region Constructors for Compiling
        /// <summary>
        /// Cached reflection handles to the four-double and object[] constructors, kept for code
        /// that creates arrays when compiling.
        /// </summary>
        public static readonly ConstructorInfo c_Double4 =
            typeof(LogoArray).GetConstructor(new Type[] {typeof(double), typeof(double), typeof(double), typeof(double)});

        public static readonly ConstructorInfo c_objArray =
            typeof(LogoArray).GetConstructor(new Type[] {typeof(object[])});
        #endregion
    }
}
