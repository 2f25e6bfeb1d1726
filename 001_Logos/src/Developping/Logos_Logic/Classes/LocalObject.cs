using System.Linq;
using System.Xml.Serialization;

namespace Logos
{
    /// <summary>
    /// Ease to use class combining Logo functions with C#. It is derived from LogoObject slightly modifying its constructors.
    /// </summary>
    public sealed class LocalObject : LogoObject
    {
        /// <summary>
        /// Both arguments go to the base unchanged, so parent lookup and child registration happen
        /// there.
        /// </summary>
        public LocalObject(TokenQueue scan, Function parent)
            : base(scan, parent)
        {
        }
    }
}
