using System.Windows.Threading;


namespace Logos
{
    public delegate void QueueThrEventHandler(object sender, QueueThrEventArgs ev);
    public enum QueueThrMode : byte { Up, Down }
    public delegate void ExecutionDoneEventHandler(TurtleControl sender, ExecutionDoneEventArgs ev);
    public delegate void NameChangedEventHandler(TurtleControl sender, NameChangedEventArgs ev);
    public delegate void TurtleChangedEventHandler(TurtleControl sender, TurtleChangedEventArgs ev);
}

namespace Logos
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using Logos.Functions;

    /// <summary>
    /// Controls one turtle: owns its Turtle (and so its Workspace), runs all of its code one job at a time
    /// in order on a thread of its own, joins its ON... procedures to their events and keeps the list of all turtles.
    /// Every job runs holding Workspace.Lock(); errors go to the turtle's error output.
    /// </summary>
    public sealed class TurtleControl : ILogoObject, IVCloneable
    {
        public enum TState { READY, RUNNING, CLOSED }

        #region reflection info for the expression trees

        public static readonly MethodInfo m_AddChild_func = typeof(TurtleControl).GetMethod("AddChild", new Type[] { typeof(Function) });
        public static readonly MethodInfo m_AddChild_func_o_array_bool = typeof(TurtleControl).GetMethod("AddChild", new Type[] { typeof(Function), typeof(object), typeof(object[]), typeof(bool) });
        public static readonly MethodInfo m_AddChildren_int_proc = typeof(TurtleControl).GetMethod("AddChildren", new Type[] { typeof(int), typeof(Function) });
        public static readonly MethodInfo m_AddChildren_int_proc_o_array_bool = typeof(TurtleControl).GetMethod("AddChildren", new Type[] { typeof(int), typeof(Function), typeof(object), typeof(object[]), typeof(bool) });
        public static readonly MethodInfo m_Ask_single = typeof(TurtleControl).GetMethod("Ask", new Type[] { typeof(TurtleControl), typeof(object), typeof(object[]), typeof(object).MakeByRefType() });
        public static readonly MethodInfo m_Ask_multiple = typeof(TurtleControl).GetMethod("Ask", new Type[] { typeof(ILogoRCollection), typeof(object), typeof(object[]), typeof(object).MakeByRefType() });
        public static readonly MethodInfo m_Invoke_single = typeof(TurtleControl).GetMethod("Invoke", new Type[] { typeof(TurtleControl), typeof(object), typeof(object[]) });
        public static readonly MethodInfo m_Invoke_multiple = typeof(TurtleControl).GetMethod("Invoke", new Type[] { typeof(ILogoRCollection), typeof(object), typeof(object[]) });
        public static readonly MethodInfo m_GetTurtle_int = typeof(TurtleControl).GetMethod("GetTurtle", new Type[] { typeof(int) });
        public static readonly MethodInfo m_GetTurtle_str = typeof(TurtleControl).GetMethod("GetTurtle", new Type[] { typeof(string) });
        public static readonly MethodInfo m_SetCurrentTo_TCtrl = typeof(TurtleControl).GetMethod("SetCurrentTo", new Type[] { typeof(TurtleControl) });

        #endregion

        #region event names and the names of their arguments

        static readonly int hashOnMouseClick = EventHandleNames.ONMOUSECLICK.GetHashCode();
        static readonly int hashOnMouseDblClick = EventHandleNames.ONMOUSEDBLCLICK.GetHashCode();
        static readonly int hashOnMouseDown = EventHandleNames.ONMOUSEDOWN.GetHashCode();
        static readonly int hashOnMouseUp = EventHandleNames.ONMOUSEUP.GetHashCode();
        static readonly int hashOnMouseMove = EventHandleNames.ONMOUSEMOVE.GetHashCode();
        static readonly int hashOnTurtleClicked = EventHandleNames.ONTURTLECLICKED.GetHashCode();
        static readonly int hashOnKeyDown = EventHandleNames.ONKEYDOWN.GetHashCode();
        static readonly int hashOnKeyUp = EventHandleNames.ONKEYUP.GetHashCode();
        static readonly int hashOnWallCollided = EventHandleNames.ONWALLCOLLIDED.GetHashCode();
        static readonly int hashOnTurtleCollision = EventHandleNames.ONTURTLECOLLISION.GetHashCode();
        static readonly int hashOnTurtleInteraction = EventHandleNames.ONTURTLEINTERACTION.GetHashCode();
        static readonly int hashOnWorldChanged = EventHandleNames.ONWORLDCHANGED.GetHashCode();

        static readonly string[] mouseArgs = { EventHandleNames.MOUSE_EVENT_POS, EventHandleNames.MOUSE_EVENT_BUTTON, EventHandleNames.MOUSE_EVENT_BUTTONS };
        static readonly string[] keyArgs = { EventHandleNames.KEY_EVENT_KEY, EventHandleNames.KEY_EVENT_CODE, EventHandleNames.KEY_EVENT_MODIFIERS };
        static readonly string[] wallArgs = { EventHandleNames.COLLIDE_EVENT_WALL, EventHandleNames.COLLIDE_EVENT_VDIR, EventHandleNames.COLLIDE_EVENT_DREST };
        static readonly string[] collisionArgs = { EventHandleNames.COLLIDE_EVENT_TURTLE, EventHandleNames.COLLIDE_EVENT_VDIR, EventHandleNames.COLLIDE_EVENT_TDIST };
        static readonly string[] interactionArgs = { EventHandleNames.COLLIDE_EVENT_TURTLE, EventHandleNames.COLLIDE_EVENT_VDIR, EventHandleNames.COLLIDE_EVENT_MAG, EventHandleNames.COLLIDE_EVENT_DREST };
        static readonly string[] worldArgs = { EventHandleNames.WORLDCHG_EVENT_WALLS };
        static readonly string[] signalArgs = { EventHandleNames.SIGNAL_EVENT_NAME, EventHandleNames.SIGNAL_EVENT_DATA, EventHandleNames.SIGNAL_EVENT_TURTLE };

        /// <summary>
        /// The arguments an event procedure gets, or null if the name is no event name.
        /// </summary>
        static string[] EventArgNames(int hash, string name)
        {
            if (hash == hashOnMouseClick || hash == hashOnMouseDblClick || hash == hashOnMouseDown ||
                hash == hashOnMouseUp || hash == hashOnMouseMove || hash == hashOnTurtleClicked) return mouseArgs;
            if (hash == hashOnKeyDown || hash == hashOnKeyUp) return keyArgs;
            if (hash == hashOnWallCollided) return wallArgs;
            if (hash == hashOnTurtleCollision) return collisionArgs;
            if (hash == hashOnTurtleInteraction) return interactionArgs;
            if (hash == hashOnWorldChanged) return worldArgs;
            if (name.Length > EventHandleNames.ONSIGNAL.Length && name.StartsWith(EventHandleNames.ONSIGNAL, StringComparison.Ordinal)) return signalArgs;
            return null;
        }

        #endregion

        #region all the turtles

        static readonly CancellationTokenSource disposeAllCts = new CancellationTokenSource();
        static readonly Dictionary<int, TurtleControl> registry = new Dictionary<int, TurtleControl>();
        static readonly List<TurtleControl> order = new List<TurtleControl>();
        static volatile TurtleControl first;
        static volatile TurtleControl current;
        static volatile bool restartRequested = false;
        static int instances = 0;

        public static event TurtleChangedEventHandler TurtleChanged;
        public static event TurtleAddRemoveEventHandler TurtleCollectionChanged;

        public static bool DisposeAllRequested { get; private set; }
        public static CancellationToken DisposeAllToken { get { return disposeAllCts.Token; } }

        static TurtleControl[] Snapshot()
        {
            lock (order) return order.ToArray();
        }

        public static TurtleControl GetTurtle(int nameHash)
        {
            TurtleControl t;
            lock (order) registry.TryGetValue(nameHash, out t);
            return t;
        }

        public static TurtleControl GetTurtle(string name)
        {
            return GetTurtle(name.ToLower().GetHashCode());
        }

        public static LogoList AllTurtles()
        {
            var list = new LogoList();
            foreach (TurtleControl t in Snapshot()) list.AddLast(t);
            return list;
        }

        /// <summary>
        /// Makes t the turtle that the code editor talks to (TALKTO).
        /// </summary>
        public static bool SetCurrentTo(TurtleControl t)
        {
            if (t == null || t.State == TState.CLOSED) return false;
            TurtleControl prev = current;
            if (prev == t) return true;
            current = t;
            TurtleChanged?.Invoke(t, new TurtleChangedEventArgs(prev));
            return true;
        }

        public static bool Rename(TurtleControl t, string name)
        {
            if (t == first)
            {
                t.W.Error = TurtleCtrlNames.FirstTurtleName;
                return false;
            }
            if (string.IsNullOrWhiteSpace(name) || t.State == TState.CLOSED)
            {
                t.W.Error = TurtleCtrlNames.TurtleNameNotChanged;
                return false;
            }
            int hash = name.ToLower().GetHashCode();
            lock (order)
            {
                TurtleControl other;
                if (registry.TryGetValue(hash, out other))
                {
                    if (other == t) return true;
                    t.W.Error = string.Format(TurtleCtrlNames.TurtleAlreadyExists, name);
                    return false;
                }
                registry.Remove(t.turtle.Hash);
                t.turtle.RenameTo(name, hash);
                registry.Add(hash, t);
            }
            t.NameChanged?.Invoke(t, new NameChangedEventArgs(name));
            return true;
        }

        /// <summary>
        /// The visible turtle under the world point pos, the current one first, else the nearest.
        /// </summary>
        public static TurtleControl GetTurtleAt(Vector2 pos)
        {
            TurtleControl found = null;
            double dmin = double.MaxValue;
            foreach (TurtleControl t in Snapshot())
            {
                Workspace w = t.W;
                if (t.State == TState.CLOSED || !w.TurtleVisible) continue;
                double d = w.TurtleDistance(pos);
                if (d > w.TurtleRadius) continue;
                if (t.IsCurrent) return t;
                if (d < dmin)
                {
                    dmin = d;
                    found = t;
                }
            }
            return found;
        }

        /// <summary>
        /// True if any turtle had already raised the signal (WAITSIGNAL without a turtle).
        /// </summary>
        public static bool ResetSignal(string name)
        {
            bool found = false;
            foreach (TurtleControl t in Snapshot()) found |= t.W.ResetSignal(name);
            return found;
        }

        /// <summary>
        /// CLEARALL: the turtle that runs it stops (DestroyRequest follows); when its run is over all the
        /// other turtles are closed and the first one starts again with a clean screen.
        /// </summary>
        public static void RestartFirst()
        {
            restartRequested = true;
        }

        /// <summary>
        /// Stops all the turtles and releases them; true if everything stopped within the time.
        /// </summary>
        public static bool DisposeAll(int timeoutMs, CancellationToken ct)
        {
            DisposeAllRequested = true;
            disposeAllCts.Cancel();
            TurtleControl[] all = Snapshot();
            var closing = new Task[all.Length];
            for (int i = 0; i < all.Length; i++) closing[i] = all[i].Close();
            try { return Task.WaitAll(closing, timeoutMs, ct); }
            catch (OperationCanceledException) { return false; }
            catch (AggregateException) { return false; }
        }

        public static bool CheckEventArgs(Function f)
        {
            string[] names = EventArgNames(f.Hash, f.Name);
            if (names == null) return true;
            if (f.ArgMinCount > names.Length)
            {
                f.Error = FunctionMessages.EventArgMsg;
                return false;
            }
            f.IsEvent = true;
            return true;
        }

        #endregion

        #region construction and properties

        readonly object sync = new object();
        readonly TurtleTaskScheduler scheduler;
        readonly Dictionary<int, VTEntry> events = new Dictionary<int, VTEntry>();
        readonly ITurtleTxtOut txtOut;
        readonly ITurtleGrfxInOut grfxOut;
        readonly ITurtleTxtOut errOut;
        CancellationTokenSource cts;
        volatile Turtle turtle;
        volatile Thread runThread;
        volatile TurtleControl answering; // the turtle whose ASK this one runs now
        volatile bool canCollide = false;
        int signalHandlers = 0;

        public event ExecutionDoneEventHandler ExecutionDone;
        public event NameChangedEventHandler NameChanged;

        /// <summary>
        /// Creates a turtle with its Workspace; parent is the turtle that creates it (null for the first one),
        /// owner the procedure in which it is created, name null for a name of its own.
        /// </summary>
        public TurtleControl(ITurtleTxtOut txtOut, ITurtleGrfxInOut grfxOut, ITurtleTxtOut errOut,
            TurtleControl parent = null, Function owner = null, string name = null)
        {
            this.txtOut = txtOut;
            this.grfxOut = grfxOut;
            this.errOut = errOut;
            lock (order)
            {
                if (name == null)
                    do name = Keywords.TURTLE + instances++; while (registry.ContainsKey(name.ToLower().GetHashCode()));
                else if (registry.ContainsKey(name.ToLower().GetHashCode()))
                    throw new LogoRunException(string.Format(TurtleCtrlNames.TurtleAlreadyExists, name));
            }
            // the Workspace reads CToken and its image layer reads IsCurrent while they are created
            cts = CancellationTokenSource.CreateLinkedTokenSource(disposeAllCts.Token);
            if (parent == null)
            {
                first = this;
                current = this;
            }
            State = TState.READY;
            turtle = NewTurtle(name, owner ?? parent?.turtle);
            scheduler = new TurtleTaskScheduler(128, 96);
            Register();
            if (parent != null)
                foreach (VTEntry e in W.VTableSnapshot) SetupEvent(e);
        }

        Turtle NewTurtle(string name, Function parentFn)
        {
            var s = new Scanner();
            s.Run(Keywords.TO + " " + name + " " + Keywords.END);
            return new Turtle(s, this, txtOut, grfxOut, errOut, parentFn);
        }

        void Register()
        {
            int count;
            lock (order)
            {
                registry[turtle.Hash] = this;
                if (this == first) order.Insert(0, this);
                else order.Add(this);
                count = order.Count;
            }
            TurtleCollectionChanged?.Invoke(this, new TurtleAddRemoveEventArgs(this, count, TurtleAddRemoveEventArgs.EventMode.Add));
        }

        void Unregister()
        {
            int count;
            lock (order)
            {
                registry.Remove(turtle.Hash);
                order.Remove(this);
                count = order.Count;
            }
            TurtleCollectionChanged?.Invoke(this, new TurtleAddRemoveEventArgs(this, count, TurtleAddRemoveEventArgs.EventMode.Remove));
        }

        Workspace W { get { return turtle.W; } }

        public Workspace Workspace { get { return turtle.W; } }
        public CancellationToken CToken { get { return cts.Token; } }
        public TState State { get; private set; }
        public TurtleControl Parent { get { return (turtle.ParentInstance as Turtle)?.Ctrl; } }
        public bool IsCurrent { get { return current == this; } }
        public bool CanCollide { get { return canCollide; } }
        public List<LogoExpression> Subexpr { get { return turtle.Subexpr; } }

        public string CodeDir
        {
            get { return turtle.CodeDir; }
            set { turtle.CodeDir = value; }
        }

        public override string ToString()
        {
            return turtle.Name;
        }

        public object GetValueCopy(object context, List<object> refs)
        {
            return this;
        }

        #endregion

        #region the execution queue

        /// <summary>
        /// Queues a job on the turtle's own thread; it runs holding the Workspace lock, after every job a DESTROY
        /// or CLEARALL is carried out. done(ran, result) follows the job, also when the job could not run.
        /// </summary>
        Task<object> Enqueue(Func<object> job, Action<bool, object> done = null)
        {
            lock (sync)
            {
                if (State != TState.CLOSED)
                    return Task<object>.Factory.StartNew(() => RunJob(job, done), CancellationToken.None,
                        TaskCreationOptions.HideScheduler, scheduler);
            }
            done?.Invoke(false, null);
            return Task.FromResult<object>(null);
        }

        object RunJob(Func<object> job, Action<bool, object> done)
        {
            runThread = Thread.CurrentThread;
            Workspace w = W;
            object result = null;
            bool ran = false;
            if (State != TState.CLOSED && w.Lock())
            {
                lock (sync) if (State == TState.READY) State = TState.RUNNING;
                ran = true;
                try { result = job(); }
                catch (Exception ex) { w.OnErrOutput(ex.Message); }
                finally
                {
                    try { w.Unlock(); }
                    catch (SynchronizationLockException) { } // a cancelled Lock() inside the run did not get it back
                    lock (sync) if (State == TState.RUNNING) State = TState.READY;
                }
                AfterRun();
            }
            done?.Invoke(ran, result);
            return result;
        }

        /// <summary>
        /// Runs a list or a procedure with arguments in a local frame; the caller holds the lock.
        /// </summary>
        bool RunCode(object code, object[] args, string[] names, bool anonymous, out object result)
        {
            Workspace w = W;
            bool ok = false;
            result = null;
            try
            {
                w.EnterLocalFrame();
                try
                {
                    LogoList list = code as LogoList;
                    Function f = code as Function;
                    if (list != null)
                    {
                        if (anonymous) ok = turtle.ExecuteAnonymous(list, args, names);
                        else ok = turtle.Execute(list, args, out result, names);
                        if (ok && result == null) result = w.GetOutput(); // the list ran OUTPUT
                    }
                    else if (f != null)
                    {
                        w.Exception = null;
                        w.Error = string.Empty;
                        ok = turtle.Execute(f, args ?? new object[0]);
                        if (ok) result = w.GetOutput();
                    }
                    else w.Error = ParserMessages.ExpectedListOrFn;
                    LogoExpression.ProcessPromise(ref result); // a nested ASK: its answer, not its Promise
                }
                finally { w.LeaveLocalFrame(); }
            }
            catch (LogoRunException ex)
            {
                w.Exception = ex;
                w.Error = ex.Message;
            }
            catch (Exception ex)
            {
                w.Exception = new LogoRunException(ParserMessages.RuntimeError, ex);
                w.Error = ex.Message;
            }
            return ok;
        }

        void Report(string head)
        {
            Workspace w = W;
            if (w.IsCancellationRequested()) return;
            string msg = w.Exception != null ? w.Exception.FullMessage : w.Error;
            w.OnErrOutput(string.IsNullOrEmpty(msg) ? head : head + Environment.NewLine + msg);
        }

        Task<object> Post(object code, object[] args, string[] names, bool anonymous, TurtleControl asker = null)
        {
            return Enqueue(delegate
            {
                object result;
                answering = asker;
                if (!RunCode(code, args, names, anonymous, out result)) Report(FunctionMessages.CodeExecutionFailed);
                answering = null;
                return result;
            });
        }

        /// <summary>
        /// The code for one of several turtles: a list is compiled where it runs, so each one gets a list of its own.
        /// </summary>
        static object CodeFor(object code)
        {
            LogoList list = code as LogoList;
            return list != null ? new LogoList((ILogoRCollection)list) : code;
        }

        void WaitFor(params Task[] tasks)
        {
            try { Task.WaitAll(tasks, CToken); }
            catch (OperationCanceledException) { }
            catch (AggregateException) { }
        }

        #endregion

        #region compile and run

        /// <summary>
        /// Compiles the code typed in the editor as the turtle's body (synchronous, on the editor's thread).
        /// </summary>
        public bool Compile(TokenQueue code, CancellationToken ct)
        {
            string msg = turtle.CompileBody(code, ct);
            return turtle.IsCorrect && string.IsNullOrEmpty(msg);
        }

        /// <summary>
        /// Runs the compiled body on the turtle's thread and then raises ExecutionDone.
        /// </summary>
        public void Execute(object launchedFrom)
        {
            Enqueue(delegate
            {
                LogoRunException exc = null;
                if (!turtle.Execute())
                {
                    Workspace w = W;
                    exc = w.Exception ?? new LogoRunException(w.Error);
                    if (!w.IsCancellationRequested()) w.OnErrOutput(exc.FullMessage);
                }
                return exc;
            }, delegate (bool ran, object exc)
            {
                var e = ran ? exc as LogoRunException : new LogoRunException(TurtleCtrlNames.TurtleStopped);
                ExecutionDone?.Invoke(this, new ExecutionDoneEventArgs(e, launchedFrom));
            });
        }

        public void ExecuteNoResult(LogoList code, object[] args, string[] names)
        {
            Post(code, args, names, false);
        }

        public void ExecuteNoResult(Function f, params object[] args)
        {
            Post(f, args, null, false);
        }

        public void ExecuteTimer(TimerControl timer, LogoList code)
        {
            ExecuteTimer(timer, code, timer.ArgNames);
        }

        public void ExecuteTimer(TimerControl timer, Function f)
        {
            ExecuteTimer(timer, f, null);
        }

        void ExecuteTimer(TimerControl timer, object code, string[] names)
        {
            Enqueue(delegate
            {
                object result;
                if (!RunCode(code, timer.IterationStatus, names, false, out result))
                {
                    Report(FunctionMessages.CodeExecutionFailed);
                    timer.Stop();
                }
                return null;
            }, (ran, r) => timer.FinishTick());
        }

        #endregion

        #region children, ASK, INVOKE and @

        public TurtleControl AddChild(Function owner)
        {
            try
            {
                return new TurtleControl(txtOut, grfxOut, errOut, this, owner, null);
            }
            catch (LogoRunException ex)
            {
                W.Error = ex.Message;
            }
            catch (Exception)
            {
                W.Error = TurtleCtrlNames.TurtleCreationError;
            }
            return null;
        }

        public TurtleControl AddChild(Function owner, object code, object[] args, bool sync)
        {
            TurtleControl t = AddChild(owner);
            if (t != null)
            {
                Task run = t.Post(code, args, null, true);
                if (sync) WaitFor(run);
            }
            return t;
        }

        public LogoList AddChildren(int n, Function owner)
        {
            var list = new LogoList();
            for (int i = 0; i < n; i++)
            {
                TurtleControl t = AddChild(owner);
                if (t == null) throw new LogoRunException(W.Error);
                list.AddLast(t);
            }
            return list;
        }

        public LogoList AddChildren(int n, Function owner, object code, object[] args, bool sync)
        {
            LogoList list = AddChildren(n, owner);
            var runs = new List<Task>(n);
            foreach (TurtleControl t in list) runs.Add(t.Post(CodeFor(code), args, null, true));
            if (sync) WaitFor(runs.ToArray());
            return list;
        }

        /// <summary>
        /// Whether this turtle may send code to t; if not, the reason is in W.Error.
        /// </summary>
        bool CanSendTo(TurtleControl t)
        {
            if (t == null) W.Error = ParserMessages.ExpectedTurtle;
            else if (t == this) W.Error = TurtleCtrlNames.TurtleAskMyself;
            else if (t.State == TState.CLOSED) W.Error = string.Format(TurtleCtrlNames.TurtleNotFound, t);
            else return true;
            return false;
        }

        List<TurtleControl> Targets(ILogoRCollection ts)
        {
            var targets = new List<TurtleControl>(ts.Count);
            foreach (object o in ts)
            {
                TurtleControl t = o as TurtleControl;
                if (t == this) continue; // ALL includes the asking turtle: the others are meant
                if (!CanSendTo(t)) throw new LogoRunException(W.Error);
                targets.Add(t);
            }
            return targets;
        }

        /// <summary>
        /// ASK: t runs the code in its queue; the result is a Promise of its output.
        /// </summary>
        public void Ask(TurtleControl t, object code, object[] args, out object result)
        {
            result = null; // with W.Error set: the ASK's value fails where it is used, marked there
            if (!CanSendTo(t) || WaitsForMe(t)) return;
            result = new Promise(t.Post(code, args, null, false, this), turtle);
        }

        public void Ask(ILogoRCollection ts, object code, object[] args, out object result)
        {
            var list = new LogoList();
            foreach (TurtleControl t in Targets(ts))
                if (WaitsForMe(t)) throw new LogoRunException(W.Error);
                else list.AddLast(new Promise(t.Post(CodeFor(code), args, null, false, this), turtle));
            result = list;
        }

        /// <summary>
        /// Whether t waits for this turtle's answer to its ASK (also through others): t cannot answer then.
        /// </summary>
        bool WaitsForMe(TurtleControl t)
        {
            for (TurtleControl a = answering; a != null; a = a.answering)
                if (a == t)
                {
                    W.Error = TurtleCtrlNames.TurtleWaitMyself;
                    return true;
                }
            return false;
        }

        /// <summary>
        /// INVOKE: t runs the code in its queue, nobody waits for it.
        /// </summary>
        public bool Invoke(TurtleControl t, object code, object[] args)
        {
            if (!CanSendTo(t)) return false;
            t.Post(code, args, null, false);
            return true;
        }

        public bool Invoke(ILogoRCollection ts, object code, object[] args)
        {
            foreach (TurtleControl t in Targets(ts)) t.Post(CodeFor(code), args, null, false);
            return true;
        }

        /// <summary>
        /// The @ operator: runs the member call on this turtle's Workspace, holding its lock.
        /// </summary>
        public object Execute(FunctionTask todo, object[] arguments)
        {
            return Remote(w => todo.F(w, arguments));
        }

        public void Execute(ActionTask todo, object[] arguments)
        {
            Remote(w => { todo.A(w, arguments); return null; });
        }

        object Remote(Func<Workspace, object> call)
        {
            Workspace w = W;
            if (State == TState.CLOSED || !w.Lock()) throw new LogoRunException(string.Format(TurtleCtrlNames.TurtleNotFound, this));
            try { return call(w); }
            finally
            {
                w.Unlock();
                if (w.DestroyRequested) Enqueue(() => null); // DESTROY @ t: carried out after a job of t
            }
        }

        #endregion

        #region events, collisions and signals

        public void SetupEvent(VTEntry entry)
        {
            EnableEvent(entry);
        }

        public bool EnableEvent(VTEntry entry)
        {
            if (EventArgNames(entry.Hash, entry.Name) == null) return false;
            lock (events)
            {
                bool wired = events.ContainsKey(entry.Hash);
                events[entry.Hash] = entry;
                if (!wired) Wire(entry.Hash, true);
            }
            return true;
        }

        public bool DisableEvent(string name)
        {
            name = name.ToLower();
            int hash = name.GetHashCode();
            if (EventArgNames(hash, name) == null) return false;
            lock (events)
                if (events.Remove(hash)) Wire(hash, false);
            return true;
        }

        void DisableAll()
        {
            lock (events)
            {
                var hashes = new List<int>(events.Keys);
                events.Clear();
                foreach (int hash in hashes) Wire(hash, false);
            }
        }

        /// <summary>
        /// Joins (on) or parts (off) the source event of an event procedure; called holding the events lock.
        /// </summary>
        void Wire(int hash, bool on)
        {
            Workspace w = W;
            ITurtleGrfxInOut g = w.GrfxTarget;
            if (hash == hashOnWallCollided) { if (on) w.WallCollided += OnWallCollided; else w.WallCollided -= OnWallCollided; }
            else if (hash == hashOnTurtleCollision) { if (on) w.TurtlesCollide += OnTurtlesCollide; else w.TurtlesCollide -= OnTurtlesCollide; }
            else if (hash == hashOnTurtleInteraction) { if (on) w.TurtleInteract += OnTurtleInteract; else w.TurtleInteract -= OnTurtleInteract; }
            else if (hash == hashOnWorldChanged) { if (on) Workspace.WorldChanged += OnWorldChanged; else Workspace.WorldChanged -= OnWorldChanged; }
            else if (hash == hashOnMouseClick) { if (g == null) return; if (on) g.Turtle_MouseClick += OnMouseClick; else g.Turtle_MouseClick -= OnMouseClick; }
            else if (hash == hashOnMouseDblClick) { if (g == null) return; if (on) g.Turtle_MouseDblClick += OnMouseDblClick; else g.Turtle_MouseDblClick -= OnMouseDblClick; }
            else if (hash == hashOnMouseDown) { if (g == null) return; if (on) g.Turtle_MouseDown += OnMouseDown; else g.Turtle_MouseDown -= OnMouseDown; }
            else if (hash == hashOnMouseUp) { if (g == null) return; if (on) g.Turtle_MouseUp += OnMouseUp; else g.Turtle_MouseUp -= OnMouseUp; }
            else if (hash == hashOnMouseMove) { if (g == null) return; if (on) g.Turtle_MouseMove += OnMouseMove; else g.Turtle_MouseMove -= OnMouseMove; }
            else if (hash == hashOnTurtleClicked) { if (g == null) return; if (on) g.Turtle_TurtleClick += OnTurtleClick; else g.Turtle_TurtleClick -= OnTurtleClick; }
            else if (hash == hashOnKeyDown) { if (g == null) return; if (on) g.Turtle_KeyDown += OnKeyDown; else g.Turtle_KeyDown -= OnKeyDown; }
            else if (hash == hashOnKeyUp) { if (g == null) return; if (on) g.Turtle_KeyUp += OnKeyUp; else g.Turtle_KeyUp -= OnKeyUp; }
            else
            {
                // ONSIGNAL<name>: the turtle listens to the signals while it has at least one such procedure
                signalHandlers += on ? 1 : -1;
                if (on && signalHandlers == 1) Workspace.AddSignaledTurtle(this);
                else if (!on && signalHandlers == 0) Workspace.RemoveSignaledTurtle(this);
            }
            canCollide = events.ContainsKey(hashOnTurtleCollision) || events.ContainsKey(hashOnTurtleInteraction);
        }

        VTEntry Handler(int hash)
        {
            VTEntry entry;
            lock (events) events.TryGetValue(hash, out entry);
            return entry;
        }

        object RunHandler(Function f, object[] args)
        {
            if (f.ArgMaxCount < args.Length) Array.Resize(ref args, f.ArgMaxCount);
            object result;
            if (!RunCode(f, args, null, false, out result)) Report(FunctionMessages.EventFuncFailed);
            return result;
        }

        /// <summary>
        /// Queues the event procedure on the turtle.
        /// </summary>
        void Raise(int hash, params object[] args)
        {
            VTEntry entry = Handler(hash);
            if (entry != null) Enqueue(() => RunHandler(entry.Ref, args));
        }

        /// <summary>
        /// Runs the event procedure at once inside the running code of this turtle (walls, collisions).
        /// </summary>
        object RaiseInline(int hash, params object[] args)
        {
            VTEntry entry = Handler(hash);
            if (entry == null) return null;
            Workspace w = W;
            string err = w.Error;
            LogoRunException exc = w.Exception;
            object result = RunHandler(entry.Ref, args);
            w.Error = err;
            w.Exception = exc;
            return result;
        }

        static LogoArray Pos(Vector3 v)
        {
            return new LogoArray(v.X, v.Y);
        }

        static object[] MouseArgs(MouseActionEvArgs e)
        {
            return new object[] { new LogoArray(e.X, e.Y), (double)(int)e.NowUsed, (double)(int)e.State };
        }

        void OnMouseClick(object sender, MouseActionEvArgs e) { Raise(hashOnMouseClick, MouseArgs(e)); }
        void OnMouseDblClick(object sender, MouseActionEvArgs e) { Raise(hashOnMouseDblClick, MouseArgs(e)); }
        void OnMouseDown(object sender, MouseActionEvArgs e) { Raise(hashOnMouseDown, MouseArgs(e)); }
        void OnMouseUp(object sender, MouseActionEvArgs e) { Raise(hashOnMouseUp, MouseArgs(e)); }
        void OnMouseMove(object sender, MouseActionEvArgs e) { Raise(hashOnMouseMove, MouseArgs(e)); }
        void OnTurtleClick(object sender, MouseActionEvArgs e) { if (e.Turtle == this) Raise(hashOnTurtleClicked, MouseArgs(e)); }
        void OnKeyDown(object sender, KeyActionEvArgs e) { Raise(hashOnKeyDown, e.Key, (double)e.Code, (double)(int)e.ModifierKeys); }
        void OnKeyUp(object sender, KeyActionEvArgs e) { Raise(hashOnKeyUp, e.Key, (double)e.Code, (double)(int)e.ModifierKeys); }

        void OnWorldChanged(object sender, BoundsChangedEventArgs e)
        {
            Raise(hashOnWorldChanged, new LogoArray(e.Left, e.Left + e.Width, e.Top, e.Top - e.Height));
        }

        // raised by the other turtle's thread too: queued
        void OnTurtleInteract(object sender, TurtleInteractionEventArgs e)
        {
            Raise(hashOnTurtleInteraction, e.OtherTurtle, Pos(e.VDir), e.Mag, e.DRest);
        }

        // raised by the moving turtle itself: run at once, it replaces the bounce
        void OnWallCollided(object sender, WallCollisionEventArgs e)
        {
            RaiseInline(hashOnWallCollided, e.WallCollided.ToString().ToLower(), Pos(e.VDir), e.DRest);
        }

        // raised by the moving turtle itself: run at once, its output is the weight of the collision
        double OnTurtlesCollide(object sender, TurtleCollisionEventArgs e)
        {
            object weight = RaiseInline(hashOnTurtleCollision, e.OtherTurtle, Pos(e.VDir), e.AtDistance);
            LogoExpression.ProcessPromise(ref weight);
            return weight is double ? (double)weight : 1.0;
        }

        /// <summary>
        /// A signal from any turtle: the ONSIGNAL procedure of this turtle runs in its queue (at once if this
        /// turtle raised it itself); a blocking signal waits for the stored task. Must not block.
        /// </summary>
        public void ProcessSignal(object sender, SignalEventArgs e)
        {
            VTEntry entry = Handler(e.Hash);
            if (entry == null) return;
            object[] args = { e.Name, e.Data ?? new LogoList(), e.Turtle }; // SIGNAL without data: an empty list
            Task task;
            if (Thread.CurrentThread == runThread) task = Task.FromResult(RunHandler(entry.Ref, args));
            else task = Enqueue(() => RunHandler(entry.Ref, args));
            if (e.Tasks != null) e.Tasks.Store(task);
        }

        /// <summary>
        /// The nearest other turtle in the way of the move; drest becomes the distance to it.
        /// </summary>
        public TurtleControl DetectTurtleCollision(ref double drest)
        {
            TurtleControl hit = null;
            Workspace w = W;
            foreach (TurtleControl o in Snapshot())
                if (o != this && o.State != TState.CLOSED && w.TurtleOnDir(o.W, ref drest)) hit = o;
            return hit;
        }

        #endregion

        #region DESTROY, CLEARALL and closing

        /// <summary>
        /// After every job, on the turtle's thread and without the lock: carries out CLEARALL or DESTROY.
        /// </summary>
        void AfterRun()
        {
            TurtleControl f = first;
            if (restartRequested || (this == f && W.DestroyRequested))
            {
                restartRequested = false;
                foreach (TurtleControl t in Snapshot())
                    if (t != f) t.Close();
                if (this == f) Restart();
                else
                {
                    f.cts.Cancel();
                    Task.Factory.StartNew(f.Restart, CancellationToken.None, TaskCreationOptions.HideScheduler, f.scheduler);
                }
            }
            else if (W.DestroyRequested)
            {
                if (IsCurrent) SetCurrentTo(f);
                Close();
            }
        }

        /// <summary>
        /// The first turtle starts again: new Turtle and Workspace, clean screen and text, static state reset.
        /// </summary>
        void Restart()
        {
            TurtleControl prev = current;
            Turtle old = turtle;
            Detach();
            old.Dispose();
            // waits until all image layers are gone, only then the Workspace counter may start again
            if (grfxOut != null) grfxOut.ClearAll();
            if (txtOut != null) txtOut.ClearAll();
            Workspace.Reset();
            Function.ResetAnonymousCounter();
            TimerControl.Restart();
            cts = CancellationTokenSource.CreateLinkedTokenSource(disposeAllCts.Token);
            current = this;
            instances = 1;
            turtle = NewTurtle(old.Name, null);
            turtle.CodeDir = old.CodeDir;
            Register();
            TurtleChanged?.Invoke(this, new TurtleChangedEventArgs(prev, true));
        }

        /// <summary>
        /// Closes the turtle for good: no more jobs, events and signals parted, its code and timers stopped;
        /// the Turtle with its Workspace is released on its own thread after what is still queued.
        /// </summary>
        Task Close()
        {
            lock (sync)
            {
                if (State == TState.CLOSED) return Task.FromResult<object>(null);
                State = TState.CLOSED;
            }
            Detach();
            if (Thread.CurrentThread == runThread)
            {
                Release();
                return Task.FromResult<object>(null);
            }
            return Task.Factory.StartNew(Release, CancellationToken.None, TaskCreationOptions.HideScheduler, scheduler);
        }

        /// <summary>
        /// Takes the turtle out of the registry, parts its events and signals and stops its code and timers.
        /// </summary>
        void Detach()
        {
            Unregister();
            DisableAll();
            Workspace.RemoveSignaledTurtle(this);
            cts.Cancel();
        }

        void Release()
        {
            Turtle t = turtle;
            t.Dispose();
            scheduler.Dispose();
        }

        #endregion
    }
}
