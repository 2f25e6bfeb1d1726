namespace Logos
{

    public sealed class MoveTurnList : SlimValueList<Vector3>
    {
        /// <summary>
        /// Marks "no heading set"; it lies outside [0,360), so it is never mistaken for a real
        /// heading.
        /// </summary>
        public const int HNotUsed = 1000;

        // Betriebszustand
        public ListState State { get; set; }

        // Zielheading, falls später wirksam [0,360)!
        public int Heading { get; set; }

        // Test auf Neuinitialisierung erforderlich wenn Rückgabewert false
        // keine Punkte und kein Heading gesetzt
        public bool IsMultiOp 
        {
            get {
                // False only for a list with at most one point and no heading.
                return (Count > 1 || Heading != HNotUsed);
            }
        }

        // Standardkonstruktor
        public MoveTurnList( ) : base(8) 
        {
            State   = ListState.Ready;
            Heading = HNotUsed; 
        }

        // die Liste wird wieder in den Urzustand versetzt (wiederverwendbar)
        public void Reset()
        {
            State   = ListState.Ready;
            Heading = HNotUsed;
            Clear();
        }

    } // ende MoveTurnList

} // end namespace
