using System.Collections.Generic;


namespace Logos
{
    public delegate void ValueChangeEventHandler(object sender, List<SetterValue> evList);
    public delegate void SingleValueChangeEventHandler(object sender, ValueChangeEventArgs e);

    public interface INamed
    {
        string Name { get; }
        int Hash { get; }
    }
}
