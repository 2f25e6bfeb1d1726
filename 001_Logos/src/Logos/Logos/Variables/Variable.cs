/*
 * Variable pairs a name with a value of any type and gives that value copying and loose cross-type
 * equality. GetValueCopy returns null, value types and strings as they are, asks IVCloneable
 * values to copy themselves with the given context and refs, and throws for any other type. The
 * equality operators and Equals compare only the Values through DynamicEqual, which matches a
 * string against a double or bool by text. The static reflection handles at the end expose a
 * constructor and GetValueCopy so they can be called without looking them up each time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Logos
{
    public sealed class Variable : NamedObject
    {
        /// <summary>
        /// context and refs are used only when the value is IVCloneable; the other cases ignore
        /// them.
        /// </summary>
        public static object GetValueCopy(object value, object context = null,
            List<object> refs = null)
        {
            if (value == null)
                return null;
            if (value.GetType().IsValueType)
                return value;
            if (value is string)
                return value;
            if (value is IVCloneable)
                return (value as IVCloneable).GetValueCopy(context, refs);
            // Any reference type that is neither a string nor IVCloneable reaches here, for
            // example a list or an array.
            throw new NotImplementedException
                (string.Format(Variables.VariableMessages.TypeNotClonable, value.ToString()));
        }

        public object Value { get; set; }
        
        public Variable(string name, object valueTurtle) : base(name)
        {                        
            Value = valueTurtle;
        }

        public Variable(string name, int hash, object valueTurtle) : base(name, hash)
        {            
            Value = valueTurtle;
        }        

        public Variable(string name) : base(name)
        {
            Value = null;
        }

        public Variable(string name, int hash) : base(name, hash)
        {
            Value = null;
        }

        public Variable(string name, string valueString) : base(name)
        {
            Value = valueString;
        }

        public Variable(string name, int hash, string valueString) : base(name, hash)
        {
            Value = valueString;
        }

        public Variable(string name, double valueDouble) : base(name)
        {
            Value = valueDouble;
        }

        public Variable(string name, int hash, double valueDouble) : base(name, hash)
        {
            Value = valueDouble;
        }

        public Variable(string name, bool valueBool) : base(name)
        {
            Value = valueBool;
        }

        public Variable(string name, int hash, bool valueBool) : base(name, hash)
        {
            Value = valueBool;
        }
        
        /// <summary>
        /// Keeps Name and Hash and copies the value without a context, so an unclonable source
        /// value makes this constructor throw.
        /// </summary>
        public Variable(Variable src) : base(src.Name, src.Hash)
        {
            Value = GetValueCopy(src.Value);
        }

        public static bool DynamicEqual(dynamic v1, dynamic v2)
        {
            if (object.ReferenceEquals(v1, null))
                return object.ReferenceEquals(v2, null);
            if (object.ReferenceEquals(v2, null))
                return object.ReferenceEquals(v1, null);
            // For two boxed doubles, dynamic binding picks numeric ==; for the same reference type
            // without an overloaded operator it compares references.
            if (v1.GetType() == v2.GetType()) // If the dynamic runtime types are the same, there's no need to convert anything. Just use the equality operator
                return v1 == v2;
            // When v2 is a string but v1 is neither double nor bool, control falls to the next
            // check and ends at false.
            if (v2 is string) // OK, different dynamic types. One of the values is a string, which is the problematic type(true == "True"? sure, but "True" == "1"? why not...)
                if (v1 is double)
                    return (v2 as string) == ((double)v1).ToString(Configuration.NumFormat); // Convert double to string
                else if (v1 is bool)
                    return (v2 as string).ToLower() == v1.ToString().ToLower(); // Convert bool to string, case insensitive
            if (v1 is string)
                if (v2 is double)
                    return (v1 as string) == ((double)v2).ToString(Configuration.NumFormat); // The same as before, but with operands ordered the other way around
                else if (v2 is bool)
                    return (v1 as string).ToLower() == v2.ToString().ToLower();
            // A double against a bool, for instance, is always unequal.
            return false; // All other type combinations are invalid
        }
        
        public static bool operator ==(Variable v1, Variable v2)
        {
            if (object.ReferenceEquals(v1, null))
                return object.ReferenceEquals(v2, null);
            if (object.ReferenceEquals(v2, null))
                return object.ReferenceEquals(v1, null);
            // Names are not compared: variables with different names but equal values are ==.
            return DynamicEqual(v1.Value, v2.Value);
        }

        public static bool operator !=(Variable v1, Variable v2)
        {
            return !(v1 == v2);
        }
        
        /// <summary>
        /// The hash is the Hash passed to or computed by the base at construction, so changing
        /// Value does not change it.
        /// </summary>
        public override int GetHashCode()
        {
            return Hash;
        }

        public override bool Equals(object obj)
        {
            var v = obj as Variable;
            // A null or non-Variable obj makes the is check false, so v.Value is never read when v
            // is null.
            return obj is Variable && DynamicEqual(Value, v.Value);
        }

        public override string ToString()
        {
            // An unset variable x shows as "x (undefined)".
            return Value != null ? (Name + " = " + Value.ToString()) : (Name + " (undefined)");
        }

        /// <summary>
        /// The (string, int, object) signature resolves to the constructor taking valueTurtle, not
        /// the string, double or bool overloads.
        /// </summary>
        public readonly static ConstructorInfo c_Variable_str_int_o = typeof(Variable).GetConstructor(new[] { typeof(string), typeof(int), typeof(object) });
        public readonly static MethodInfo m_GetValueCopy = typeof(Variable).GetMethod("GetValueCopy", new[] { typeof(object), typeof(object), typeof(List<object>) });
    }
}
