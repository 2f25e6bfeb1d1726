/*
 * Defines the value-change handlers and their arguments. A single change carries a name and a
 * value. The list form pairs each change with the object that set it. INamed exposes a name
 * together with an integer hash.
 */
using System.Collections.Generic;


namespace Logos
{
    /// <summary>
    /// The handler gets all the changes in one call, each one still tied to its setter.
    /// </summary>
    public delegate void ValueChangeEventHandler(object sender, List<SetterValue> evList);
    public delegate void SingleValueChangeEventHandler(object sender, ValueChangeEventArgs e);

    public interface INamed
    {
        string Name { get; }
        int Hash { get; }
    }

    public sealed class ValueChangeEventArgs : System.EventArgs
    {
        public string Name { get; private set; }
        public object Value { get; private set; }
        public ValueChangeEventArgs(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }

    public sealed class SetterValue
    {
        public object Setter { get; private set; }
        public ValueChangeEventArgs E { get; private set; }
        public SetterValue(object setter, ValueChangeEventArgs e)
        {
            Setter = setter;
            E = e;
        }
    }
}
