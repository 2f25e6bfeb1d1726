/*
 * Copies a value; TurtleControl returns itself instead of copying.
 */
using System.Collections.Generic;

namespace Logos
{
    public interface IVCloneable
    {
        object GetValueCopy(object context, List<object> refs);
    }
}
