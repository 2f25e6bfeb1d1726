using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace Logos
{
    /// <summary>
    /// A Workspace is a collection of scoped variables and a connection to the
    /// execution environment via text channels. 
    /// </summary>
    public sealed partial class Workspace : IDisposable
    {
        /// <summary>
        /// The SignalEventHandler that is called by this instance.
        /// </summary>
        public static event SignalEventHandler Turtle_Signal
        {
            add
            {
                SignalEventHandler handler = signalHandler;
                SignalEventHandler assumed;
                // This is lock-free subscription. The combined delegate is stored only if the
                // field still holds the delegate it was built from. If another thread changed it
                // meanwhile, CompareExchange returns that newer value and the loop retries with
                // it, so no concurrent add or remove is lost. Every event accessor in this class
                // uses this pattern.
                do
                {
                    assumed = handler;
                    SignalEventHandler value2 = (SignalEventHandler)Delegate.Combine((Delegate)assumed, (Delegate)value);
                    handler = Interlocked.CompareExchange<SignalEventHandler>(ref signalHandler, value2, assumed);
                }
                while (handler != assumed);
            }
            remove
            {
                SignalEventHandler handler = signalHandler;
                SignalEventHandler assumed;
                // Delegate.Remove returns the list unchanged when the handler is not in it, so
                // removing an unknown handler is a no-op.
                do
                {
                    assumed = handler;
                    SignalEventHandler value2 = (SignalEventHandler)Delegate.Remove((Delegate)assumed, (Delegate)value);
                    handler = Interlocked.CompareExchange<SignalEventHandler>(ref signalHandler, value2, assumed);
                }
                while (handler != assumed);
            }
        }

        /// <summary>
        /// Add TurtleControl to the list of signaled turtles.
        /// </summary>
        /// <param name="t"></param>
        public static void AddSignaledTurtle(TurtleControl t)
        {
            // Monitor.Enter sets lockTaken only when the lock is acquired, so the finally block
            // never exits a monitor it does not own. Every lock in this class follows this
            // pattern.
            bool lockTaken = false;
            List<TurtleControl> lockObj = signaledTurtles;
            try
            {
                Monitor.Enter(lockObj, ref lockTaken);

                // The Contains check keeps a turtle from being subscribed twice, which would
                // deliver each signal to it twice. The subscription and the list change happen
                // under one lock so they stay in step.
                if (!signaledTurtles.Contains(t))
                {
                    Workspace.Turtle_Signal += new SignalEventHandler(t.ProcessSignal);
                    signaledTurtles.Add(t);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObj);
                }
            }
        }

        /// <summary>
        /// Remove TurtleControl from the list of signaled turtles.
        /// </summary>
        /// <param name="t"></param>
        public static void RemoveSignaledTurtle(TurtleControl t)
        {
            bool lockTaken = false;
            List<TurtleControl> lockObj = signaledTurtles;
            try
            {
                Monitor.Enter(lockObj, ref lockTaken);

                // When no handler is subscribed, neither the event nor the list is changed. The
                // new delegate matches the one added in AddSignaledTurtle because delegates
                // compare by target and method.
                if (signalHandler != null)
                {
                    Workspace.Turtle_Signal -= new SignalEventHandler(t.ProcessSignal);
                    signaledTurtles.Remove(t);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObj);
                }
            }
        }

        /// <summary>
        /// Raise the signal.
        /// </summary>
        /// <param name="name">The name of the signal.</param>
        public void OnSignal(string name, object data, int hash = 0)
        {
            bool lockTaken = false;
            List<string> lockObj = raisedSignalNames;
            try
            {
                Monitor.Enter(lockObj, ref lockTaken);

                // A waiter that receives the signal through SignalWaitEvent.Signal consumes it.
                // Only when Signal returns false is the name recorded, and only once, so repeated
                // unheard signals of the same name collapse into one entry.
                if (!SignalWaitEvent.Signal(Parent.Ctrl, name))
                {
                    if (!raisedSignalNames.Contains(name))
                        raisedSignalNames.Add(name);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObj);
                }
            }

            bool lockTaken2 = false;
            List<TurtleControl> lockObj2 = signaledTurtles;
            try
            {
                // Subscribers run while signaledTurtles is locked, so AddSignaledTurtle and
                // RemoveSignaledTurtle on other threads wait until every handler has returned. The
                // null task list means nobody waits for the handlers to finish.
                Monitor.Enter(lockObj2, ref lockTaken2);

                if (signalHandler != null)
                    signalHandler(this, new SignalEventArgs(hash, name, data, Parent.Ctrl, null));
            }
            finally
            {
                if (lockTaken2)
                {
                    Monitor.Exit(lockObj2);
                }
            }
        }

        /// <summary>
        /// Raise the signal (blocking).
        /// </summary>
        /// <param name="name">The name of the signal.</param>
        public void OnBlockingSignal(string name, object data, int hash = 0)
        {
            // Once cancellation is requested, the signal is dropped entirely: no waiter is woken,
            // no name is recorded and no subscriber is called.
            if (ct.IsCancellationRequested)
                return;

            bool lockTaken = false;
            List<string> lockObj = raisedSignalNames;
            try
            {
                Monitor.Enter(lockObj, ref lockTaken);

                if (!SignalWaitEvent.Signal(Parent.Ctrl, name))
                {
                    if (!raisedSignalNames.Contains(name))
                        raisedSignalNames.Add(name);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObj);
                }
            }

            SignalTaskList otasks = null;
            bool lockTaken2 = false;
            List<TurtleControl> lockObj2 = signaledTurtles;
            try
            {
                Monitor.Enter(lockObj2, ref lockTaken2);

                // The task list is sized from signaledTurtles.Count while the lock holds that list
                // steady. With no handler subscribed, otasks stays null and nothing is waited for.
                if (signalHandler != null)
                {
                    // invoke all subscribers and wait for all subscribers.
                    otasks = new SignalTaskList(signaledTurtles.Count);
                    signalHandler(this, new SignalEventArgs(hash, name, data, Parent.Ctrl, otasks));
                }
            }
            finally
            {
                if (lockTaken2)
                {
                    Monitor.Exit(lockObj2);
                }
            }

            // The wait runs after the lock is released, so turtles can be added or removed and
            // other signals raised while this thread waits. ct ends the wait early.
            if (otasks != null)
                otasks.Wait(ct);
        }

        /// <summary>
        /// Wait for a signal for some milliseconds.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="timeout"></param>
        public void WaitForSignal(string name, int timeout)
        {
            SignalWaitEvent se;
            bool lockTaken = false;
            List<string> lockObj = raisedSignalNames;
            try
            {
                Monitor.Enter(lockObj, ref lockTaken);
                // The wait event is created under the raisedSignalNames lock, the same lock
                // OnSignal holds while deciding whether a waiter took the signal. The blocking
                // wait runs outside the lock, and using disposes the event even when Wait throws.
                se = SignalWaitEvent.New(name); 
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObj);
                }
            }

            using (se) se.Wait(timeout, ct);
        }

        /// <summary>
        /// Wait for a signal for some milliseconds.
        /// </summary>
        /// <param name="t"></param>
        /// <param name="name"></param>
        /// <param name="timeout"></param>
        public void WaitForSignal(TurtleControl t, string name, int timeout)
        {
            SignalWaitEvent se;
            // A turtle waiting for its own signal is rejected with TurtleWaitMyself, which is
            // stored in Error before the throw.
            if (!Object.ReferenceEquals(t, Parent.Ctrl))
            {
                bool lockTaken = false;
                List<string> lockObj = raisedSignalNames;
                try
                {
                    Monitor.Enter(lockObj, ref lockTaken);
                    // When ResetSignal returns true, the call returns without creating or waiting
                    // on an event. The finally block still releases the lock.
                    if (t.Workspace.ResetSignal(name))
                        return;

                    se = SignalWaitEvent.New(t, name);
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(lockObj);
                    }
                }

                using (se) se.Wait(timeout, ct);
            }
            else
            {
                Error = TurtleCtrlNames.TurtleWaitMyself;
                throw new LogoRunException(Error, null);
            }
        }

        /// <summary>
        /// Wait for a signal for some milliseconds.
        /// </summary>
        /// <param name="tlist"></param>
        /// <param name="name"></param>
        /// <param name="timeout"></param>
        public void WaitForSignal(ILogoRCollection tlist, string name, int timeout)
        {
            TurtleControl _t = Parent.Ctrl;
            SignalWaitEvent se;
            bool lockTaken = false;
            List<string> lockObj = raisedSignalNames;
            try
            {
                Monitor.Enter(lockObj, ref lockTaken);
                List<TurtleControl> tcolls = new List<TurtleControl>(tlist.Count);
                // Every element is checked before any event is created. One non-turtle, or the
                // caller's own turtle, aborts the whole wait with an exception and nothing is
                // waited on.
                foreach (object o in tlist)
                {
                    TurtleControl tc = o as TurtleControl;
                    if (tc != null)
                    {
                        if (!Object.ReferenceEquals(_t, tc))
                        {
                            tcolls.Add(tc);
                        }
                        else
                        {
                            Error = TurtleCtrlNames.TurtleWaitMyself;
                            throw new LogoRunException(Error, null);
                        }
                    }
                    else
                    {
                        Error = ParserMessages.ExpectedTurtle;
                        throw new LogoRunException(Error, null);
                    }
                }

                se = SignalWaitEvent.New(tcolls, name);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObj);
                }
            }

            using (se) se.Wait(timeout, ct);
        }

        public void WaitForSignal(object targ, string name, int timeout)
        {
            // A collection is tried before a single turtle. Any other object, including null,
            // throws ExpectedTurtleOrCollection.
            ILogoRCollection tlist = targ as ILogoRCollection;
            if (tlist != null)
            {
                WaitForSignal(tlist, name, timeout);
                return;
            }

            TurtleControl t = targ as TurtleControl;
            if (t != null)
            {
                WaitForSignal(t, name, timeout);
                return;
            }

            Error = ParserMessages.ExpectedTurtleOrCollection;
            throw new LogoRunException(Error, null);
        }

        /// <summary>
        /// Remove subscribers from events TextOutput and GrfxOutput.
        /// </summary>
        public void Disconnect()
        {
            // The removed handler is rebuilt from TextTarget.WriteLine and matches the subscribed
            // one because delegates compare by target and method. Clearing both targets makes a
            // second Disconnect a no-op.
            if (TextTarget != null)
            {
                TextOutput -= new TextOutputEventHandler(TextTarget.WriteLine);
                TextTarget = null;
            }

            if (GrfxTarget != null)
            {
                GrfxTarget.Forget(this);
                GrfxTarget = null;
            }
        }

        /// <summary>
        /// Test whether this instance is disposed or not.
        /// </summary>
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Call the Dispose() to remove all local and global variables.
        /// Connection to text and graphic I/O will be forgotten.
        /// The caller must assure there is not pending computations uding
        /// this instance of Workspace before calling this method.
        /// </summary>
        public void Dispose()
        {
            // IsDisposed is set before cleanup, so repeated Dispose calls return at once. Cleanup
            // disconnects I/O first, then pops local scopes down to 0 and clears globals.
            if (!IsDisposed)
            {
                IsDisposed = true;

                Disconnect();
                localVariables.PopTo(0);
                globalVariables.Clear();
            }
        }

        /// <summary>
        /// Get the informal representation of this instance.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Without a Parent, the name falls back to "unhandled".
            if (Parent != null)
                return Parent.Name;

            return "unhandled";
        }

        /// <summary>
        /// The TextOutputEventHandler to be called by this instance.
        /// </summary>
        public event TextOutputEventHandler TextOutput
        {
            add
            {
                TextOutputEventHandler handler = textOutputPrimary;
                TextOutputEventHandler assumed;
                do
                {
                    assumed = handler;
                    TextOutputEventHandler value2 = (TextOutputEventHandler)Delegate.Combine((Delegate)assumed, (Delegate)value);
                    handler = Interlocked.CompareExchange<TextOutputEventHandler>(ref textOutputPrimary, value2, assumed);
                }
                while (handler != assumed);
            }
            remove
            {
                TextOutputEventHandler handler = textOutputPrimary;
                TextOutputEventHandler assumed;
                do
                {
                    assumed = handler;
                    TextOutputEventHandler value2 = (TextOutputEventHandler)Delegate.Remove((Delegate)assumed, (Delegate)value);
                    handler = Interlocked.CompareExchange<TextOutputEventHandler>(ref textOutputPrimary, value2, assumed);
                }
                while (handler != assumed);
            }
        }

        /// <summary>
        /// Raise the text output event.
        /// </summary>
        /// <param name="msg">The text to be output.</param>
        public void OnTextOutput(string msg)
        {
            // With no subscriber, the message is discarded.
            if (textOutputPrimary != null)
                textOutputPrimary(this, new TextOutputEventArgs(msg));
        }

        /// <summary>
        /// The TextOutputEventHandler to be called by this instance for errors.
        /// </summary>
        public event TextOutputEventHandler ErrOutput
        {
            add
            {
                TextOutputEventHandler handler = textOutputSecondary;
                TextOutputEventHandler assumed;
                do
                {
                    assumed = handler;
                    TextOutputEventHandler value2 = (TextOutputEventHandler)Delegate.Combine((Delegate)assumed, (Delegate)value);
                    handler = Interlocked.CompareExchange<TextOutputEventHandler>(ref textOutputSecondary, value2, assumed);
                }
                while (handler != assumed);
            }
            remove
            {
                TextOutputEventHandler handler = textOutputSecondary;
                TextOutputEventHandler assumed;
                do
                {
                    assumed = handler;
                    TextOutputEventHandler value2 = (TextOutputEventHandler)Delegate.Remove((Delegate)assumed, (Delegate)value);
                    handler = Interlocked.CompareExchange<TextOutputEventHandler>(ref textOutputSecondary, value2, assumed);
                }
                while (handler != assumed);
            }
        }

        /// <summary>
        /// Raise the error output event.
        /// </summary>
        /// <param name="msg">The text to be output.</param>
        public void OnErrOutput(string msg)
        {
            // With no subscriber, the error text is discarded.
            if (textOutputSecondary != null)
                textOutputSecondary(this, new TextOutputEventArgs(msg));
        }

        /// <summary>
        /// Event for handling graphic commands that applies to all Worlds.
        /// </summary>
        public static event GrfxOutputEventHandler GrfxOutputCommon
        {
            add
            {
                GrfxOutputEventHandler handler = grfxOutputShared;
                GrfxOutputEventHandler assumed;
                do
                {
                    assumed = handler;
                    GrfxOutputEventHandler value2 = (GrfxOutputEventHandler)Delegate.Combine((Delegate)assumed, (Delegate)value);
                    handler = Interlocked.CompareExchange<GrfxOutputEventHandler>(ref grfxOutputShared, value2, assumed);
                }
                while (handler != assumed);
            }
            remove
            {
                GrfxOutputEventHandler handler = grfxOutputShared;
                GrfxOutputEventHandler assumed;
                do
                {
                    assumed = handler;
                    GrfxOutputEventHandler value2 = (GrfxOutputEventHandler)Delegate.Remove((Delegate)assumed, (Delegate)value);
                    handler = Interlocked.CompareExchange<GrfxOutputEventHandler>(ref grfxOutputShared, value2, assumed);
                }
                while (handler != assumed);
            }
        }

        /// <summary>
        /// The GrfxOutputEventHandler to be called by this instance.
        /// </summary>
        public event GrfxOutputEventHandler GrfxOutput
        {
            add
            {
                GrfxOutputEventHandler handler = grfxOutputLocal;
                GrfxOutputEventHandler assumed;
                do
                {
                    assumed = handler;
                    GrfxOutputEventHandler value2 = (GrfxOutputEventHandler)Delegate.Combine((Delegate)assumed, (Delegate)value);
                    handler = Interlocked.CompareExchange<GrfxOutputEventHandler>(ref grfxOutputLocal, value2, assumed);
                }
                while (handler != assumed);
            }
            remove
            {
                GrfxOutputEventHandler handler = grfxOutputLocal;
                GrfxOutputEventHandler assumed;
                do
                {
                    assumed = handler;
                    GrfxOutputEventHandler value2 = (GrfxOutputEventHandler)Delegate.Remove((Delegate)assumed, (Delegate)value);
                    handler = Interlocked.CompareExchange<GrfxOutputEventHandler>(ref grfxOutputLocal, value2, assumed);
                }
                while (handler != assumed);
            }
        }

        /// <summary>
        /// Raise the graphic output event.
        /// </summary>
        /// <param name="op"></param>
        public void OnGrfxOutput(GrfxOperation op)
        {
            if (grfxOutputLocal != null)
                grfxOutputLocal(this, new GrfxOutputEventArgs(op));
        }

        /// <summary>
        /// For text graphic, we need to output without using the ParseTree.
        /// TextGraphicController uses this method to raise the OnGrfxEvent.
        /// </summary>
        /// <param name="op"></param>
        public void OnGrfxMoveTurn(GrfxOperation op)
        {
            if (grfxOutputLocal != null)
            {
                grfxOutputLocal(this, new GrfxMoveTurnEventArgs(new Vector3(turtlePos), new Vector3(turtleDir), turtleVisible, op));
            }
        }

        /// <summary>
        /// Set a point (a pixel) in the graphic window
        /// </summary>
        /// <param name="c"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public void OnGrfxSetPoint(LogoColor c, double x, double y, bool blend = false)
        {
            if (grfxOutputLocal != null)
                grfxOutputLocal(this, new GrfxPointEventArgs(c, x, y, blend));
        }

        /// <summary>
        /// Set a point (a pixel) in the 3d graphic window
        /// </summary>
        /// <param name="c"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public void OnGrfxSetPoint(LogoColor c, double x, double y, double z, bool blend = false)
        {
            if (grfxOutputLocal != null)
                grfxOutputLocal(this, new GrfxPointEventArgs(c, x, y, z, blend));
        }

        /// <summary>
        /// Stamp an image to a point in the graphic window.
        /// </summary>
        /// <param name="img"></param>
        /// <param name="alpha"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public void OnGrfxStampImage(LogoImage img, double alpha, double x, double y)
        {
            if (grfxOutputLocal != null)
                grfxOutputLocal(this, new GrfxImageEventArgs(img, alpha, x, y));
        }

        /// <summary>
        /// Stamp an image to a point in the 3d graphic window.
        /// </summary>
        /// <param name="img"></param>
        /// <param name="alpha"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public void OnGrfxStampImage(LogoImage img, double alpha, double x, double y, double z)
        {
            if (grfxOutputLocal != null)
                grfxOutputLocal(this, new GrfxImageEventArgs(img, alpha, x, y, z));
        }

        /// <summary>
        /// Invoke rendering of a Function 'f'.
        /// </summary>
        /// <param name="f">The Function object that will be rendered by the graphic window.</param>
        /// <param name="alpha">The transparency of the image after rendering.</param>
        /// <param name="p0">The starting point of the rendering.</param>
        /// <param name="p1">The ending point of the rendering.</param>
        /// <param name="m">The drawing mode: Static, Image or Step.</param>
        public void OnGrfxRenderFn(Function f, double alpha, Vector2 p0, Vector2 p1, GrfxRenderEventArgs.Mode m)
        {
            if (grfxOutputLocal != null)
                grfxOutputLocal(this, new GrfxRenderEventArgs(f, alpha, p0, p1, m));
        }

        /// <summary>
        /// Set image for the turtle. The current heading image (LogoImage) and the current 
        /// heading (nHeadings) are stored in the GrfxTurtleImageEventArgs class. This method
        /// will set the turtle image name to "user", indicating the user LogoImage.
        /// </summary>
        /// <param name="headingImg"></param>
        /// <param name="currentImg"></param>
        public void OnGrfxTurtleImage(LogoImage headingImg, LogoImage currentImg, int nHeadings)
        {
            // TurtleImgName is updated even when no graphics listener is attached. "user" marks a
            // user-supplied image or color, and TurtleImgColor compares against it.
            TurtleImgName = "user";
            if (grfxOutputLocal != null)
                grfxOutputLocal(this, new GrfxTurtleImageEventArgs(headingImg, currentImg, nHeadings));
        }

        /// <summary>
        /// Set a new pre-defined image for the turtle at its current orientation.
        /// </summary>
        /// <param name="name"></param>
        public void OnGrfxTurtleImage(string name)
        {
            TurtleImgName = name;
            if (grfxOutputLocal != null)
                grfxOutputLocal(this, new GrfxTurtleImageEventArgs(name));
        }

        /// <summary>
        /// Set a new pre-defined image with new color.
        /// </summary>
        /// <param name="c"></param>
        public void OnGrfxTurtleImage(LogoColor c)
        {
            // Setting a color also switches the image name to "user".
            TurtleImgName = "user";
            if (grfxOutputLocal != null)
                grfxOutputLocal(this, new GrfxTurtleImageEventArgs(c));
        }

        /// <summary>
        /// Call this method when one of the Pen commands PenUp/PenDown, Pen Color,
        /// Pen Size is invoked. The current pen state is passed on for the
        /// subsequent drawlines.
        /// </summary>
        public void OnGrfxPenChange(PenAction mode)
        {
            if (grfxOutputLocal != null)
                grfxOutputLocal(this, new GrfxPenEventArgs(mode, turtlePenDown, turtlePenSize, turtlePenColor));
        }

        /// <summary>
        /// Call this method when one of the Background commands is invoked.
        /// The current background color and image are passed on.
        /// </summary>
        public void OnGrfxBkgChange(BkgMode mode)
        {
            if (grfxOutputLocal != null)
                grfxOutputLocal(this, new GrfxBkgEventArgs(mode, turtleBkgColor, turtleBkgImage));
        }

        /// <summary>
        /// Raise the event to draw a line from x0,y0 to x1,y1.  This method is the fastest way 
        /// to draw a line in the graphic window.
        /// Please note that this method won't leave each turle at its ending position.
        /// Subsequent move commands for each turtle will be based on its own turtlePos/Dir.
        /// </summary>
        /// <param name="x0">x-coordinate for the starting point.</param>
        /// <param name="y0">y-coordinate for the starting point.</param>
        /// <param name="x1">x-coordinate for the ending point.</param>
        /// <param name="y1">y-coordinate for the ending point.</param>
        public void OnDrawLine(double x0, double y0, double x1, double y1)
        {
            // raise the Grfx event
            if (grfxOutputLocal != null)
                grfxOutputLocal(this, new GrfxLineEventArgs(x0, y0, x1, y1));
        }

        /// <summary>
        /// Raise the event to draw an arc with a radius and a center as specified in the
        /// parameters. The current turtle position and heading are passed along.
        /// </summary>
        /// <param name="mode">The drawing mode.</param>
        /// <param name="angle">The starting angle of drawing.</param>
        /// <param name="sweep">The sweeping angle of the arc.</param>
        /// <param name="radius">The radius of the arc.</param>
        public void OnGrfxArcDraw(ArcMode mode, double angle, double sweep, double radius, Vector3 center)
        {
            if (grfxOutputLocal != null)
                grfxOutputLocal(this, new GrfxArcEventArgs(mode, angle, sweep, radius, center,
                    new Vector3(turtlePos), new Vector3(turtleDir), turtleVisible));
        }

        /// <summary>
        /// Call this method if a change is made to world Refresh or Antialiasing.
        /// </summary>
        public void OnGrfxWorldChange(bool val, WorldParameter p)
        {
            string pkey = String.Empty;

            // The parameter is mapped to its configuration key first. An unsupported one throws
            // before the lock is taken, so nothing is stored or raised.
            switch (p)
            {
                case WorldParameter.Refresh:
                    pkey = "refresh";
                    break;
                case WorldParameter.Antialiasing:
                    pkey = "antialiasing";
                    break;
                default:
                    throw new ArgumentException("Parameter not supported."); 
            }
            bool lockTaken = false;
            GrfxWorldEventArgs e;
            object lockObj = worldChanging;
            try
            {
                // poolConfig is shared, since the static OnGuiWorldChange writes it too. This
                // overload stores there but notifies only this instance's local listeners. Holding
                // worldChanging keeps the store and the event together, so listeners see changes
                // in the order they were stored.
                Monitor.Enter(lockObj, ref lockTaken);

                // set local copies
                poolConfig.InternalSet(pkey, val);

                e = new GrfxWorldEventArgs(val, p);
                if (grfxOutputLocal != null)
                    grfxOutputLocal(this, e);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObj);
                }
            } 
        }

        /// <summary>
        /// Call this method if a change is made to world Scales and Center.
        /// </summary>
        public void OnGrfxWorldChange(double val, WorldParameter p)
        {
            string pkey = String.Empty;

            switch (p)
            {
                case WorldParameter.ScaleX:
                    pkey = "scale_x";
                    break;
                case WorldParameter.ScaleY:
                    pkey = "scale_y";
                    break;
                case WorldParameter.CenterX:
                    pkey = "center_x";
                    break;
                case WorldParameter.CenterY:
                    pkey = "center_y";
                    break;
                default:
                    throw new ArgumentException("Parameter not supported.");
            }

            bool lockTaken = false;
            GrfxWorldEventArgs e;
            object lockObj = worldChanging;
            try
            {
                Monitor.Enter(lockObj, ref lockTaken);
                poolConfig.InternalSet(pkey, val);

                e = new GrfxWorldEventArgs(val, p);
                if (grfxOutputLocal != null)
                    grfxOutputLocal(this, e);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObj);
                }
            } 
        }

        /// <summary>
        /// Call this method if a change is made to world Scales and Center.
        /// </summary>
        public void OnGrfxWorldChange(double val1, double val2, WorldParameter p)
        {
            string pkey1 = String.Empty, pkey2 = String.Empty;

            switch (p)
            {
                case WorldParameter.ScaleXY:
                    pkey1 = "scale_x";
                    pkey2 = "scale_y";
                    break;
                case WorldParameter.CenterXY:
                    pkey1 = "center_x";
                    pkey2 = "center_y";
                    break;
                default:
                    throw new ArgumentException("Not a multi-value change.");
            }

            bool lockTaken = false;
            GrfxWorldEventArgs e;
            object lockObj = worldChanging;
            try
            {
                // Both keys are written under one lock, so another holder of worldChanging never
                // sees only one half of the pair updated.
                Monitor.Enter(lockObj, ref lockTaken);
                poolConfig.InternalSet(pkey1, val1);
                poolConfig.InternalSet(pkey2, val2);

                e = new GrfxWorldEventArgs(val1, val2, p);
                if (grfxOutputLocal != null)
                    grfxOutputLocal(this, e);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObj);
                }
            } 
        }

        /// <summary>
        /// Call this method to change properties refresh/antialiasing
        /// of all instances of world
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="val"></param>
        public static void OnGuiWorldChange(object sender, bool val, WorldParameter p)
        {
            string pkey = String.Empty;

            switch (p)
            {
                case WorldParameter.Refresh:
                    pkey = "refresh";
                    break;
                case WorldParameter.Antialiasing:
                    pkey = "antialiasing";
                    break;
                default:
                    throw new ArgumentException("Parameter not supported.");
            }

            bool lockTaken = false;
            GrfxWorldEventArgs e;
            object lockObj = worldChanging;
            try
            {
                // Unlike OnGrfxWorldChange, this raises the shared event with the caller's sender,
                // reaching every subscriber of GrfxOutputCommon.
                Monitor.Enter(lockObj, ref lockTaken);

                // set local copies
                poolConfig.InternalSet(pkey, val);

                e = new GrfxWorldEventArgs(val, p);
                if (grfxOutputShared != null)
                    grfxOutputShared(sender, e);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObj);
                }
            } 
        }

        /// <summary>
        /// Call this method to change properties scale_x/center_x,
        /// scale_y/center_y of all instances of world
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="val"></param>
        public static void OnGuiWorldChange(object sender, double val, WorldParameter p)
        {
            string pkey = String.Empty;

            switch (p)
            {
                case WorldParameter.ScaleX:
                    pkey = "scale_x";
                    break;
                case WorldParameter.ScaleY:
                    pkey = "scale_y";
                    break;
                case WorldParameter.CenterX:
                    pkey = "center_x";
                    break;
                case WorldParameter.CenterY:
                    pkey = "center_y";
                    break;
                default:
                    throw new ArgumentException("Parameter not supported.");
            }

            bool lockTaken = false;
            GrfxWorldEventArgs e;
            object lockObj = worldChanging;
            try
            {
                Monitor.Enter(lockObj, ref lockTaken);

                // set local copies
                poolConfig.InternalSet(pkey, val);

                e = new GrfxWorldEventArgs(val, p);
                if (grfxOutputShared != null)
                    grfxOutputShared(sender, e);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObj);
                }
            } 
        }

        /// <summary>
        /// Call this method to change properties scale_x/center_x,
        /// scale_y/center_y of all instances of world
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="val1"></param>
        /// <param name="val2"></param>
        public static void OnGuiWorldChange(object sender, double val1, double val2, WorldParameter p)
        {
            string pkey1 = String.Empty, pkey2 = String.Empty;

            switch (p)
            {
                case WorldParameter.ScaleXY:
                    pkey1 = "scale_x";
                    pkey2 = "scale_y";
                    break;
                case WorldParameter.CenterXY:
                    pkey1 = "center_x";
                    pkey2 = "center_y";
                    break;
                default:
                    throw new ArgumentException("Not a multi-value change.");
            }

            bool lockTaken = false;
            GrfxWorldEventArgs e;
            object lockObj = worldChanging;
            try
            {
                Monitor.Enter(lockObj, ref lockTaken);

                // set local copies
                poolConfig.InternalSet(pkey1, val1);
                poolConfig.InternalSet(pkey2, val2);

                e = new GrfxWorldEventArgs(val1, val2, p);
                if (grfxOutputShared != null)
                    grfxOutputShared(sender, e);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObj);
                }
            } 
        }

        /// <summary>
        /// Find the scale_x/center_x/refresh value and the other world parameters.
        /// </summary>
        /// <returns></returns>
        public static object GetWorldParameter(WorldParameter p)
        {
            // Only single-value parameters are answered. ScaleXY, CenterXY and any other value
            // return null.
            switch (p)
            {
                case WorldParameter.ScaleX:
                    return poolConfig["scale_x"];
                case WorldParameter.ScaleY:
                    return poolConfig["scale_y"];
                case WorldParameter.CenterX:
                    return poolConfig["center_x"];
                case WorldParameter.CenterY:
                    return poolConfig["center_y"];
                case WorldParameter.Refresh:
                    return poolConfig["refresh"];
                case WorldParameter.Antialiasing:
                    return poolConfig["antialiasing"];
            }

            return null;
        }

        /// <summary>
        /// Check whether the turle is visible or not.
        /// </summary>
        public bool TurtleVisible
        {
            get { return turtleVisible; }
            set
            {
                // The event is raised only on an actual change; setting the current value does
                // nothing.
                if (turtleVisible != value)
                {
                    turtleVisible = value;
                    OnGrfxMoveTurn(GrfxOperation.Visibility);
                }
            }
        }

        /// <summary>
        /// The name of the current turtle image; "user" for a user image or color.
        /// </summary>
        public string TurtleImgName { get; private set; }

        /// <summary>
        /// New pre-defined image with new color.  In addition to Grfx.Output event,
        /// turtleImgClr is a read/write Workspace property.
        /// </summary>
        public LogoColor TurtleImgColor
        {
            get { return turtleImgColor; }
            set
            {
                // A different color code forces the update, and so does a current image name other
                // than "user". This lets the same color be re-applied after a named image replaced
                // it. Colors are compared by Code only.
                if ((turtleImgColor.Code != value.Code) || (TurtleImgName != "user"))
                {
                    turtleImgColor = value;
                    OnGrfxTurtleImage(value);
                }
            }
        }

        /// <summary>
        /// Pen Up = false, Pen Down = true
        /// </summary>
        public bool TurtlePenDown
        {
            get { return turtlePenDown; }
            set
            {
                if (turtlePenDown != value)
                {
                    turtlePenDown = value;
                    OnGrfxPenChange(PenAction.UpDown);
                }
            }
        }

        /// <summary>
        /// Set the current Turtle pen size and raise the pen change event.
        /// </summary>
        public double TurtlePenSize
        {
            get { return turtlePenSize; }
            set
            {
                // Zero or negative sizes are ignored silently. Setting 0 or -2, for example, keeps
                // the old size and raises no event.
                if ((value > 0d) && (turtlePenSize != value))
                {
                    turtlePenSize = value;
                    OnGrfxPenChange(PenAction.Size);
                }
            }
        }

        public Palette TurtleColors { get; private set; }

        /// <summary>
        /// Change the pen color of this Turtle and raise the pen change event.
        /// </summary>
        public LogoColor TurtlePenColor
        {
            get { return turtlePenColor; }
            set
            {
                // Colors with the same Code count as equal and raise no event.
                if (turtlePenColor.Code != value.Code)
                {
                    turtlePenColor = value;
                    OnGrfxPenChange(PenAction.Color);
                }
            }
        }

        public static event WallModeChagedEventHandler WallModeChanged
        {
            add
            {
                WallModeChagedEventHandler handler = wallModeChanged;
                WallModeChagedEventHandler assumed;
                do
                {
                    assumed = handler;
                    WallModeChagedEventHandler value2 = (WallModeChagedEventHandler)Delegate.Combine((Delegate)assumed, (Delegate)value);
                    handler = Interlocked.CompareExchange<WallModeChagedEventHandler>(ref wallModeChanged, value2, assumed);
                }
                while (handler != assumed);
            }
            remove
            {
                WallModeChagedEventHandler handler = wallModeChanged;
                WallModeChagedEventHandler assumed;
                do
                {
                    assumed = handler;
                    WallModeChagedEventHandler value2 = (WallModeChagedEventHandler)Delegate.Remove((Delegate)assumed, (Delegate)value);
                    handler = Interlocked.CompareExchange<WallModeChagedEventHandler>(ref wallModeChanged, value2, assumed);
                }
                while (handler != assumed);
            }
        }

        public static event BoundsChangedEventHandler WorldChanged
        {
            add
            {
                BoundsChangedEventHandler handler = boundsChanged;
                BoundsChangedEventHandler assumed;
                do
                {
                    assumed = handler;
                    BoundsChangedEventHandler value2 = (BoundsChangedEventHandler)Delegate.Combine((Delegate)assumed, (Delegate)value);
                    handler = Interlocked.CompareExchange<BoundsChangedEventHandler>(ref boundsChanged, value2, assumed);
                }
                while (handler != assumed);
            }
            remove
            {
                BoundsChangedEventHandler handler = boundsChanged;
                BoundsChangedEventHandler assumed;
                do
                {
                    assumed = handler;
                    BoundsChangedEventHandler value2 = (BoundsChangedEventHandler)Delegate.Remove((Delegate)assumed, (Delegate)value);
                    handler = Interlocked.CompareExchange<BoundsChangedEventHandler>(ref boundsChanged, value2, assumed);
                }
                while (handler != assumed);
            }
        }

        public static WallMode TurtleMoveMode
        {
            get { return turtleMoveMode; }
            set
            {
                bool lockTaken = false;
                ConcurrentDictionary<int, Variable> lockObj = systemVariables;
                try
                {
                    // The mode is stored in "wall_mode" as the lowercased enum name. The field is
                    // updated, and WallModeChanged raised with a null sender, under the
                    // systemVariables lock.
                    Monitor.Enter(lockObj, ref lockTaken);
                    poolInfo.InternalSet("wall_mode", value.ToString().ToLower());
                    turtleMoveMode = value;
                    if (wallModeChanged != null)
                        wallModeChanged(null, new WallModeChagedEventArgs(value));
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(lockObj);
                    }
                }
            }
        }

        /// <summary>
        /// Called when a world parameter has been changed. This method will
        /// set new walls and raise world parameters changed event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void SetWalls(object sender, BoundsChangedEventArgs e)
        {
            bool lockTaken = false;
            object lockObj = worldChanging;
            try
            {
                // Walls, the wall system variables and the bounds event are all updated under
                // worldChanging, the lock the world-parameter setters use. No other holder of that
                // lock sees a half-updated set of walls.
                Monitor.Enter(lockObj, ref lockTaken);

                // set walls
                walls[0] = new Wall(Wall.Side.Left, e.Left);
                // Right is Left + Width and Bottom is Top - Height, so Y grows upward. Example:
                // Left -200, Width 400, Top 150 and Height 300 give Right 200 and Bottom -150.
                walls[1] = new Wall(Wall.Side.Right, e.Left + e.Width);
                walls[2] = new Wall(Wall.Side.Top, e.Top);
                walls[3] = new Wall(Wall.Side.Bottom, e.Top - e.Height);
                // Front, Back and Inside are fixed at 1, -1 and 0 whatever the bounds are. The
                // slot order 0 to 6 is fixed, and only the first four slots are published as
                // system variables.
                walls[4] = new Wall(Wall.Side.Front, 1.0d);
                walls[5] = new Wall(Wall.Side.Back, -1.0d);
                walls[6] = new Wall(Wall.Side.Inside, 0.0d);

                // set read-only system variable
                poolInfo.InternalSet("wall_left", walls[0].Pos);
                poolInfo.InternalSet("wall_right", walls[1].Pos);
                poolInfo.InternalSet("wall_top", walls[2].Pos);
                poolInfo.InternalSet("wall_bottom", walls[3].Pos);

                if (boundsChanged != null)
                    boundsChanged(sender, e);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObj);
                }
            } 
        }

        /// <summary>
        /// Invert the turtle movement direction based on which the turtle bounces
        /// back from a wall.
        /// </summary>
        /// <param name="at"></param>
        /// <param name="drest">Distance to move after the turn. Optional.</param>
        public void ReflectOnWall2D(Wall.Side at, double drest = 0.0d)
        {
            // The remaining distance drest is moved only after both direction locks are released,
            // so OnMoveStraight never runs while they are held. A drest of zero means no further
            // move.
            bool lockTaken = false;
            bool lockTaken2 = false;
            object lockObj = turtleMoveDir.Obj;
            object lockObj2 = turtleDir.Obj;
            try
            {
                // Locks are taken in the order turtleMoveDir then turtleDir, and released in
                // reverse. Any other code that holds both must take them in the same order, or two
                // threads can deadlock.
                Monitor.Enter(lockObj, ref lockTaken);
                Monitor.Enter(lockObj2, ref lockTaken2);

                // Left and Right walls flip only X, and Top and Bottom flip only Y, on both the
                // movement and the heading vector. Example: moving (0.6, 0.8) into the Right wall
                // leaves (-0.6, 0.8). Front, Back and Inside change no component.
                switch (at)
                {
                    case Wall.Side.Left:
                    case Wall.Side.Right:
                        turtleMoveDir.X = turtleMoveDir.X * -1.0d;
                        turtleDir.X = turtleDir.X * -1.0d;
                        break;
                    case Wall.Side.Top:
                    case Wall.Side.Bottom:
                        turtleMoveDir.Y = turtleMoveDir.Y * -1.0d;
                        turtleDir.Y = turtleDir.Y * -1.0d;
                        break;
                }

                // Front and Back still recompute the 2D heading and raise a Turn event, although
                // no component changed. Only Inside skips both.
                if (at != Wall.Side.Inside)
                {
                    SetTurtleHeading2D(turtleDir.X, turtleDir.Y);
                    OnGrfxMoveTurn(GrfxOperation.Turn);
                }
            }
            finally
            {
                if (lockTaken2)
                {
                    Monitor.Exit(lockObj2);
                }

                if (lockTaken)
                {
                    Monitor.Exit(lockObj);
                }
            }

            // move remaining distance at the new direction
            if (drest != 0.0d)
                OnMoveStraight(drest);
        }

        /// <summary>
        /// Only the movement direction changes here. The heading and the display stay as they were
        /// until AlignHeadingToMoveDir or another turn updates them.
        /// </summary>
        public void ReflectByVector2D(double[] vdir)
        {
            double dot, dotsc;

            bool lockTaken = false;
            object lockObj = turtleMoveDir.Obj;
            try
            {
                Monitor.Enter(lockObj, ref lockTaken);

                // This computes R = L - 2(L·N)N, treating vdir as the unit normal N. vdir must
                // hold at least two elements. dot is clamped to [-1, 1], the range it has for two
                // unit vectors.
                dot = vdir[0] * turtleMoveDir.X + vdir[1] * turtleMoveDir.Y;

                // [L-2(D.L)N]
                if (dot >= 0.0d)
                {
                    if (dot > 1.0d)
                        dot = 1.0d;
                    // Example with N = (1, 0) and L = (0.6, 0.8): dot = 0.6, dotsc = 1.2, giving
                    // (-0.6, 0.8).
                    dotsc = 2 * dot;
                    turtleMoveDir.X = turtleMoveDir.X - dotsc * vdir[0];
                    turtleMoveDir.Y = turtleMoveDir.Y - dotsc * vdir[1];
                }
                else
                {
                    // reverse normalize to get forward direction
                    if (dot < -1.0d)
                        dot = -1.0d;
                    // Here L is negated before subtracting, so the result is -L + 2(L·N)N. Example
                    // with N = (1, 0) and L = (-0.6, 0.8): dot = -0.6, dotsc = 1.2, giving (-0.6,
                    // -0.8).
                    dotsc = -2 * dot;
                    turtleMoveDir.X = -turtleMoveDir.X - dotsc * vdir[0];
                    turtleMoveDir.Y = -turtleMoveDir.Y - dotsc * vdir[1];
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObj);
                }
            }
        }

        /// <summary>
        /// This works like ReflectByVector2D with a Z component, and vdir must hold at least three
        /// elements. Only turtleMoveDir changes, and no graphic event is raised.
        /// </summary>
        public void ReflectByVector3D(double[] vdir)
        {
            double dot, dotsc;

            bool lockTaken = false;
            object lockObj = turtleMoveDir.Obj;
            try
            {
                Monitor.Enter(lockObj, ref lockTaken);

                dot = vdir[0] * turtleMoveDir.X + vdir[1] * turtleMoveDir.Y + vdir[2] * turtleMoveDir.Z;

                // [L-2(D.L)N]
                if (dot >= 0.0d)
                {
                    if (dot > 1.0d)
                        dot = 1.0d;
                    dotsc = 2 * dot;
                    turtleMoveDir.X = turtleMoveDir.X - dotsc * vdir[0];
                    turtleMoveDir.Y = turtleMoveDir.Y - dotsc * vdir[1];
                    turtleMoveDir.Z = turtleMoveDir.Z - dotsc * vdir[2];
                }
                else
                {
                    // reverse normalize to get forward direction
                    if (dot < -1.0d)
                        dot = -1.0d;
                    dotsc = -2 * dot;
                    turtleMoveDir.X = -turtleMoveDir.X - dotsc * vdir[0];
                    turtleMoveDir.Y = -turtleMoveDir.Y - dotsc * vdir[1];
                    turtleMoveDir.Z = -turtleMoveDir.Z - dotsc * vdir[2];
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObj);
                }
            }
        }

        public void AlignHeadingToMoveDir()
        {
            bool lockTaken = false;
            object lockObj = turtleDir.Obj;
            try
            {
                // X, Y and Z are all copied from the movement vector, but the 2D heading is then
                // recomputed from X and Y alone.
                Monitor.Enter(lockObj, ref lockTaken);

                // copy X, Y, Z only
                turtleDir.X = turtleMoveDir.X;
                turtleDir.Y = turtleMoveDir.Y;
                turtleDir.Z = turtleMoveDir.Z;

                SetTurtleHeading2D(turtleDir.X, turtleDir.Y);
                OnGrfxMoveTurn(GrfxOperation.Turn);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObj);
                }
            }
        }

        public void AlignHeadingDirTo(double x, double y, double z = 0.0d)
        {
            double ldsqr = x * x + y * y + z * z;
            double inv;

            if (ldsqr > 0.0d)
            {
                // The direction is normalized. For example, (3, 4, 0) gives ldsqr 25, inv 0.2 and
                // heading (0.6, 0.8, 0). A zero vector is ignored and the heading stays as it was.
                inv = 1.0d / Math.Sqrt(ldsqr);

                bool lockTaken = false;
                object lockObj = turtleDir.Obj;
                try
                {
                    Monitor.Enter(lockObj, ref lockTaken);

                    turtleDir.X = inv * x;
                    turtleDir.Y = inv * y;
                    turtleDir.Z = inv * z;

                    SetTurtleHeading2D(turtleDir.X, turtleDir.Y);
                    OnGrfxMoveTurn(GrfxOperation.Turn);
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(lockObj);
                    }
                }
            }
        }

        public void AlignMoveDirTo(double x, double y, double z = 0.0d)
        {
            double ldsqr = x * x + y * y + z * z;
            double inv;
            if (ldsqr > 0.0d)
            {
                // This uses the same normalization as AlignHeadingDirTo. Only the movement vector
                // changes, so no graphic event is raised, and a zero vector is ignored.
                inv = 1.0d / System.Math.Sqrt(ldsqr);
                bool lockTaken = false;
                object lockObj = turtleMoveDir.Obj;
                try
                {
                    Monitor.Enter(lockObj, ref lockTaken);
                    turtleMoveDir.X = inv * x;
                    turtleMoveDir.Y = inv * y;
                    turtleMoveDir.Z = inv * z;
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(lockObj);
                    }
                }
            }
        }

        /// <summary>
        /// The wall collision event handler for this instance.
        /// </summary>
        public event WallCollisionEventHandler WallCollided
        {
            add
            {
                WallCollisionEventHandler handler = wallCollision;
                WallCollisionEventHandler assumed;
                do
                {
                    assumed = handler;
                    WallCollisionEventHandler value2 = (WallCollisionEventHandler)Delegate.Combine((Delegate)assumed, (Delegate)value);
                    handler = Interlocked.CompareExchange<WallCollisionEventHandler>(ref wallCollision, value2, assumed);
                }
                while (handler != assumed);
            }
            remove
            {
                WallCollisionEventHandler handler = wallCollision;
                WallCollisionEventHandler assumed;
                do
                {
                    assumed = handler;
                    WallCollisionEventHandler value2 = (WallCollisionEventHandler)Delegate.Remove((Delegate)assumed, (Delegate)value);
                    handler = Interlocked.CompareExchange<WallCollisionEventHandler>(ref wallCollision, value2, assumed);
                }
                while (handler != assumed);
            }
        }
    }
}
