using System;

namespace Logos
{

    /// <summary>
    /// For value types only. Count, not Capacity, marks the valid entries.
    /// </summary>
    public class SlimValueList<T> where T : struct
    {
        T[] data;  // <- das eigentliche array

        // üblicher Indexer
        public T this[int index]
        {
            get
            {
                // Bounded only by the array length, not by Count.
                return data[index];
            }
            set
            {
                data[index] = value;
            }
        }

        // die zu speichernde Datenanzahl, manchmal kleiner als data.Length!!
        public int Count { get; private set; }

        // verwende diesen anstelle von Length
        public int Capacity { get { return this.data.Length; } }

        // Element hinzufügen, Arraygröße verdoppeln wenn nötig
        public void Add(T item)
        {
            T[] tmp;
            // The array grows right after it fills, so a free slot always remains: with capacity
            // 8, the 8th Add doubles it to 16.
            data[Count++] = item; 
            if (Count == data.Length)
            {
                tmp = new T[2 * data.Length];
                Array.Copy(data, tmp, data.Length);
                data = tmp;
            }
        }

        // entspricht dem Zurücksetzen auf 0, d.h. alle Elemente verwerfen
        public void Clear () {
            // Keeps the array and its old values.
            Count = 0;
        }

        // Konstruktor - iniSize vorsichtshalber auf min 4 setzen!
        public SlimValueList(int iniSize = 8)
        {
            if (iniSize < 4) iniSize = 4;
            Count = 0;
            data = new T[iniSize];
        }
    }
}
