/*
 * Defines a read-only Logo collection with many index forms: int, double, string key and object,
 * each of the last three also with an origin. It also gives first and last values, a numeric
 * vector, and FirstPut, LastPut, ButFirst and ButLast, which all yield collections. Being
 * IEnumerable, the collection lets TurtleControl walk the turtles passed to ASK or INVOKE. The
 * read-write interface adds setters to the same indexers.
 */
using System.Collections;
using System.Collections.Generic;

namespace Logos
{
    public interface ILogoRCollection: IVCloneable, IEnumerable
    {
        int Count { get; }
        object this[int index] { get; }
        object this[double dindex] { get; }
        object this[string key] { get; }
        object this[object obj] { get; }
        object this[double dindex, int origin] { get; }
        object this[string key, int origin] { get; }
        object this[object obj, int origin] { get; }
        object FirstValue { get; }
        object LastValue { get; }
        double ItemAsDouble(int index);
        double[] ToVector();
        ILogoRCollection FirstPut(object item);
        ILogoRCollection LastPut(object item);
        ILogoRCollection ButFirst { get; }
        ILogoRCollection ButLast { get; }
        void DoResults();
    }
    public interface ILogoRWCollection : ILogoRCollection
    {
        /// <summary>
        /// These redeclare the inherited indexers with setters. They hide the read-only versions
        /// that have the same signatures.
        /// </summary>
        object this[int index] { get; set; }
        object this[double dindex] { get; set; }
        object this[string key] { get; set; }
        object this[object obj] { get; set; }
        object this[double dindex, int origin] { get; set; }
        object this[string key, int origin] { get; set; }
        object this[object obj, int origin] { get; set; }
    }
}
