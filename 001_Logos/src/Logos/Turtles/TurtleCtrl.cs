using System.Windows.Threading;


namespace Logos
{
    public delegate void QueueThrEventHandler(object sender, QueueThrEventArgs ev);
    public enum QueueThrMode : byte { Up, Down }
    public delegate void ExecutionDoneEventHandler(TurtleControl sender, ExecutionDoneEventArgs ev);
    public delegate void NameChangedEventHandler(TurtleControl sender, NameChangedEventArgs ev);
    public delegate void TurtleChangedEventHandler(TurtleControl sender, TurtleChangedEventArgs ev);
}
