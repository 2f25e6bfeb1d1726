/*
 * Runs an action repeatedly with an optional start delay, interval, total duration and iteration
 * limit, all stoppable through a cancellation token. Start wraps the action so it is skipped once
 * cancellation is requested, then launches a long-running task that executes
 * MainPeriodicTaskAction. That loop starts each run as a child task and waits out the interval
 * between runs. One Stopwatch, shared by both methods, measures the time counted against the
 * duration.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Logos
{
    public static class PeriodicTaskFactory
    {
        public static Task Start(Action<CancellationToken> action,
                                 int intervalInMilliseconds = Timeout.Infinite,
                                 int delayInMilliseconds = 0,
                                 int duration = Timeout.Infinite,
                                 int maxIterations = Timeout.Infinite,
                                 bool synchronous = false,
                                 CancellationToken cancelToken = default(CancellationToken),
                                 TaskCreationOptions periodicTaskCreationOptions = TaskCreationOptions.None)
        {
            var stopWatch = new Stopwatch();
            Action wrapperAction = () =>
            {
                if (!cancelToken.IsCancellationRequested) action(cancelToken);
            };

            Action mainAction = () =>
            {
                MainPeriodicTaskAction(intervalInMilliseconds, delayInMilliseconds, duration, maxIterations, cancelToken, stopWatch, synchronous, wrapperAction, periodicTaskCreationOptions);
            };

            return Task.Factory.StartNew(mainAction, cancelToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);  // task to deal with the periodic action  
        }

        private static void MainPeriodicTaskAction(int intervalInMilliseconds, int delayInMilliseconds, int duration, int maxIterations, 
            CancellationToken cancelToken, Stopwatch stopWatch, bool synchronous, Action wrapperAction, TaskCreationOptions periodicTaskCreationOptions, Action finalizeAction = null)
        {
            // Runs attach to the outer task, so the Task returned by Start does not complete until
            // they have finished.
            var taskCreationOptions = TaskCreationOptions.AttachedToParent | periodicTaskCreationOptions;
            if (cancelToken.IsCancellationRequested) return;

            if (delayInMilliseconds > 0)
                Thread.Sleep(delayInMilliseconds);

            // An interval below 1 ms means the action runs once and the loop ends after it.
            if (intervalInMilliseconds < 1) intervalInMilliseconds = Timeout.Infinite;

            // Zero iterations returns before any run; a negative value, such as the
            // Timeout.Infinite default, means no limit.
            if (maxIterations == 0) return;
            int iteration = 0;

            using (var periodResetEvent = new ManualResetEventSlim(false))
            {
                // The stopwatch runs only during synchronous waits and interval waits, so the
                // duration counts those spans and not the start delay. A duration of 0 or less
                // never stops the loop.
                while (!cancelToken.IsCancellationRequested && (duration <= 0 || stopWatch.ElapsedMilliseconds < duration))
                {
                    var task = Task.Factory.StartNew(wrapperAction, cancelToken, taskCreationOptions, TaskScheduler.Current);  // this is the main task to be run: I've just wrapped it

                    if (synchronous)
                    {
                        stopWatch.Start();
                        // Cancelling the token during the wait ends the loop; any other failure of
                        // the run is swallowed and the loop continues.
                        try { task.Wait(cancelToken); }
                        catch (OperationCanceledException) { break;     // catching TaskCanceledException here immediately stops the rest.
                        }
                        catch { }
                        stopWatch.Stop();
                    }

                    if (intervalInMilliseconds == Timeout.Infinite) break;   // the loop is finished here for a non-periodic task.
                    else ++iteration;

                    // Example: with maxIterations 3, the count reaches 3 after the third run and
                    // the loop ends without a further wait.
                    if (maxIterations > 0 && iteration >= maxIterations) break; // if maxiter =-1, never ends...

                    try
                    {
                        try
                        {   // If the task ended before interval, the next loop is delayed anyway.
                            stopWatch.Start();
                            // Nothing sets this event, so the wait lasts the full interval unless
                            // the token is cancelled; the finally block resets it for the next
                            // pass.
                            periodResetEvent.Wait(intervalInMilliseconds, cancelToken);
                            stopWatch.Stop();
                        }
                        catch (OperationCanceledException) { break; }
                    }
                    finally { periodResetEvent.Reset(); }
                }   // while !token.cancelReq...
                // Invoked once after the loop ends, when one is supplied.
                if (finalizeAction != null) finalizeAction();
            }   // using
        }
    }
}
