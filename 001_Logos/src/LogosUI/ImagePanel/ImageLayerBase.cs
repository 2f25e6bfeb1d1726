using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Logos
{

    // zudem Threadsicherheit für alle Eigenschaften
    public abstract class ImageLayerBase : IDisposable
    {

        // max. Stiftgröße = 1000, alles andere ist sinnlos (??)
        const float maxPenSize = 1000f;

        /// <summary>
        /// Shared by every StartNew below; PreferFairness asks the scheduler to run queued actions
        /// roughly in the order they were created.
        /// </summary>
        protected static readonly TaskCreationOptions taskCreateOpt = TaskCreationOptions.PreferFairness;
 
        protected readonly TurtleTaskScheduler drawingScheduler = new TurtleTaskScheduler(128, 96);

        /// <summary>
        /// Taken from cts once in the constructor and passed to every queued task and wait. After
        /// Stop, tasks that have not started are cancelled, and the waits in StampImage and
        /// RefreshNow end early.
        /// </summary>
        protected readonly CancellationToken ct; 
        private readonly CancellationTokenSource cts = new CancellationTokenSource();

        // liste für zu entfernende Objekte
        protected static readonly List<ImageLayerBase> toRemove = new List<ImageLayerBase>();

        // wären die abstrakten Hintergrundfunktionen, sinnvollerweise async gekapselt,
        // für GetPoint/GetImage aber wichtig: erst abwarten bis Schlange leergeräumt ist,
        // dann die Funktion starten, so kann der Rückgabewert  aktuell sein.
        // (vermeidet in den meisten Fällen die Nachfrage-Task Probematik)
        protected Task drawing;

        // synchronisiert Zugriff auf eigentliches Bild.
        protected static object foreImageLock = null;

        // sinnvollerweise eigenes kleines Datenarray für die Veschiebeanimation
        private MoveTurnList mtList = new MoveTurnList();

        // Backlink zur LogoBox, die immer exklusiv verantwortlich ist
        protected readonly Workspace wParent = null;

        // Render Status, Objektweit
        protected static int  screenWidth      = 0;
        protected static int  screenHeight     = 0;

        // Achtung var muss interlocked gesetzt werden falls von UI -.- aktiviert
        protected static volatile RenderRequestMode imageRenderRequest = RenderRequestMode.Immediate;
        /// <summary>
        /// When true, the point, image and stamp calls run their action directly on the calling
        /// thread instead of queuing a task.
        /// </summary>
        protected bool isFnRendering = false;
        protected bool turtleIsCurrent = true;

        protected int  heading    =  0;
        protected bool turtleVisible = true;

        protected bool penDown = true;
        protected float penSize = 1.0f;
        protected LogoColor penColor = LogoColor.FromRGBA(0,0,0,255);

        // Synchronisiert
        protected static volatile bool syncRequested   = false;
        /// <summary>
        /// Starts signaled. RefreshNow resets it, waits for the signal and then sets it again, so
        /// it is left signaled for the next refresh.
        /// </summary>
        protected static readonly AutoResetEvent renderFinished = new AutoResetEvent(true);

        // aktiviert/deakt True/False
        protected static volatile bool refreshEnabled = true;

        // initialisiert Logopanel und Background vom Farbformat her
        public static bool IsInitialized { get; protected set; }

        // Überwirft Exception falls nicht initialisiert!
        protected abstract LogoColor GetPointDirect(int x, int y);
        /// <summary>
        /// The *Action members run on drawingScheduler, or directly on the caller while
        /// isFnRendering is set.
        /// </summary>
        protected abstract LogoColor GetPointAction(Vector3 pos);
        protected abstract void      SetPointAction(LogoColor c, Vector3 pos);
        protected abstract void      PutPointAction(LogoColor c, Vector3 pos);

        // Punktladen und Stempeln
        // Skalierung alpha: 0.0..1.0, imgs sind immer speziell von Hand in der UI BitMapIO erstellt,
        // also nicht vom const color ColorTable abhängig!! 
        protected abstract LogoImage GetImageAction(Vector3 p0, Vector3 p1);
        /// <summary>
        /// alpha arrives here already scaled by 0.01 in StampImage.
        /// </summary>
        protected abstract void      StampImageAction(LogoImage img, double alpha, Vector3 pos); 

        // Bewegung/Drehung: Nutze MoveTurnList solange das möglich ist!!
        protected abstract void MoveToAction(Vector3 nextPos, MoveTurnList posList);

        protected abstract void SetCurrentTurtle(bool state);
        protected abstract void SetPenSize(float width);
        protected abstract void SetPenColor(LogoColor c);

        /// <summary>
        /// Read under the same lock on cts that Stop uses, so a reader waits until a concurrent
        /// Stop has finished cancelling.
        /// </summary>
        public bool IsStopped
        {
            get
            {
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(cts, ref lockTaken);
                    return cts.IsCancellationRequested;
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(cts);
                }
            }
        }

        /// <summary>
        /// Cancels only once, then adds this layer to the shared toRemove list under that list's
        /// own lock. Each call adds another entry, even when the layer is already stopped.
        /// </summary>
        protected void Stop()
        {
            bool lockTaken = false;

            try
            {
                Monitor.Enter(cts, ref lockTaken);
                if (!cts.IsCancellationRequested)
                {
                    cts.Cancel();
                }
            }
            finally
            {
                if (lockTaken) Monitor.Exit(cts);
            }

            lockTaken = false;
            try
            {
                Monitor.Enter(toRemove, ref lockTaken);
                toRemove.Add(this);
            }
            finally
            {
                if (lockTaken) Monitor.Exit(toRemove);
            }
        }

        // Synchronisiationpunkt für Hintergrundobjekte
        protected static object initLock = new object();

        // globale statische Objekte im Konstruktor initialisieren
        static ImageLayerBase()
        {
            // Stays false until a subclass sets it.
            IsInitialized = false;
        }

        protected bool IsDisposed { get; private set; }

        /// <summary>
        /// The empty start task gives drawing a value before any public call, so every later call
        /// has a task object to lock on and chain after.
        /// </summary>
        public ImageLayerBase(Workspace w)
        {
            this.IsDisposed = false;
            this.wParent = w;

            // initialisiere controller + token
            bool lockTaken = false;
            try
            {
                Monitor.Enter(cts, ref lockTaken);
                ct = cts.Token;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(cts);
            }

            // Task braucht eine Action, macht einfach nix ^^
            this.drawing = Task.Factory.StartNew
                           (
                               () => { },
                               ct,
                               taskCreateOpt,
                               drawingScheduler
                           );
        }

        /// <summary>
        /// Guarded by IsDisposed so a second call does nothing; afterwards Wait returns true
        /// without touching the disposed task.
        /// </summary>
        public virtual void Dispose()
        {
            if (!IsDisposed)
            {
                IsDisposed = true;
                drawingScheduler.Dispose();
                if (drawing != null) drawing.Dispose();
                cts.Dispose();
			}
        }

        // wartet max. timeoutMs auf die letzte Task um auf Fehler prüfen zu können
        public bool Wait(int timeoutMs = 500)
        {
            // Disposed or stopped layers report done at once.
            if (IsDisposed || IsStopped) return true;
            bool returnValue = false;
            try
            {
                // True when the last queued task finished within timeoutMs, false on timeout.
                returnValue = drawing.Wait(timeoutMs, ct);
            }
            // Falls ein Fehler in einer länger als timeoutMs laufenden Funktion
            // auftritt wird dieser nicht zurückgegeben sondern nur als einfache
            // Exception verfügbar.
            catch (AggregateException)
            {
                // A faulted last task also counts as finished; its error is not passed on.
                returnValue = true;
            }
            catch (Exception)
            {
                // This also catches OperationCanceledException from ct after Stop, so a cancelled
                // wait returns true as well.
                returnValue = true;
            }
            
            return returnValue;
        }

        // Hintergrundbildstatus: NICHT IMMER Threadsicher setzen
        public static bool IsImageChanged {
            // foreImageLock starts null and must be assigned before this or any other member locks
            // on it, since Monitor.Enter throws ArgumentNullException on null.
            get {
                var lockTaken = false;
                try
                {
                    Monitor.Enter(foreImageLock, ref lockTaken);
                    // Any request other than None means the image still needs rendering.
                    return !(imageRenderRequest == RenderRequestMode.None);
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(foreImageLock);
                }
            }
        }

        /// <summary>
        /// Each queued call follows one pattern: read drawing, lock on that task object, start the
        /// next action on drawingScheduler and store it as the new drawing. The lock is on the task
        /// read before entering, not on the field, so it only orders callers that read the same
        /// task.
        /// </summary>
        public LogoColor GetPoint(Vector3 pos) {

            // Achtung Race condition! (kann man auch genießen, sieht irre aus):
            // erst wenn die Move/TurnListe abgearbeitet wurde kann das gewünschte
            // Resultat erscheinen. ()

            // alte Schlange muss immer geschlossen werden
            CloseMoveList();

            // Inline path while isFnRendering is set; no task is queued.
            if (isFnRendering)
                return GetPointAction(pos);

            bool lockTaken = false;
            Task<LogoColor> result;
            Task lockedTask = drawing;

            try 
            {
                Monitor.Enter(lockedTask, ref lockTaken);

                // starte Aktion im Hintergrund, PreferFairness hilft hier falls
                // cpu übergröße definiert wurde
                result = Task<LogoColor>.Factory.StartNew(() => 
                                                             GetPointAction(pos), 
                                                             ct, 
                                                             taskCreateOpt,
                                                             drawingScheduler
                                                         );
                // Einschub zum Ende melden
                drawing = result;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockedTask);
            }

            // Blocks the caller until the read has run on the scheduler; if the task was
            // cancelled, Result throws AggregateException.
            return result.Result;
        }

        /// <summary>
        /// Queued and not awaited; the pixel changes only once the queued task runs.
        /// </summary>
        public void SetPoint(LogoColor c, Vector3 pos) {
            // alte Schlange muss immer geschlossen werden
            CloseMoveList();

            if (isFnRendering) {
                SetPointAction(c, pos);
                return;
            }

            bool lockTaken = false;
            Task lockedTask = drawing;

            try 
            {
                Monitor.Enter(lockedTask, ref lockTaken);

                // starte Aktion im Hintergrund, PreferFairness hilft hier falls
                // cpu übergröße definiert wurde
                drawing = Task.Factory.StartNew(() => 
                                                   SetPointAction(c, pos), 
                                                   ct, 
                                                   taskCreateOpt,
                                                   drawingScheduler
                                                );
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockedTask);
            }

        }

        /// <summary>
        /// Same queuing as SetPoint; only the abstract action called differs.
        /// </summary>
        public void PutPoint(LogoColor c, Vector3 pos) {

            // alte Schlange muss immer geschlossen werden
            CloseMoveList();

            if (isFnRendering) {
                PutPointAction(c, pos);
                return;
            }
            
            // Achtung Race condition! Kann man auch genießen:
            // Erst wenn die Move/TurnListe abgearbeitet wurde kann
            // das Bild geändert werden
            bool lockTaken = false;
            Task lockedTask = drawing;

            try 
            {
                Monitor.Enter(lockedTask, ref lockTaken);

                // starte Aktion im Hintergrund, PreferFairness hilft hier falls
                // cpu übergröße definiert wurde
                drawing = Task.Factory.StartNew(() => 
                                                   PutPointAction(c, pos), 
                                                   ct, 
                                                   taskCreateOpt,
                                                   drawingScheduler
                                                );
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockedTask);
            }
        }

        /// <summary>
        /// On both paths any exception from GetImageAction is turned into a null result.
        /// </summary>
        public LogoImage GetImage(Vector3 p0, Vector3 p1) {
			// alte Schlange muss immer geschlossen werden
            CloseMoveList();

            if (isFnRendering) { 
                try { return GetImageAction(p0, p1); }
                catch { return null; }
            }
 
            // sonst Hintergrundbild lesen
            bool lockTaken = false;
            Task<LogoImage> result;
            Task lockedTask = drawing;

            try 
            {
                Monitor.Enter(lockedTask, ref lockTaken);

                // starte Aktion im Hintergrund, PreferFairness
                result = Task<LogoImage>.Factory.StartNew(() => 
                                                             { 
                                                                 try { return GetImageAction(p0,p1); } 
                                                                 catch { return null; } 
                                                             }, 
                                                             ct, 
                                                             taskCreateOpt,
                                                             drawingScheduler
                                                         );

                // Einschub zum Ende melden
                drawing = result;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockedTask);
            }

            // Blocks like GetPoint; cancellation still throws here, and only errors inside the
            // action become null.
            return result.Result;
        }

        public void StampImage(LogoImage img, double alpha, Vector3 pos) {

            // alte Schlange muss immer geschlossen werden
            CloseMoveList();

            if (isFnRendering) {
                // alpha is divided by 100, e.g. 50 becomes 0.5 for the action.
                StampImageAction(img, 0.01*alpha, pos);
                return;
            }

            bool lockTaken = false;

            Task t;
            Task lockedTask = drawing;

            try 
            {
                Monitor.Enter(lockedTask, ref lockTaken);

                // starte Aktion im Hintergrund, PreferFairness
                drawing = Task.Factory.StartNew(() => 
                                                   StampImageAction(img, 0.01*alpha, pos),
                                                   ct, 
                                                   taskCreateOpt,
                                                   drawingScheduler
                                               );
                // Kept locally so the wait below targets this stamp task, even if another call
                // replaces drawing meanwhile.
                t = drawing;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockedTask);
            }

            // bis zum bitteren Ende warten..
            try {
                // Waits for the stamp to finish; errors from the action and cancellation are both
                // swallowed.
                t.Wait(ct);
            }
            catch {}
        }

        // Markiert die bisherige Move/Turn Warteschlange als geschlossen
        protected void CloseMoveList()
        {
            // Markiere bisherige Schlange als unwiederbringlich  geschlossen
            bool lockTaken = false;
            // Captured before locking. mtList may be replaced inside, and the finally block must
            // release the object that was actually locked.
            MoveTurnList lockedList = mtList;
            try 
            {
                Monitor.Enter(lockedList, ref lockTaken);
                // In this class a list is handed to a task only after it is set Open, so a Ready
                // list is unused and is kept. An Open or Closed list stays with its task, and
                // later moves go into a fresh list.
                if (mtList.State != ListState.Ready) 
                    // immer neue Liste zum unabhängigen Schreiben aufbauen...
                    // (auch bei veraltetem State)
                    mtList = new MoveTurnList();
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockedList);
            }
        }

        // fügt auf mtList den Punkt nextPos an
        public void MoveTo(Vector3 nextPos) {
            
            // omit error vals
            if (double.IsNaN(nextPos.X) || double.IsNaN(nextPos.Y) ||
                double.IsInfinity(nextPos.X) || double.IsInfinity(nextPos.Y)) 
                    return;

            // auf halben Wege nicht sinnvoll zu löschen
            bool tookLock = false;
            // Points with NaN or infinite X or Y were dropped above without an error; only X and Y
            // are checked.
            ListState mtListState;
            // As in CloseMoveList, the lock and its release use the list captured here, even when
            // mtList is replaced below.
            MoveTurnList lockedList = mtList;

            try {
                Monitor.Enter(lockedList, ref tookLock);
                // State is read once and the branches compare against this copy. So the Closed and
                // Ready branches, which both leave an Open list, never both run in one call.
                mtListState = mtList.State;

                // da kurzer Lock, damit Liste nicht zwischenzeitlich geschlossen wird:
                if (mtListState == ListState.Open) {
                    // An Open list is already held by a queued MoveToAction, so the point is only
                    // appended and no new task is started.
                    mtList.Add(nextPos); return;
                }

                // Schlange ist leider bereits aktiv bzw geschlossen, eine neue muss aufgemacht werden
                if (mtListState == ListState.Closed) {
                    // Es ist ein Hintergrundthread aktiv, Objekt darf jetzt nicht mehr
                    // verändert werden, wichtig ist der Lock auf die vorgebliche move-List
                    // (also ein neues lokales Object erzeugen und dem Hintergrundthread das 
                    // alte überlassen..
                    mtList = new MoveTurnList();
                    // The replacement list is opened and handed to a new MoveToAction; the Closed
                    // list stays with its task, unchanged.
                    mtList.State = ListState.Open;
                    mtList.Add(nextPos);

                    bool tookLock2 = false;
                    Task lockedTask = drawing;
                    try 
                    {
                        // mtList is passed as the task state, so the task keeps this list even
                        // after the field is replaced.
                        Monitor.Enter(lockedTask, ref tookLock2);

                        // starte Aktion im Hintergrund, PreferFairness
                        drawing = Task.Factory.StartNew
                                  (
                                      l => MoveToAction(nextPos, l as MoveTurnList), 
                                      mtList, 
                                      ct, 
                                      taskCreateOpt,
                                      drawingScheduler
                                  );
                    }
                    finally
                    {
                        if (tookLock2) Monitor.Exit(lockedTask);
                    }
                }

                // neue Liste ist offen und darf erweitert werden, ebenso darf
                // wenn bereits verlinkt worden ist die Task noch nicht gestartet wurde.
                if (mtListState == ListState.Ready) {
                    // First point of a fresh list. It is opened before the task is queued, so
                    // later MoveTo calls append to it instead of starting more tasks.
                    mtList.State = ListState.Open;
                    mtList.Add(nextPos);

                    bool tookLock2 = false;
                    Task lockedTask = drawing;
                    try 
                    {
                        Monitor.Enter(lockedTask, ref tookLock2);

                        // starte Aktion im Hintergrund, PreferFairness
                        drawing = Task.Factory.StartNew
                                  (
                                      l => MoveToAction(nextPos, l as MoveTurnList), 
                                      mtList, 
                                      ct, 
                                      taskCreateOpt,
                                      drawingScheduler
                                  );
                    }
                    finally
                    {
                        if (tookLock2) Monitor.Exit(lockedTask);
                    }
                }
            }
            finally
            {
                if (tookLock) Monitor.Exit(lockedList);
            }
        }

        public bool TurtleIsCurrent {
            get {
                return turtleIsCurrent;
            }
            set {
                CloseMoveList();

                bool lockTaken = false;
                Task lockedTask = drawing;

                try 
                {
                    Monitor.Enter(lockedTask, ref lockTaken);

                    // starte Aktion im Hintergrund, PreferFairness wichtig...
                    drawing = Task.Factory.StartNew(() => 
                                                       SetCurrentTurtle(value), 
                                                       ct, 
                                                       taskCreateOpt,
                                                       drawingScheduler
                                                   );
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(lockedTask);
                }
            }
        }

        public bool TurtleVisible {
            get {
                // Returns the field directly. The setter changes it only when its queued task
                // runs, so a read right after setting can still see the old value.
                return turtleVisible;
            }
            set {
                // Schlange beenden falls noetig, dann den Warteschlangenwert anpassen und, falls noetig
                // als Task starten, und dann den Threadstatus anpassen
                CloseMoveList();

                bool lockTaken = false;
                Task lockedTask = drawing;
                try 
                {
                    Monitor.Enter(lockedTask, ref lockTaken);

                    // starte Aktion im Hintergrund, PreferFairness wichtig nur bei sehr langlaufenden Operationen
                    drawing = Task.Factory.StartNew(() => 
                        { 
                            bool lockTaken2 = false;
                            // Only a real change raises the render request, and only up to
                            // Immediate; a higher pending request is kept.
                            if (turtleVisible != value) {
                                turtleVisible = value; 
                                try 
                                {
                                    Monitor.Enter(foreImageLock, ref lockTaken2);
                                    if (imageRenderRequest < RenderRequestMode.Immediate )
                                        imageRenderRequest = RenderRequestMode.Immediate;
                                }
                                finally
                                {
                                    if (lockTaken2) Monitor.Exit(foreImageLock);
                                }
                            }
                        }, 
                        ct, 
                        taskCreateOpt,
                        drawingScheduler
                    );

                }
                finally
                {
                    if (lockTaken) Monitor.Exit(lockedTask);
                }
            }
        }

        public int Heading {
            get { return heading; }
            set {
                bool tookLock = false;
                MoveTurnList lockedList = mtList;
                try 
                {
                    // While the list is Open, the heading is stored in it for the MoveToAction
                    // that owns the list, and no task is queued.
                    Monitor.Enter(lockedList, ref tookLock);

                    // posList noch nicht bearbeitet! Da Zielwert noch nicht ausgesetze, geht ein Schreibaufruf ;)
                    if (mtList.State == ListState.Open) { mtList.Heading = value; } else { 

                        // Schlange muss immer geschlossen werden
                        CloseMoveList(); 
                        // CloseMoveList runs while this list is still locked. Monitor locks are
                        // re-entrant, so entering the same list again does not block.
                        bool lockTaken = false;
                        Task lockedTask = drawing;

                        try 
                        {
                            Monitor.Enter(lockedTask, ref lockTaken);

                            // starte Aktion im Hintergrund, PreferFairness
                            drawing = Task.Factory.StartNew
                                      (
                                          () => 
                                          { 
                                              bool lockTaken2 = false;
                                              // A changed heading asks for at least CanWait
                                              // rendering; an unchanged one requests nothing.
                                              if (heading != value) {
                                                  heading = value;
                                                  try 
                                                  {
                                                      Monitor.Enter(foreImageLock, ref lockTaken2);
                                                      if (imageRenderRequest < RenderRequestMode.CanWait )
                                                          imageRenderRequest = RenderRequestMode.CanWait;
                                                  }
                                                  finally
                                                  {
                                                      if (lockTaken2) Monitor.Exit(foreImageLock);
                                                  }
                                              }
                                          }, 
                                          ct, 
                                          taskCreateOpt,
                                          drawingScheduler
                                      );
                        }
                        finally
                        {
                            if (lockTaken) Monitor.Exit(lockedTask);
                        }
                    }
                }
                finally
                {
                    if (tookLock) Monitor.Exit(lockedList);
                }
            }
        }

        public bool PenDown {
            get {
                // Like TurtleVisible, this returns the last applied value, which can lag a value
                // just set.
                return penDown;
            }
            set {
                // Schlange muss immer geschlossen werden
                CloseMoveList();

                bool lockTaken = false;
                Task lockedTask = drawing;

                try 
                {
                    Monitor.Enter(lockedTask, ref lockTaken);

                    // starte Aktion im Hintergrund, PreferFairness wichtig...
                    drawing = Task.Factory.StartNew(() => 
                                                       { penDown = value; }, 
                                                       ct, 
                                                       taskCreateOpt,
                                                       drawingScheduler
                                                   );
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(lockedTask);
                }
            }
        }

        public float PenSize {
            get {
                return penSize;
            }
            set {
                // Schlange muss immer geschlossen werden
                CloseMoveList();
                // Only the upper bound is enforced: 2500 becomes 1000, while zero, negative sizes
                // and NaN pass through unchanged.
                if (value>maxPenSize) value = maxPenSize;
                
                bool lockTaken = false;
                Task lockedTask = drawing;

                try 
                {
                    Monitor.Enter(lockedTask, ref lockTaken);

                    // starte Aktion im Hintergrund, PreferFairness wichtig...
                    drawing = Task.Factory.StartNew(() => { 
                                                       // Field and subclass are updated in the same queued
                                                       // task, so they change together relative to other
                                                       // drawing actions.
                                                       penSize = value; 
                                                       SetPenSize(value);
                                                  }, 
                                                  ct, 
                                                  taskCreateOpt,
                                                  drawingScheduler);
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(lockedTask);
                }
            }
        }

        public LogoColor PenColor  {
            get {
                return penColor;
            }
            set {
                // Schlange muss immer geschlossen werden
                CloseMoveList();

                bool lockTaken = false;
                Task lockedTask = drawing;

                try 
                {
                    Monitor.Enter(lockedTask, ref lockTaken);

                    // starte Aktion im Hintergrund, PreferFairness wichtig...
                    drawing = Task.Factory.StartNew(() => { 
                                                       // Field and subclass change together in one queued
                                                       // task, as in PenSize.
                                                       penColor = value;
                                                       SetPenColor(value);
                                                     }, 
                                                     ct, 
                                                     taskCreateOpt,
                                                     drawingScheduler);
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(lockedTask);
                }
            }
        }

        // statische funktion die den Wert nur anheben kann!
        public static void InvalidateImage(RenderRequestMode m = RenderRequestMode.CanWait)
        {
            // Needs foreImageLock assigned, like IsImageChanged.
            var lockTaken = false;
            try
            {
                Monitor.Enter(foreImageLock, ref lockTaken);
                if (m > imageRenderRequest) imageRenderRequest = m;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(foreImageLock);
            }
        }

        // erzwingt synchrone Aktualisierung des Backgrounds
        public void RefreshNow()
        {
            // schließe Schlange!
            CloseMoveList();

            bool lockTaken = false;

            // Unlike InvalidateImage this sets OverrideSetup outright, and the caller blocks until
            // the queued task has seen renderFinished signaled.
            Task t;
            Task lockedTask = drawing;

            try 
            {
                Monitor.Enter(lockedTask, ref lockTaken);

                // starte Aktion im Hintergrund, PreferFairness
                drawing = Task.Factory.StartNew(
                    () => 
                    {
                        var lockTaken2 = false;

                        try
                        {
                            Monitor.Enter(foreImageLock, ref lockTaken2);

                            // Forciere Overridesetup im anschließenden Drawcycle
                            imageRenderRequest = RenderRequestMode.OverrideSetup;
                            // Reset before syncRequested is raised, so a signal left from an
                            // earlier render cannot release the wait below.
                            renderFinished.Reset();
                            // sende Requestanforderung, falls von UI bearbeitet,
                            // bekommt UI die Meldung
                            // Warte auf den Zeichenthread (do not wait on a dispatcher-threat
                            // da dieser bereits für den Aufruf der Task blockiert sein kann)
                            syncRequested = true;
                        }
                        finally
                        {
                            if (lockTaken2) Monitor.Exit(foreImageLock);
                        }

                        // Waits outside foreImageLock, because holding it here would block
                        // InvalidateImage and IsImageChanged for the whole render. WaitOne has no
                        // timeout.
                        renderFinished.WaitOne();
                        // Restores the signaled state the event started with.
                        renderFinished.Set();
                    }, 
                    ct, 
                    taskCreateOpt,
                    drawingScheduler
                );

                // Kept locally for the wait below, as in StampImage.
                t = drawing;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockedTask);
            }


            // bis zum bitteren Ende warten..
            try 
            {
                // Ends early if ct is cancelled; the exception is swallowed.
                t.Wait(ct);
            }
            catch {}
			
        }
    }
}
