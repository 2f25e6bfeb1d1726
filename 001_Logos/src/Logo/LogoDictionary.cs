/*
 * Implements a Logo dictionary: a string-keyed map whose keys are lowercased on every read and
 * write through the string indexer, so lookups ignore case, and numeric keys are first turned into
 * text. It also serves as a readable collection. Entries are viewed as two-element key/value
 * arrays in the inner Dictionary's enumeration order, which drives positional access, first/last,
 * ButFirst/ButLast and enumeration. Values may be Promise objects: conversions and printing
 * resolve them through Result, and DoResults writes the results back. Copying is deep with cycle
 * tracking, equality is by reference, and printing stops at a nesting depth counted by one static
 * field shared by all instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Logos.Variables;

namespace Logos
{
    public class LogoDictionary : ILogoRWCollection, IVCloneable
    {
        /// <summary>
        /// Current nesting level of ToString calls. It is static, so nested dictionaries share it,
        /// but so do unrelated instances on any thread.
        /// </summary>
        static int depth = 0;
        static readonly int depthlimit = 8;

        /// <summary>
        /// Keys reach this map already lowercased by the string indexer; ButFirst, ButLast and the
        /// copy constructor copy keys directly from another instance's map.
        /// </summary>
        protected readonly Dictionary<string, object> items;

        #region Index

        /// <summary>
        /// Returns a new [key, value] LogoArray for the entry at a zero-based position, walking the
        /// enumerator from the start each time. For index 2 the loop advances with prev 0, then 1,
        /// and stops at prev 2 on the third entry. The error message shows the index shifted by the
        /// default origin.
        /// </summary>
        public object this[int index]
        {
            get
            {
                int count = 0;
                Dictionary<string, object>.Enumerator en = items.GetEnumerator();
                if (en.MoveNext() && index < items.Count)
                {
                    int prev;
                    do
                    {
                        prev = count;
                        count++;
                    } while (prev < index && en.MoveNext());
                    LogoArray pair = new LogoArray(2, false);
                    pair[0] = en.Current.Key;
                    pair[1] = en.Current.Value;
                    return pair;
                }
                else
                    throw new IndexOutOfRangeException(
                        string.Format(VariableMessages.OutOfRange,
                        index + Configuration.DefOriginValue));
            }
            set
            {
                throw new NotImplementedException("No indexing by int.");
            }
        }

        /// <summary>
        /// Lowercasing the key on both get and set makes "Foo" and "foo" the same entry. A missing
        /// key on read throws KeyNotFoundException, while a write adds the entry or replaces it.
        /// </summary>
        public virtual object this[string key]
        {
            get
            {
                Debug.Assert(key != null);
                object ret;
                if (items.TryGetValue(key.ToLower(), out ret))
                    return ret;
                else
                    throw new KeyNotFoundException(
                        string.Format(VariableMessages.KeyNotFound, key));
            }
            set
            {
                Debug.Assert(key != null);
                items[key.ToLower()] = value;
            }
        }

        /// <summary>
        /// A number becomes a key through its text under Configuration.NumFormat, so a number and
        /// the matching string address the same entry.
        /// </summary>
        public object this[double dindex]
        {
            get { return this[dindex.ToString(Configuration.NumFormat)]; }
            set { this[dindex.ToString(Configuration.NumFormat)] = value; }
        }

        /// <summary>
        /// Only double and string keys are accepted. Any other runtime type, including a boxed int,
        /// raises ArgumentException.
        /// </summary>
        public object this[object obj]
        {
            get
            {
                if (obj is double)
                    return this[(double)obj];
                string sref = obj as string;
                if (sref != null)
                    return this[sref];
                throw new ArgumentException(ParserMessages.ExpectedString);
            }
            set
            {
                if (obj is double)
                    this[(double)obj] = value;
                else
                {
                    string sref = obj as string;
                    if (sref != null)
                        this[sref] = value;
                    else
                        throw new ArgumentException(ParserMessages.ExpectedString);
                }
            }
        }

        /// <summary>
        /// The origin argument is ignored in these three overloads, because keys are not
        /// positional.
        /// </summary>
        public object this[double dindex, int origin]
        {
            get { return this[dindex]; }
            set { this[dindex] = value; }
        }

        public object this[string key, int origin]
        {
            get { return this[key]; }
            set { this[key] = value; }
        }

        public object this[object obj, int origin]
        {
            get { return this[obj]; }
            set { this[obj] = value; }
        }
        #endregion

        public int Count { get { return items.Count; } }

        #region Collection

        public IEnumerator GetEnumerator()
        {
            return new DictEnumerator(this);
        }

        /// <summary>
        /// Enumerates entries as [key, value] pairs while reusing a single LogoArray. Each MoveNext
        /// overwrites that array, so a caller that keeps Current sees it change on the next step.
        /// </summary>
        private class DictEnumerator : IEnumerator
        {
            private Dictionary<string, object>.Enumerator e;
            private readonly LogoDictionary dict;
            private readonly LogoArray current = new LogoArray(2, false);

            public DictEnumerator(LogoDictionary dict)
            {
                this.dict = dict;
                Reset();
            }

            public bool MoveNext()
            {
                bool ret = e.MoveNext();
                if (ret)
                {
                    current[0] = e.Current.Key;
                    current[1] = e.Current.Value;
                }
                return ret;
            }

            public object Current { get { return current; } }

            /// <summary>
            /// Takes a fresh enumerator from the owning dictionary's map. Changing the map's
            /// contents while iterating makes the inner enumerator throw.
            /// </summary>
            public void Reset()
            {
                e = dict.items.GetEnumerator();
            }
        }

        /// <summary>
        /// Exposes the inner map's own enumerator, which yields KeyValuePair entries with no array
        /// wrapping.
        /// </summary>
        public Dictionary<string, object>.Enumerator GetPairEnumerator()
        {
            return items.GetEnumerator();
        }

        /// <summary>
        /// Yields the first [key, value] pair, not the value alone. An empty dictionary throws
        /// NullReferenceException.
        /// </summary>
        public object FirstValue
        {
            get
            {
                IEnumerator en = this.GetEnumerator();
                if (en.MoveNext())
                    return en.Current;
                else
                    throw new NullReferenceException();
            }
        }

        /// <summary>
        /// Runs to the end and returns the shared Current array, which then holds the last pair. If
        /// the dictionary is empty, curr stays null and the getter throws.
        /// </summary>
        public object LastValue
        {
            get
            {
                IEnumerator en = this.GetEnumerator();
                dynamic curr = null;
                while (en.MoveNext())
                    curr = en.Current;
                if (curr != null)
                    return curr;
                else
                    throw new NullReferenceException();
            }
        }

        public ILogoRCollection FirstPut(object item)
        {
            throw new NotSupportedException();
        }

        public ILogoRCollection LastPut(object item)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Copies every entry except the first in enumeration order. The first MoveNext only skips
        /// that entry. An empty source gives an empty result.
        /// </summary>
        public ILogoRCollection ButFirst
        {
            get
            {
                LogoDictionary butfirst = new LogoDictionary(items.Count);
                Dictionary<string, object>.Enumerator en = items.GetEnumerator();
                if (en.MoveNext())
                    while (en.MoveNext())
                        butfirst.items.Add(en.Current.Key, en.Current.Value);
                return butfirst;
            }
        }

        /// <summary>
        /// Keeps one entry in hand and adds it only after another entry is found, so the final one
        /// is never added. With a, b, c, it adds a when it reaches b and b when it reaches c, then
        /// the loop ends and c is dropped.
        /// </summary>
        public ILogoRCollection ButLast
        {
            get
            {
                LogoDictionary butlast = new LogoDictionary(items.Count);
                Dictionary<string, object>.Enumerator en = items.GetEnumerator();
                if (en.MoveNext())
                {
                    KeyValuePair<string, object> current = en.Current;
                    while (en.MoveNext())
                    {
                        butlast.items.Add(current.Key, current.Value);
                        current = en.Current;
                    }
                }
                return butlast;
            }
        }
        #endregion

        /// <summary>
        /// Capacities below 16 are raised to 16, so even ButFirst of a tiny dictionary reserves 16
        /// slots.
        /// </summary>
        public LogoDictionary(int capacity)
        {
            if (capacity < 16)
                capacity = 16;
            items = new Dictionary<string, object>(capacity);
        }

        /// <summary>
        /// Copies the entries into a new map, but values that are references are shared with the
        /// source.
        /// </summary>
        public LogoDictionary(LogoDictionary src)
        {
            items = new Dictionary<string, object>(src.items);
        }

        /// <summary>
        /// Value-type values are copied as they are. Each reference value goes through
        /// Variable.GetValueCopy with the shared refs list. The list is seeded with this
        /// dictionary, so a reference found there is stored unchanged instead of copied again,
        /// whether it points back at this dictionary or was met earlier.
        /// </summary>
        public object GetValueCopy(object context, List<object> refs = null)
        {
            LogoDictionary value = new LogoDictionary(items.Count);
            foreach (KeyValuePair<string, object> pair in items)
            {
                dynamic pval = pair.Value;
                if (!pval.GetType().IsClass)
                {
                    value[pair.Key] = pval;
                }
                else
                {
                    if (refs == null)
                    {
                        refs = new List<object>();
                        refs.Add(this);
                    }
                    // Avoid endless loop.
                    bool refFound = false;
                    foreach (object r in refs)
                        if (object.ReferenceEquals(pval, r))
                        {
                            refFound = true;
                            break;
                        }
                    if (!refFound)
                    {
                        refs.Add(pval);
                        value[pair.Key] = Variable.GetValueCopy(pval, context, refs);
                    }
                    else
                    {
                        value[pair.Key] = pval;
                    }
                }
            }
            return value;
        }

        #region Conversions
        /// <summary>
        /// Zero-based position over the values, with no origin adjustment. A null value at that
        /// position raises IndexOutOfRangeException. A Promise is resolved first, then a double is
        /// returned as it is, or a string is parsed with NumFormat. Anything else raises
        /// ArithmeticException quoting the value.
        /// </summary>
        public double ItemAsDouble(int index)
        {
            int count = 0;
            IEnumerator en = items.Values.GetEnumerator();
            while (en.MoveNext() && count < index)
                count++;
            dynamic curr = en.Current;
            if (curr == null)
                throw new IndexOutOfRangeException();
            Promise prom = curr as Promise;
            if (prom != null)
                curr = prom.Result();
            if (curr is double)
                return curr;
            else
            {
                double returnCheck = 0;
                string str = curr as string; // null if not string
                if (str != null && double.TryParse(
                        str, NumberStyles.Float,
                        Configuration.NumFormat, out returnCheck))
                    return returnCheck;
                else
                    throw new ArithmeticException(
                        "\"" + curr.ToString() + "\": " + ParserMessages.ExpectedNumEquivalent);
            }
        }

        /// <summary>
        /// Converts every value in enumeration order by the same rules as ItemAsDouble, so the
        /// array index matches the pair position. The first value that cannot be converted throws,
        /// and no partial array is returned.
        /// </summary>
        public double[] ToVector()
        {
            int count = 0;
            double[] value = new double[this.Count];
            foreach (KeyValuePair<string, object> pair in items)
            {
                dynamic val = pair.Value;
                Promise prom = val as Promise;
                if (prom != null)
                    val = prom.Result();
                if (val is double)
                    value[count] = val;
                else
                {
                    double returnCheck = 0;
                    string str = val as string;
                    // TryParse doesn't throw exceptions.
                    if (str != null && double.TryParse(str, NumberStyles.Float, Configuration.NumFormat, out returnCheck))
                        value[count] = returnCheck;
                    else
                        throw new ArithmeticException(
                            "\"" + val.ToString() + "\": " + ParserMessages.ExpectedNumEquivalent);
                }
                count++;
            }
            return value;
        }
        #endregion

        /// <summary>
        /// Replaces each Promise with its Result in place. The loop walks a snapshot list of the
        /// entries so that writing to items does not disturb the enumeration.
        /// </summary>
        public void DoResults()
        {
            foreach (KeyValuePair<string, object> pair in new List<KeyValuePair<string, object>>(items))
            {
                Promise prom = pair.Value as Promise;
                if (prom != null)
                    this.items[pair.Key] = prom.Result();
            }
        }

        /// <summary>
        /// Reflection handle to the capacity constructor, looked up once when the type is
        /// initialised.
        /// </summary>
        public static readonly ConstructorInfo c_int =
            typeof(LogoDictionary).GetConstructor(
            new Type[] { typeof(int) });

        #region Equality
        /// <summary>
        /// The hash is built from the printed form. It therefore follows the current contents, and
        /// computing it resolves any pending promises through ToString.
        /// </summary>
        public override int GetHashCode()
        {
            return this.ToString().GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return object.ReferenceEquals(this, obj);
        }

        /// <summary>
        /// Two dictionaries compare equal only when they are the same instance, whatever their
        /// contents.
        /// </summary>
        public static bool operator ==(LogoDictionary d1, LogoDictionary d2)
        {
            return object.ReferenceEquals(d1, d2);
        }

        public static bool operator !=(LogoDictionary d1, LogoDictionary d2)
        {
            return !(d1 == d2);
        }
        #endregion

        /// <summary>
        /// Prints entries as [{key value} {key value}], so key x with value "hi" gives "[{x hi}]".
        /// Doubles are printed with NumFormat and other values with their own ToString.
        /// </summary>
        public override string ToString()
        {
            if (items.Count > 0)
            {
                depth++;
                // Once nesting goes past depthlimit, "[...]" is printed in place of the contents.
                // This keeps a dictionary that contains itself from recursing without end. The
                // counter is stepped back before returning.
                if (depth > depthlimit)
                {
                    depth--;
                    return "[...]";
                }
                DoResults(); // Sets all promises
                string str = "[";
                foreach (KeyValuePair<string, object> pair in items)
                {
                    str += '{' + pair.Key + ' ';
                    if (pair.Value is double)
                        str += ((double)pair.Value).ToString(Configuration.NumFormat);
                    else
                        str += pair.Value.ToString();
                    str += "} ";
                }
                // Trims the space that follows the last entry before closing the bracket.
                str = str.TrimEnd(' ') + "]";
                depth--;
                return str;
            }
            else
                return "[]";
        }
    }
}
