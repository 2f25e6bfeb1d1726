/*
 * Carries a direction mode and a count to event handlers; both are set only by the constructor.
 */
using System;

namespace Logos
{
    public sealed class QueueThrEventArgs : EventArgs
    {
        public QueueThrMode Direction { get; private set; }
        public int Count { get; private set; }
        public QueueThrEventArgs(QueueThrMode mode, int c)
        {
            Direction = mode;
            Count = c;
        }
    }
}
