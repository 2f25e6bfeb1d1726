/*
 * Runs queued tasks one by one, oldest first, on a single background thread that the constructor
 * starts, and raises QueueThreshold when the backlog crosses set bounds. QueueTask and Run share
 * the linked list, the thrUp flag and the disposed flag, always under a lock on the list; the list
 * is also the monitor used to wake the thread. The Up event fires on the queuing thread and Down
 * on the scheduler thread, both raised after the lock is released so no handler runs while holding
 * it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Logos
{
    /// <summary>
    /// Runs the tasks of one turtle (image layer) one at a time in FIFO order on a thread of its own.
    /// Reports with QueueThreshold when the queue grows to the upper threshold (Up)
    /// and when it shrinks back to the lower threshold (Down).
    /// </summary>
    public sealed class TurtleTaskScheduler : TaskScheduler, IDisposable
    {
        private readonly LinkedList<Task> tasks = new LinkedList<Task>();
        private readonly Thread thread;
        private readonly int upperThr;
        private readonly int lowerThr;
        /// <summary>
        /// thrUp makes the two events alternate: with upperThr 10 and lowerThr 2, the tenth pending
        /// task raises Up once, and no further Up comes until a dequeue leaves 2 pending and raises
        /// Down.
        /// </summary>
        private bool thrUp = false;
        private bool disposed = false;

        public event QueueThrEventHandler QueueThreshold;

        public TurtleTaskScheduler(int upperThr, int lowerThr)
        {
            this.upperThr = upperThr;
            this.lowerThr = lowerThr;
            thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Name = "TurtleTaskScheduler";
            thread.Start();
        }

        public override int MaximumConcurrencyLevel { get { return 1; } }

        protected override void QueueTask(Task task)
        {
            QueueThrEventArgs ev = null;
            lock (tasks)
            {
                if (disposed) throw new ObjectDisposedException(GetType().Name);
                tasks.AddLast(task);
                if (!thrUp && tasks.Count >= upperThr)
                {
                    thrUp = true;
                    ev = new QueueThrEventArgs(QueueThrMode.Up, tasks.Count);
                }
                // Wakes the Run loop if it is waiting on an empty queue.
                Monitor.Pulse(tasks);
            }
            if (ev != null) OnQueueThreshold(ev);
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            // Inlining is allowed only on the scheduler's own thread, so no task runs beside the
            // one the loop is executing.
            if (Thread.CurrentThread != thread) return false;
            if (taskWasPreviouslyQueued && !TryDequeue(task)) return false;
            return TryExecuteTask(task);
        }

        protected override bool TryDequeue(Task task)
        {
            lock (tasks) return tasks.Remove(task);
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            lock (tasks) return new List<Task>(tasks);
        }

        private void Run()
        {
            while (true)
            {
                Task task;
                QueueThrEventArgs ev = null;
                lock (tasks)
                {
                    while (tasks.Count == 0)
                    {
                        // disposed is checked only once the queue is empty, so tasks queued before
                        // Dispose still run.
                        if (disposed) return;
                        Monitor.Wait(tasks);
                    }
                    task = tasks.First.Value;
                    tasks.RemoveFirst();
                    if (thrUp && tasks.Count <= lowerThr)
                    {
                        thrUp = false;
                        ev = new QueueThrEventArgs(QueueThrMode.Down, tasks.Count);
                    }
                }
                if (ev != null) OnQueueThreshold(ev);
                // Down is reported before the dequeued task runs.
                TryExecuteTask(task);
            }
        }

        private void OnQueueThreshold(QueueThrEventArgs ev)
        {
            QueueThrEventHandler handler = QueueThreshold;
            if (handler != null) handler(this, ev);
        }

        /// <summary>
        /// Accepts no more tasks, lets the queued ones run and ends the thread.
        /// </summary>
        public void Dispose()
        {
            lock (tasks)
            {
                if (disposed) return;
                disposed = true;
                Monitor.Pulse(tasks);
            }
            // Joining from the scheduler thread itself, for example when a task calls Dispose,
            // would wait on itself forever.
            if (Thread.CurrentThread != thread) thread.Join();
        }
    }
}
