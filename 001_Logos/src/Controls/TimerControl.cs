/*
 * Runs a periodic action for a turtle control on a task started by PeriodicTaskFactory. Each tick
 * either raises a named signal on the workspace, runs a Logo list through the parent, or runs a
 * function through the parent with up to four status values. A tick is skipped while nRunningTicks
 * shows an earlier one still running, and a warning is written on every nMaxSkipped-th consecutive
 * skip. The task watches a token that links an internal source with the parent's CToken, so either
 * Stop or the parent ends it. Static members keep a shared stopwatch and convert between absolute
 * times, offset by tAbsFlag, and relative millisecond durations for display.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Linq.Expressions;

namespace Logos
{

    public class TimerControl : IDisposable
    {
        // the timer functions; it is asyncronous, launched at every interval, skipping eventual
        // nskipped new timer runs if the previous iteration has not yet finished. The latter condition
        // is signalled by a non-zero value of the field nRunningTicks. The routine can be stopt by setting
        // an internal cancelation token, run centrally.
        //
        const double tAbsFlag = 1e+12;
        /// <summary>
        /// Cancelled by Stop; the periodic task watches linkedCts, which combines this source with
        /// the parent's token.
        /// </summary>
        readonly CancellationTokenSource internalCts = new CancellationTokenSource();
        readonly CancellationTokenSource linkedCts;
        
        /// <summary>
        /// Names of the four status values, in the same order as the slots of IterationStatus.
        /// </summary>
        readonly string[] argNames = new string[] { 
            TimerCtrlNames.THIS, TimerCtrlNames.ITER, TimerCtrlNames.DT, TimerCtrlNames.TIME 
            };

        readonly Task periodicTask;

        /// <summary>
        /// Hash is the parent's hash plus a global counter, so two timers of one parent compare
        /// unequal. ti converts DateTime ticks of 100 ns into milliseconds, and t0 is the
        /// construction time in those milliseconds.
        /// </summary>
        private TimerControl(TurtleControl tc)
        {
            instCounter++;
            Hash = tc.GetHashCode() + instCounter;
            Parent = tc;
            ti = 0.0001;
            t0 = ti * DateTime.Now.Ticks;
            linkedCts = CancellationTokenSource.CreateLinkedTokenSource(internalCts.Token, tc.CToken);
        }

        public TimerControl(TurtleControl tc, string signal, int interval, int niters = -1, int delay = 0)
            : this(tc)
        {
            // The slots hold the timer itself, then the iteration count, the ms since the previous
            // tick, and the ms since construction.
            IterationStatus = new object[4];
            IterationStatus[0] = this;
            IterationStatus[1] = 0.0;
            IterationStatus[2] = 0.0;
            IterationStatus[3] = 0.0;

            // The same three numbers travel with the signal in signalData, which is reused on
            // every tick.
            signalData = new LogoArray(3, false);
            signalData[0] = 0.0;
            signalData[1] = 0.0;
            signalData[2] = 0.0;

            // The hash of the lower-cased ONSIGNAL prefix joined with the signal name is passed
            // along with the signal.
            signalNameHash = (Functions.EventHandleNames.ONSIGNAL + signal).ToLower().GetHashCode();

            // start asyncronous execution
            periodicTask = PeriodicTaskFactory.Start(delegate (CancellationToken token)
            {
                // With nMaxSkipped at 8, the warning is written on the 8th, 16th, 24th and later
                // consecutive skips; a tick that runs resets the count.
                if (nRunningTicks > 0) // there is at least one iteration running
                    {
                     nskipped++;
                     if (nskipped >= nMaxSkipped && nskipped % nMaxSkipped == 0)
                         Parent.Workspace.OnErrOutput(
                             string.Format(TimerCtrlNames.ManySkipped, Parent.ToString()));
                     return;
                }

                // count iteration
                nskipped = 0;
                nRunningTicks++;
                iter++;
                // dt is the difference between this tick's time and the previous one. For example,
                // a previous tlast of 1000 and a new one of 1250 give a dt of 250. On the first
                // tick dt equals the time since construction.
                dt = tlast;
                tlast = ti * DateTime.Now.Ticks - t0;
                dt = tlast - dt;

                IterationStatus[1] = (double)iter;
                IterationStatus[2] = dt;
                IterationStatus[3] = tlast;

                // evaluate iteration result
                signalData[0] = (double)iter;
                signalData[1] = dt;
                signalData[2] = tlast;
                // If cancellation arrives mid-tick the signal is not raised, but FinishTick still
                // runs so the counter is balanced.
                if (!token.IsCancellationRequested)
                    Parent.Workspace.OnBlockingSignal(signal, signalData, signalNameHash);
                FinishTick();
            },
            interval, delay, -1, niters, true, linkedCts.Token);
        }

        public TimerControl(TurtleControl tc, LogoList code, int interval, int niters = -1, int delay = 0)
            : this(tc)
        {
            IterationStatus = new object[4];
            IterationStatus[0] = this;
            IterationStatus[1] = 0.0;
            IterationStatus[2] = 0.0;
            IterationStatus[3] = 0.0;

             // start asyncronous execution
            periodicTask = PeriodicTaskFactory.Start(delegate (CancellationToken token)
            {
                if (nRunningTicks > 0) // there is at least one iteration running
                {
                    nskipped++;
                    if (nskipped >= nMaxSkipped && nskipped % nMaxSkipped == 0)
                        Parent.Workspace.OnErrOutput(
                            string.Format(TimerCtrlNames.ManySkipped, Parent.ToString()));
                    return;
                }

                // count iteration
                nskipped = 0;
                nRunningTicks++;
                iter++;
                dt = tlast;
                tlast = ti * DateTime.Now.Ticks - t0;
                dt = tlast - dt;

                IterationStatus[1] = (double)iter;
                IterationStatus[2] = dt;
                IterationStatus[3] = tlast;

                // evaluate iteration result
                if (!token.IsCancellationRequested)
                    Parent.ExecuteTimer(this, code);
              },
            interval, delay, -1, niters, true, linkedCts.Token);
        }

        /// <summary>
        /// One stopwatch is shared by all timers and started in the static constructor; Restart
        /// resets it for every user of ElapsedMs.
        /// </summary>
        static readonly Stopwatch stopwatch = new Stopwatch();
        /// <summary>
        /// The static constructor replaces this with 1000 / Stopwatch.Frequency, the milliseconds
        /// per stopwatch tick.
        /// </summary>
        static double tickToMs = 0.0001;
        /// <summary>
        /// Reference point for absolute times; TimeNow measures whole milliseconds since it.
        /// </summary>
        static long t2010 = new DateTime(2010, 1, 1).Ticks;

        public static double ElapsedMs { get { return tickToMs * stopwatch.ElapsedTicks; } }

        readonly static long nMaxSkipped = 8;
        static int instCounter = 0;

        public static void Restart() { stopwatch.Restart(); }

        static TimerControl()
        {
            stopwatch.Start();
            tickToMs = 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// The tick difference is divided as a long, so it truncates to whole milliseconds before
        /// tAbsFlag is added. This keeps absolute times at or above 1e12, apart from smaller
        /// relative durations.
        /// </summary>
        public static double TimeNow { get { return (DateTime.Now.Ticks - t2010)/10000 + tAbsFlag; } }
        
        /// <summary>
        /// Values at or above tAbsFlag are turned back into a DateTime string. Smaller values are
        /// durations: 83456.7 is truncated to 83456 ms and printed as 0:01:23.456.
        /// </summary>
        public static string Time2String(double t)
        {
            if (t >= tAbsFlag)
            {
                long tl = 10000 * (long)(t - tAbsFlag) + t2010;
                return (new DateTime(tl)).ToString();
            }
            else
            {
                long tl = 10000 * (long)t;
                return (new TimeSpan(tl)).ToString(@"h\:mm\:ss\.fff");
            }
        }
        
        long iter = 0, nskipped = 0;
        double ti = 0, t0 = 0, tlast = 0, dt = 0;
        
        /// <summary>
        /// Internal cancellation is requested only while the linked token has not yet fired from
        /// either source.
        /// </summary>
        public void Stop()
        {
            if (!linkedCts.IsCancellationRequested)  internalCts.Cancel();
        }

        // reference count for timer asynchronous ticks
        volatile int nRunningTicks = 0;
        /// <summary>
        /// Each tick that increments nRunningTicks needs exactly one matching call, or every later
        /// tick is skipped; the signal timer calls it itself right after raising the signal.
        /// </summary>
        public void FinishTick() { nRunningTicks--; }

        public string[] ArgNames { get { return argNames; } }
        public object[] IterationStatus { get; private set; }
        public TurtleControl Parent{ get; private set; }
        int signalNameHash;
        LogoArray signalData;
        /// <summary>
        /// Number of status values passed to the function, limited to 4.
        /// </summary>
        int procNArgs;

        // factory method checking which type of timer function to construct
        public static TimerControl Get(TurtleControl tc, object srcVariable, int interval, int niters = -1, int delay = 0)
        {
            // The object is tried in order as a list, a function, then a string or double signal
            // name; a double such as 3 becomes its text in the configured number format. Any other
            // type sets the workspace error and throws.
            LogoList theProc = srcVariable as LogoList;
            if (theProc != null)
                return new TimerControl(tc, theProc, interval, niters, delay);

            Function f = srcVariable as Function;
            if (f != null)
                return new TimerControl(tc, f, interval, niters, delay);

            string signal = srcVariable as string;
            if (signal == null && srcVariable is double)
               signal = ((double)srcVariable).ToString(Configuration.NumFormat);

            if (signal != null)
                return new TimerControl(tc, signal, interval, niters, delay);

            tc.Workspace.Error = ParserMessages.ExpectedStringListFn;
            throw new LogoRunException(tc.Workspace.Error);
        }

        public TimerControl(TurtleControl tc, Function f, int interval, int niters = -1, int delay = 0)
            : this(tc)
        {
            
            // A function that declares more than four arguments is rejected, because only four
            // status values exist.
            if (f.ArgDefCount > 4)
                throw new ArgumentOutOfRangeException("Procedure.ArgDefCount", f.ArgDefCount,
                    string.Format(Functions.FunctionMessages.TooManyArgs, f.ArgDefCount, 4));

            // For example, a function taking at most 2 arguments gets procNArgs 2 and receives the
            // timer and the iteration count; one taking none gets an empty status array.
            if (f.ArgMaxCount <= 4)
                procNArgs = f.ArgMaxCount;
            else
                procNArgs = 4;

            IterationStatus = new object[procNArgs];
            if (procNArgs > 0)
            {
                IterationStatus[0] = this;
                for (int i = 1; i < procNArgs; i++)
                    IterationStatus[i] = 0.0;
            }

            // start asyncronous execution
            periodicTask = PeriodicTaskFactory.Start(delegate (CancellationToken token)
            {
                if (nRunningTicks > 0) // there is at least one iteration running
                    {
                     nskipped++;
                     if (nskipped >= nMaxSkipped && nskipped % nMaxSkipped == 0)
                         Parent.Workspace.OnErrOutput(
                             string.Format(TimerCtrlNames.ManySkipped, Parent.ToString()));
                     return;
                }

                // count iteration
                nskipped = 0;
                nRunningTicks++;
                iter++;
                dt = tlast;
                tlast = ti * DateTime.Now.Ticks - t0;
                dt = tlast - dt;

                // Only the slots that exist are updated, since the array length follows procNArgs.
                if (procNArgs > 1)
                {
                    IterationStatus[1] = (double)iter;
                    if (procNArgs > 2)
                    {
                        IterationStatus[2] = dt;
                        if (procNArgs > 3)
                            IterationStatus[3] = tlast;
                    }
                }

                // evaluate iteration result
                if (!token.IsCancellationRequested)
                    Parent.ExecuteTimer(this, f);

            },
            interval, delay, -1, niters, true, linkedCts.Token);
        }

        public void Dispose()
        {
            // Stop runs first so the task sees cancellation before the token sources are disposed.
            Stop();
            linkedCts.Dispose();
            internalCts.Dispose();
        }
        public int Hash { get; private set; }
        /// <summary>
        /// Equality and hashing use only Hash, the value assigned in the private constructor.
        /// </summary>
        public override int GetHashCode() { return Hash; }

        public override bool Equals(object obj)
        {
            TimerControl t = obj as TimerControl;
            return t != null && Hash == t.Hash;
        }
        /// <summary>
        /// Two null references are equal and a null and a non-null are not; otherwise Equals
        /// compares Hash.
        /// </summary>
        public static bool operator ==(TimerControl t1, TimerControl t2)
        {
            if (ReferenceEquals(t1, null))
                return ReferenceEquals(t2, null);
            if (ReferenceEquals(t2, null))
                return ReferenceEquals(t1, null);
            return t1.Equals(t2);
        }
        public static bool operator !=(TimerControl t1, TimerControl t2) { return !(t1 == t2); }

        /// <summary>
        /// Slot 0, the timer itself, is left out. For example, a status of 3, 250 and 750 prints as
        /// "[3 250 750]", and a function timer with at most one slot prints "[]".
        /// </summary>
        public override string ToString()
        {
            string s = @"[";
            if (IterationStatus.Length > 1)
            {
                s += ((double)IterationStatus[1]).ToString(Configuration.NumFormat);

                for (int i = 2; i < IterationStatus.Length; i++)
                    s += " " + ((double)IterationStatus[i]).ToString(Configuration.NumFormat);
            }
            return s + "]";
        }
    }
}
