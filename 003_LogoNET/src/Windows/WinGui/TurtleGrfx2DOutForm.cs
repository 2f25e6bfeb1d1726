/// \class TurtleGrfx2DOutForm
/// 
/// \details Derived from PictureBox; defines and manages the graphics window
/// holding the virtual world for Logo Compute.
/// 
/// Defines the overall image in the window.  Acts as the 'Graphics Out' interface,
/// the 'Mouse and Button In' interface, and the 'Key In' interface for the
/// Turtle Ladder display.
/// 
/// Turtle Ladder IOControl interface methods are grouped in this file based on
/// the component interface they apply to.
/// 
/// - **2D Command Output I/O Methods** are defined in this file.
///
/// - **Mouse and Keyboard Input Methods** are defined in this file.
/// 

using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Logos;


namespace WinLogoGui
{
public partial class TurtleGrfx2DOutForm : PictureBox, Logos.ITurtleGrfxInOut
{
   // Rectangle of graphics.  If wider or higher than the screen, only a part of the virtual
   // graphics world is shown.  The viewing window can be moved from edge to edge of the
   // virtual world.
   private PointF viewCenterFrac;         // view center as a fraction of the screen width and height
                                          // (0,0)=screen UL, (1,1)=screen LR
   private PointF viewCenterFracMin;      // min allowed fractional value of viewCenterFrac
   private PointF viewCenterFracMax;      // max allowed fractional value of viewCenterFrac

   // Fixed image coordinate values cached for fast conversion to Logo coordinates:
   // Logo graphics coordinates are x left to right, y bottom to top (standard
   // math coordinates, with 0,0 at the center of the window.
   // Windows graphics coordinates are x left to right, y top to bottom with 0,0 at the
   // upper left corner of the virtual world.
   static readonly int screenWidth;                // screen width, pixels
   static readonly int screenHeight;               // screen height, pixels
   // Parameters for converting window coordinates to fixed image coordinates.
   float xScale;                          // factor converting world X to window x
   float xScaleInv;                       // factor converting window x to world X
   float yScale;                          // factor converting world Y to window y
   float yScaleInv;                       // factor convertintg window y to world Y
   float scrWndWidthShift;                // shift converting world X to window x
   float scrWndHeightShift;               // shift converting world Y to window y

   // Data defining the current view being displayed on screen:
   Point currentViewUL = new Point();     // upper left corner of area of screen being displayed (screen px)
   Rectangle currentView;                 // area of screen being displayed in fixed image dimensions

   // Vars associated with image saver:
   Graphics bgrfx;               // graphics context of background
   Bitmap bkg;                   // background image
   Logos.BoundsChangedEventHandler? boundsChangedEvent;  // event called when device size changes

   bool isInitialized = false;         // true when the graphics image has been constructed for the first time
   Task? renderTask;                   // task running the periodic render loop for this image
   readonly object renderLock = new Object();  // lock avoiding image rendering collisions
   readonly System.Threading.CancellationTokenSource renderCts = new System.Threading.CancellationTokenSource();
   Action? SetImageAction;
   volatile bool renderRunning = false;
   volatile bool loaded = false;
   Vector2 mousePos = new Vector2(0,0); // turtle-space coordinates of the mouse position

   // Vars associated with button and mouse event processing.
   Logos.MouseActionEventHandler? mouseMoveEvent;      // event mouse is moved
   Logos.MouseActionEventHandler? mouseClickEvent;     // event mouse was clicked
   Logos.MouseActionEventHandler? mouseDblClickEvent;  // event mouse was double-clicked
   Logos.MouseActionEventHandler? mouseDownEvent;      // event mouse button was pressed down on image
   Logos.MouseActionEventHandler? turtleClickEvent;    // event mouse button was pressed down on turtle
   Logos.MouseActionEventHandler? mouseUpEvent;        // event mouse button was released

   // Vars associated with key press events.
   Logos.KeyActionEventHandler? keyDownEvent;       // event key pressed
   Logos.KeyActionEventHandler? keyUpEvent;         // event key released
   Logos.KeyActionEvArgs.Modifiers keyModifierState = 0;
   bool keyHandled = false;

   // Function objects for delegates that execute in the GUI event loop:
   Action<System.Windows.Forms.Control>? ControlAdd;
   Action<System.Windows.Forms.Control>? ControlRemove;
   Action<List<System.Windows.Forms.Control>>? ControlsRemoveAll;

   #region Initialization

   static TurtleGrfx2DOutForm()
   {
      Rectangle scrBounds = Screen.PrimaryScreen.Bounds;
      screenWidth = scrBounds.Width;
      screenHeight = Screen.PrimaryScreen.Bounds.Height;
      Logos.BitmapIO.Factory = new GdiBitmapIO();
   } // static constructor

   public TurtleGrfx2DOutForm()
   {
      xScale = (float)(double)Configuration.GetValue("GrfxScaleX");
      xScaleInv = (float)(1.0d / (double)Configuration.GetValue("GrfxScaleX"));
      yScale = (float)(double)Configuration.GetValue("GrfxScaleY");
      yScaleInv = (float)(1.0d / (double)Configuration.GetValue("GrfxScaleY"));
      scrWndWidthShift = 0.5f * screenWidth;
      scrWndHeightShift = 0.5f * screenHeight;

      bkg = new Bitmap(16, 16, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);  // dummy for initialization

      // Initialize the graphics canvas:
      InitializeComponent();
      ImageLayer.Initialize(this);   // data needed to manage graphics images is registered now
      bgrfx = Graphics.FromImage(bkg);
      bgrfx.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
      bgrfx.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;

      ControlAdd = (System.Windows.Forms.Control c) =>
      {
         Controls.Add(c);
      };
      ControlRemove = (System.Windows.Forms.Control c) =>
      {
         Controls.Remove(c);
         c.Dispose();
      };
      ControlsRemoveAll = (List<System.Windows.Forms.Control> list) =>
      {
         SuspendLayout();
         foreach (var c in list)
         {
            Controls.Remove(c);
            c.Dispose();
         }
         ResumeLayout();
      };
      SetImageAction = () =>
      {
         lock (renderLock)
         {
            Image = bkg;
            renderRunning = false;
         }
      };

      // Register event handlers.
      TurtleControl.TurtleChanged += TurtleChanged;
      Logos.Workspace.GrfxOutputCommon += ProcessGuiEvent;
      ImageLayer.WorldChanged += HandleWorldChanged;
   }

   public PointF ViewCenterFrac
   {
      get
      {
         return viewCenterFrac;
      }
      set
      {
         viewCenterFrac = value;
         UpdateCurrentViewBounds(ClientRectangle.Width, ClientRectangle.Height);
         lock (renderLock)
         {
            ImageLayer.InvalidateImage(RenderRequestMode.Draw);
         }
      }
   } // ViewCenterFrac

   public PointF ViewCenterFracMin => viewCenterFracMin;
   public PointF ViewCenterFracMax => viewCenterFracMax;

   public
      void HandleWorldChanged(object? sender,Logos.GrfxWorldEventArgs e)
   {
      if (!loaded)
         return;
      bool changed = false;
      switch (e.Parameter)
      {
      case Logos.WorldParameter.ScaleX:
         xScale = (float)e.Value;
         xScaleInv = (float)(1.0d / e.Value);
         changed = true;
         break;
      case Logos.WorldParameter.ScaleY:
         yScale = (float)e.Value;
         yScaleInv = (float)(1.0d / e.Value);
         changed = true;
         break;
      case Logos.WorldParameter.ScaleXY:
         xScale = (float)e.Value;
         yScale = (float)e.SecondValue;
         xScaleInv = (float)(1.0d / e.Value);
         yScaleInv = (float)(1.0d / e.SecondValue);
         changed = true;
         break;
      case Logos.WorldParameter.CenterX:
      case Logos.WorldParameter.CenterY:
      case Logos.WorldParameter.CenterXY:
         changed = true;
         break;
      }
      if (changed)
         OnBoundsChanged(new Logos.BoundsChangedEventArgs(LogosBounds));
   } // HandleWorldChanged

   // Convert image coordinates used by Windows to turtle coordinates used by Logo.
   Vector2 ConvertToTurtleCor(Point imageCor)
   {
      float x = xScaleInv * (imageCor.X + scrWndWidthShift) + ImageLayer.XCenter;
      float y = yScaleInv * (scrWndHeightShift - imageCor.Y) + ImageLayer.YCenter;
      return new Vector2(x,y);
   }

   PointF ConvertToTurtleCorGdi(Point imageCor)
   {
      float x = xScaleInv * (imageCor.X + scrWndWidthShift) + ImageLayer.XCenter;
      float y = yScaleInv * (scrWndHeightShift - imageCor.Y) + ImageLayer.YCenter;
      return new PointF(x, y);
   }

   public PointF ConvertToViewCor(float x, float y)
   {
      float cx = xScale * (x - ImageLayer.XCenter) - scrWndWidthShift;
      float cy = scrWndHeightShift - yScale * (y - ImageLayer.YCenter);
      return new PointF(cx, cy);
   }

   /// \method UpdateCurrentViewBounds
   /// 
   /// \details This function is called every time the size of the graphics image window
   /// is changed to adjust the area of the graphics window that will be shown.
   void
      UpdateCurrentViewBounds(int w, int h)
   {
      // Keep the view area with borders from all logo graphics if possible.
      // Adjust upper left corner of current graphics data rectangle to be
      // consistent with ViewCenterFrac.
      currentViewUL.X = (int)(viewCenterFrac.X * screenWidth - 0.5f * w);
      if (currentViewUL.X < 0)
      {
         currentViewUL.X = 0;
         viewCenterFrac.X = viewCenterFracMin.X;
      }
      else if (currentViewUL.X > screenWidth - w)
      {
         currentViewUL.X = screenWidth - w;
         viewCenterFrac.X = viewCenterFracMax.X;
      }
      currentViewUL.Y = (int)(viewCenterFrac.Y * screenHeight - 0.5f * h);
      if (currentViewUL.Y < 0)
      {
         currentViewUL.Y = 0;
         viewCenterFrac.Y = viewCenterFracMin.Y;
      }
      else if (currentViewUL.Y > screenHeight - h)
      {
         currentViewUL.Y = screenHeight - h;
         viewCenterFrac.Y = viewCenterFracMax.Y;
      }

      // Update the area of the image being displayed based on the updated data.
      // If necessary, adjust the the viewport center to account for leftover displayable
      // image area on the screen at any image boundary.
      // Screen graphics width and height are not adjusted when the viewport moves.
      currentView = new Rectangle(currentViewUL.X, currentViewUL.Y, w, h);

      scrWndWidthShift = currentViewUL.X - 0.5f * screenWidth;
      scrWndHeightShift = 0.5f * screenHeight - currentViewUL.Y;

      OnBoundsChanged(new Logos.BoundsChangedEventArgs(LogosBounds));
   } // UpdateCurrentViewBounds

   public
      Logos.LogoRect LogosBounds
   {
      get
      {
         Vector2 v0 = ConvertToTurtleCor(new Point(0, 0));
         Vector2 v1 = ConvertToTurtleCor(new Point(currentView.Width,currentView.Height));
         return new Logos.LogoRect(v0.X,v0.Y,v1.X-v0.X,v0.Y-v1.Y);
      }
   } // Bounds

   public
      event Logos.BoundsChangedEventHandler? BoundsChanged
   {
      add
      {
         Logos.BoundsChangedEventHandler? h = boundsChangedEvent;
         Logos.BoundsChangedEventHandler? p;
         do
         {
            p = h;
            Logos.BoundsChangedEventHandler? n = p + value;
            h = System.Threading.Interlocked.CompareExchange(ref boundsChangedEvent,n,p);
         } while (h != p);
      }
      remove
      {
         Logos.BoundsChangedEventHandler? h = boundsChangedEvent;
         Logos.BoundsChangedEventHandler? p;
         do
         {
            p = h;
            Logos.BoundsChangedEventHandler? n = p - value;
            h = System.Threading.Interlocked.CompareExchange(ref boundsChangedEvent,n,p);
         } while (h != p);
      }
   } // BoundsChanged

   void
      OnBoundsChanged(Logos.BoundsChangedEventArgs e)
   {
      Logos.Workspace.SetPoolInfoValue("image_width", (double)currentView.Width);
      Logos.Workspace.SetPoolInfoValue("image_height", (double)currentView.Height);

      // Invoke the event handlers.
      if (boundsChangedEvent != null)
         boundsChangedEvent(this, e);
   } // OnBoundsChanged

   protected override
      void OnSizeChanged(EventArgs e)
   {
      base.OnSizeChanged(e);
      int w = ClientRectangle.Width;
      int h = ClientRectangle.Height;
      if (w <= 0 || h <= 0)
         return;

      if (!isInitialized)
      {
         viewCenterFrac = new PointF(0.5f,0.5f);
         isInitialized = true;
      }

      // Update viewport bounds to see full logo domain, at least.
      viewCenterFracMin.X = 0.5f * w / screenWidth;
      viewCenterFracMin.Y = 0.5f * h / screenHeight;
      viewCenterFracMax.X = (screenWidth - 0.5f * w) / screenWidth;
      viewCenterFracMax.Y = (screenHeight - 0.5f * h) / screenHeight;
      UpdateCurrentViewBounds(w,h);
      Bitmap bmap = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
      Graphics g = Graphics.FromImage(bmap);
      g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
      g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;

      lock (renderLock)
      {
         // Create an image and set it to the turtle space within the viewport.
         var oldbkg = bkg;
         bkg = bmap;
         var oldgrfx = bgrfx;
         bgrfx = g;
         oldgrfx.Dispose();
         oldbkg.Dispose();

         ImageLayer.InvalidateImage(RenderRequestMode.Draw);
         ImageLayer.RenderImageTo(bgrfx, currentView);
         Image = bkg;
      }
   } // OnSizeChanged

   // Player interface:
   public
      void
      GrabFocus()
   {
      Focus();
   } // GrabFocus

   protected override
      void OnPaint(PaintEventArgs pe)
   {
      lock (renderLock)
      {
         base.OnPaint(pe);
      }
   } // OnPaint

   protected override
      void OnCreateControl()
   {
      base.OnCreateControl();
      renderTask = PeriodicTaskFactory.Start(delegate (CancellationToken token)
      {
         if (renderRunning)
            return;
         renderRunning = true;
         lock (renderLock)
         {
            if (ImageLayer.RenderImageTo(bgrfx, currentView))
            {
               BeginInvoke(SetImageAction);
            }
            else
            {
               renderRunning = false;
            }
         }
      }, 40, 20, cancelToken: renderCts.Token);
      loaded = true;
   } // OnCreateControl

   // Stop the periodic task controlling rendering of the image.
   public
      void
      StopRenderLoop()
   {
      lock (renderLock)
      {
         if (!renderCts.IsCancellationRequested)
            renderCts.Cancel();
      }
   } // StopRenderLoop

   // ------------ Functions for the Mouse and Button IO interface  -------------

   public Vector2 MousePos { get => mousePos; } // last mouse coordinates

   MouseActionEvArgs MouseEventToAction(MouseEventArgs e, bool selectTurtle = false)
   {
      Vector2 turPos = ConvertToTurtleCor(e.Location);

      MouseButtons but = e.Button;
      MouseButtons mods = MouseButtons;
      MouseActionEvArgs.Button b, bpressed = 0;

      if ((but & MouseButtons.Left) != 0)
         b = MouseActionEvArgs.Button.Left;
      else if ((but & MouseButtons.Right) != 0)
         b = MouseActionEvArgs.Button.Right;
      else if ((but & MouseButtons.Middle) != 0)
         b = MouseActionEvArgs.Button.Middle;
      else
         b = MouseActionEvArgs.Button.None;

      if ((mods & MouseButtons.Left) != 0)
         bpressed = MouseActionEvArgs.Button.Left;
      if ((mods & MouseButtons.Middle) != 0)
         bpressed |= MouseActionEvArgs.Button.Middle;
      if ((mods & MouseButtons.Right) != 0)
         bpressed |= MouseActionEvArgs.Button.Right;

      TurtleControl? turt = null;
      if (selectTurtle)
         turt = TurtleControl.GetTurtleAt(turPos);
      return new MouseActionEvArgs((float)turPos.X,(float)turPos.Y,b,bpressed,turt);
   } // MouseEventToAction

   MouseActionEvArgs MouseEventToAction(MouseEventArgs e, Vector2 p, bool selectTurtle = false)
   {
      Vector2 turPos = p;

      MouseButtons but = e.Button;
      MouseButtons mods = MouseButtons;
      MouseActionEvArgs.Button b, bpressed = 0;

      if ((but & MouseButtons.Left) != 0)
         b = MouseActionEvArgs.Button.Left;
      else if ((but & MouseButtons.Right) != 0)
         b = MouseActionEvArgs.Button.Right;
      else if ((but & MouseButtons.Middle) != 0)
         b = MouseActionEvArgs.Button.Middle;
      else
         b = MouseActionEvArgs.Button.None;

      if ((mods & MouseButtons.Left) != 0)
         bpressed = MouseActionEvArgs.Button.Left;
      if ((mods & MouseButtons.Middle) != 0)
         bpressed |= MouseActionEvArgs.Button.Middle;
      if ((mods & MouseButtons.Right) != 0)
         bpressed |= MouseActionEvArgs.Button.Right;

      TurtleControl? turt = null;
      if (selectTurtle)
         turt = TurtleControl.GetTurtleAt(turPos);
      return new MouseActionEvArgs((float)turPos.X, (float)turPos.Y, b, bpressed, turt);
   } // MouseEventToAction

   public
      event MouseActionEventHandler? Turtle_MouseMove
   {
      add
      {
         MouseActionEventHandler? h = mouseMoveEvent;
         MouseActionEventHandler? p;
         do
         {
            p = h;
            MouseActionEventHandler? n = p + value;
            h = System.Threading.Interlocked.CompareExchange(ref mouseMoveEvent, n, p);
         } while (h != p);
      }
      remove
      {
         MouseActionEventHandler? h = mouseMoveEvent;
         MouseActionEventHandler? p;
         do
         {
            p = h;
            MouseActionEventHandler? n = p - value;
            h = System.Threading.Interlocked.CompareExchange(ref mouseMoveEvent, n, p);
         } while (h != p);
      }
   } // MouseMove

   protected override
      void OnMouseMove(MouseEventArgs e)
   {
      base.OnMouseMove(e);
      mousePos = ConvertToTurtleCor(e.Location);
      if (mouseMoveEvent != null)
         mouseMoveEvent(this, MouseEventToAction(e, mousePos, false));
   } // OnMouseMove

   public
      event MouseActionEventHandler? Turtle_MouseClick
   {
      add
      {
         MouseActionEventHandler? h = mouseClickEvent;
         MouseActionEventHandler? p;
         do
         {
            p = h;
            MouseActionEventHandler? n = p + value;
            h = System.Threading.Interlocked.CompareExchange(ref mouseClickEvent, n, p);
         } while (h != p);
      }
      remove
      {
         MouseActionEventHandler? h = mouseClickEvent;
         MouseActionEventHandler? p;
         do
         {
            p = h;
            MouseActionEventHandler? n = p - value;
            h = System.Threading.Interlocked.CompareExchange(ref mouseClickEvent, n, p);
         } while (h != p);
      }
   } // MouseClick

   protected override
      void OnMouseClick(MouseEventArgs e)
   {
      base.OnMouseClick(e);
      if (mouseClickEvent != null)
         mouseClickEvent(this, MouseEventToAction(e,false));
   } // OnMouseClick

   public
      event MouseActionEventHandler? Turtle_MouseDblClick
   {
      add
      {
         MouseActionEventHandler? h = mouseDblClickEvent;
         MouseActionEventHandler? p;
         do
         {
            p = h;
            MouseActionEventHandler? n = p + value;
            h = System.Threading.Interlocked.CompareExchange(ref mouseDblClickEvent, n, p);
         } while (h != p);
      }
      remove
      {
         MouseActionEventHandler? h = mouseDblClickEvent;
         MouseActionEventHandler? p;
         do
         {
            p = h;
            MouseActionEventHandler? n = p - value;
            h = System.Threading.Interlocked.CompareExchange(ref mouseDblClickEvent, n, p);
         } while (h != p);
      }
   } // MouseDblClick

   protected override
      void OnMouseDoubleClick(MouseEventArgs e)
   {
      base.OnMouseDoubleClick(e);
      if (mouseDblClickEvent != null)
         mouseDblClickEvent(this, MouseEventToAction(e,false));
   } // OnMouseDoubleClick

   public
      event MouseActionEventHandler? Turtle_MouseDown
   {
      add
      {
         MouseActionEventHandler? h = mouseDownEvent;
         MouseActionEventHandler? p;
         do
         {
            p = h;
            MouseActionEventHandler? n = p + value;
            h = System.Threading.Interlocked.CompareExchange(ref mouseDownEvent, n, p);
         } while (h != p);
      }
      remove
      {
         MouseActionEventHandler? h = mouseDownEvent;
         MouseActionEventHandler? p;
         do
         {
            p = h;
            MouseActionEventHandler? n = p - value;
            h = System.Threading.Interlocked.CompareExchange(ref mouseDownEvent, n, p);
         } while (h != p);
      }
   } // MouseDown

   public
      event MouseActionEventHandler? Turtle_TurtleClick
   {
      add
      {
         MouseActionEventHandler? h = turtleClickEvent;
         MouseActionEventHandler? p;
         do
         {
            p = h;
            MouseActionEventHandler? n = p + value;
            h = System.Threading.Interlocked.CompareExchange(ref turtleClickEvent, n, p);
         } while (h != p);
      }
      remove
      {
         MouseActionEventHandler? h = turtleClickEvent;
         MouseActionEventHandler? p;
         do
         {
            p = h;
            MouseActionEventHandler? n = p - value;
            h = System.Threading.Interlocked.CompareExchange(ref turtleClickEvent, n, p);
         } while (h != p);
      }
   } // TurtleClick

   protected override
      void OnMouseDown(MouseEventArgs e)
   {
      base.OnMouseDown(e);

      MouseActionEvArgs? pa = null;

      // If there is a handler for selecting a turtle event, handle the
      // selection and pass it along in the mouse event itself...
      if (turtleClickEvent != null)
      {
         pa = MouseEventToAction(e,true);
         turtleClickEvent(this, pa);
      }

      if (mouseDownEvent != null)
      {
         if (pa == null)
            pa = MouseEventToAction(e,false);
         mouseDownEvent(this, pa);
      }

      Focus();

   } // OnMouseDown

   public
      event MouseActionEventHandler? Turtle_MouseUp
   {
      add
      {
         MouseActionEventHandler? h = mouseUpEvent;
         MouseActionEventHandler? p;
         do
         {
            p = h;
            MouseActionEventHandler? n = p + value;
            h = System.Threading.Interlocked.CompareExchange(ref mouseUpEvent, n, p);
         } while (h != p);
      }
      remove
      {
         MouseActionEventHandler? h = mouseUpEvent;
         MouseActionEventHandler? p;
         do
         {
            p = h;
            MouseActionEventHandler? n = p - value;
            h = System.Threading.Interlocked.CompareExchange(ref mouseUpEvent, n, p);
         } while (h != p);
      }
   } // MouseUp

   protected override
      void OnMouseUp(MouseEventArgs e)
   {
      base.OnMouseUp(e);
      if (mouseUpEvent != null)
         mouseUpEvent(this, MouseEventToAction(e,false));
   } // OnMouseUp

   public
      event KeyActionEventHandler? Turtle_KeyDown
   {
      add
      {
         KeyActionEventHandler? h = keyDownEvent;
         KeyActionEventHandler? p;
         do
         {
            p = h;
            KeyActionEventHandler? n = p + value;
            h = System.Threading.Interlocked.CompareExchange(ref keyDownEvent, n, p);
         } while (h != p);
      }
      remove
      {
         KeyActionEventHandler? h = keyDownEvent;
         KeyActionEventHandler? p;
         do
         {
            p = h;
            KeyActionEventHandler? n = p - value;
            h = System.Threading.Interlocked.CompareExchange(ref keyDownEvent, n, p);
         } while (h != p);
      }
   } // KeyDown

   public
      event KeyActionEventHandler? Turtle_KeyUp
   {
      add
      {
         KeyActionEventHandler? h = keyUpEvent;
         KeyActionEventHandler? p;
         do
         {
            p = h;
            KeyActionEventHandler? n = p + value;
            h = System.Threading.Interlocked.CompareExchange(ref keyUpEvent, n, p);
         } while (h != p);
      }
      remove
      {
         KeyActionEventHandler? h = keyUpEvent;
         KeyActionEventHandler? p;
         do
         {
            p = h;
            KeyActionEventHandler? n = p - value;
            h = System.Threading.Interlocked.CompareExchange(ref keyUpEvent, n, p);
         } while (h != p);
      }
   } // KeyUp

   KeyActionEvArgs KeyEventToAction(KeyEventArgs e)
   {
      Logos.KeyActionEvArgs.Modifiers kmodifiers = 0;
      if (e.Alt)
         kmodifiers |= Logos.KeyActionEvArgs.Modifiers.Alt;
      if (e.Control)
         kmodifiers |= Logos.KeyActionEvArgs.Modifiers.Control;
      if (e.Shift)
         kmodifiers |= Logos.KeyActionEvArgs.Modifiers.Shift;
      return new Logos.KeyActionEvArgs(e.KeyValue,e.KeyCode.ToString(),kmodifiers);
   } // KeyEventArgsToAction

   KeyActionEvArgs KeyEventToAction(PreviewKeyDownEventArgs e)
   {
      Logos.KeyActionEvArgs.Modifiers kmodifiers = 0;
      if (e.Alt)
         kmodifiers |= Logos.KeyActionEvArgs.Modifiers.Alt;
      if (e.Control)
         kmodifiers |= Logos.KeyActionEvArgs.Modifiers.Control;
      if (e.Shift)
         kmodifiers |= Logos.KeyActionEvArgs.Modifiers.Shift;
      return new Logos.KeyActionEvArgs(e.KeyValue, e.KeyCode.ToString(), kmodifiers);
   } // PreviewKeyDownEventArgsToAction

   // In case of an unhandled non-text key, we need to intercept this to prevent the window from beeping.  Reset
   // state to defaults after this.
   protected override
      bool ProcessCmdKey(ref Message msg, Keys keyData)
   {
      if (keyHandled)
      {
         keyHandled = false;
         return true;
      }
      return base.ProcessCmdKey(ref msg,keyData);
   } // ProcessCmdKey

   protected override
      void OnPreviewKeyDown(PreviewKeyDownEventArgs e)
   {
      bool bSend = true;
      // Modifier keys are set separately; example: user holds down ALT key and then presses Z. We set
      // alt modifier when ALT is pressed and do not send the key event. Only KeyDown event is affected
      // like this.
      if (e.Alt)
      {
         if (keyModifierState.HasFlag(Logos.KeyActionEvArgs.Modifiers.Alt))
         {
            if (e.KeyCode == Keys.Alt)
               bSend = false;
         }
         else
            keyModifierState |= Logos.KeyActionEvArgs.Modifiers.Alt;
      }
      else if (e.Control)
      {
         if (keyModifierState.HasFlag(Logos.KeyActionEvArgs.Modifiers.Control))
         {
            if (e.KeyCode == Keys.ControlKey)
               bSend = false;
         }
         else
            keyModifierState |= Logos.KeyActionEvArgs.Modifiers.Control;
      }
      else if (e.Shift)
      {
         if (keyModifierState.HasFlag(Logos.KeyActionEvArgs.Modifiers.Shift))
         {
            if (e.KeyCode == Keys.ShiftKey)
               bSend = false;
         }
         else
            keyModifierState |= Logos.KeyActionEvArgs.Modifiers.Shift;
      }
      if (keyDownEvent != null && bSend)
      {
         keyDownEvent(this, KeyEventToAction(e));
         keyHandled = true;
      }
      base.OnPreviewKeyDown(e);
   } // OnPreviewKeyDown

   protected override
      void OnKeyUp(KeyEventArgs e)
   {
      switch (e.KeyCode)
      {
      case Keys.Shift:
      case Keys.ShiftKey:
      case Keys.LShiftKey:
      case Keys.RShiftKey:
         keyModifierState &= ~Logos.KeyActionEvArgs.Modifiers.Shift;
         break;
      case Keys.Control:
      case Keys.ControlKey:
      case Keys.LControlKey:
      case Keys.RControlKey:
         keyModifierState &= ~Logos.KeyActionEvArgs.Modifiers.Control;
         break;
      case Keys.Alt:
         keyModifierState &= ~Logos.KeyActionEvArgs.Modifiers.Alt;
         break;
      }
      if (keyUpEvent != null)
      {
         keyUpEvent(this,KeyEventToAction(e));
         keyHandled = true;
      }
      base.OnKeyUp(e);
   } // OnKeyUp

   public
      void
      RemoveControls(List<System.Windows.Forms.Control> list)
   {
      Invoke(ControlsRemoveAll,list);
   } // RemoveControls

   #region Functions for the User Interface input and output

   // Make a text label and attach it to the window.
   public
      Logos.ILogoUiLabel
   MakeLabel(Logos.Workspace w, string text, int right, int top, int width, int height)
   {
      LogoLabel lbl = new LogoLabel(w,text);
      lbl.Location = new System.Drawing.Point(right,top);
      // When the ui button has a 0 width or height, the default auto size of the control is used.
      if (width > 0 && height > 0)
      {
         lbl.AutoSize = false;
         lbl.Size = new System.Drawing.Size(width,height);
      }
      // Attach the label control to the image so that it sticks around with the image and doesn't need
      // separate management.
      var imageLayer = ImageLayer.Get(w.Hash);
      if (imageLayer != null)
         imageLayer.Controls.Add(lbl);
      Invoke(ControlAdd, lbl);

      return lbl;
   } // MakeLabel

   // Make a button and attach it to the window.
   public
      Logos.ILogoUiButton
   MakeButton(Logos.Workspace w, string text, int right, int top, int width, int height)
   {
      LogoButton btn = new LogoButton(w,text);
      btn.Location = new System.Drawing.Point(right,top);
      // When the ui button has a 0 width or height, the default auto size of the control is used.
      if (width > 0 && height > 0)
      {
         btn.AutoSize = false;
         btn.Size = new System.Drawing.Size(width,height);
      }
      // Attach the button control to the image so that it sticks around with the image and doesn't need
      // separate management.
      var imageLayer = ImageLayer.Get(w.Hash);
      if (imageLayer != null)
         imageLayer.Controls.Add(btn);
      Invoke(ControlAdd,btn);

      return btn;
   } // MakeButton

   // Make a check box and attach it to the window.
   public
      Logos.ILogoUiChkBox
   MakeChkBox(Logos.Workspace w, string text, int right, int top, int width, int height, bool state)
   {
      LogoChkBox chkbox = new LogoChkBox(w,text,state);
      chkbox.Location = new System.Drawing.Point(right,top);
      // When the ui button has a 0 width or height, the default auto size of the control is used.
      if (width > 0 && height > 0)
      {
         chkbox.AutoSize = false;
         chkbox.Size = new Size(width,height);
      }
      // Attach the check box control to the image so that it sticks around with the image and doesn't need
      // separate management.
      var imageLayer = ImageLayer.Get(w.Hash);
      if (imageLayer != null)
         imageLayer.Controls.Add(chkbox);
      Invoke(ControlAdd,chkbox);

      return chkbox;
   } // MakeChkBox

   // Make a text box and attach it to the window.
   public
      Logos.ILogoUiTxtBox
   MakeTxtBox(Logos.Workspace w, string text, int right, int top, int width, int height)
   {
      LogoTextBox txtbox = new LogoTextBox(w,text);
      txtbox.Location = new System.Drawing.Point(right,top);
      // When the ui button has a 0 width or height, the default auto size of the control is used.
      if (width > 0 && height > 0)
      {
         txtbox.AutoSize = false;
         txtbox.Size = new Size(width,height);
      }
      // Attach the text box control to the image so that it sticks around with the image and doesn't need
      // separate management.
      var imageLayer = ImageLayer.Get(w.Hash);
      if (imageLayer != null)
         imageLayer.Controls.Add(txtbox);
      Invoke(ControlAdd,txtbox);

      return txtbox;
   } // MakeTxtBox

   // Make a slider and attach it to the window.
   public
      Logos.ILogoUiSlider
   MakeSlider(Logos.Workspace w, string text, int right, int top, int width, int height)
   {
      LogoSlider slider = new LogoSlider(w,text);
      slider.Location = new System.Drawing.Point(right,top);
      // When the ui button has a 0 width or height, the default auto size of the control is used.
      if (width > 0 && height > 0)
      {
         slider.AutoSize = false;
         slider.Size = new Size(width,height);
      }
      // Attach the slider control to the image so that it sticks around with the image and doesn't need
      // separate management.
      var imageLayer = ImageLayer.Get(w.Hash);
      if (imageLayer != null)
         imageLayer.Controls.Add(slider);
      Invoke(ControlAdd,slider);

      return slider;
   } // MakeSlider

   // Make a list view and attach it to the window.
   public
      Logos.ILogoUiListView
   MakeListView(Logos.Workspace w, string text, int right, int top, int width, int height)
   {
      LogoListView listview = new LogoListView(w,text);
      listview.Location = new System.Drawing.Point(right,top);
      // When the ui button has a 0 width or height, the default auto size of the control is used.
      if (width > 0 && height > 0)
      {
         listview.AutoSize = false;
         listview.Size = new Size(width,height);
      }
      // Attach the list view control to the image so that it sticks around with the image and doesn't need
      // separate management.
      var imageLayer = ImageLayer.Get(w.Hash);
      if (imageLayer != null)
         imageLayer.Controls.Add(listview);
      Invoke(ControlAdd,listview);

      return listview;
   } // MakeListView

   #endregion Functions for the User Interface input and output

   #endregion Functions for the 2D graphics window and output

   #region Functions for the Rendered Image Output I/O Interface

   // Add a logo workspace and attach it to graphics image.
   public
      void Watch(Logos.Workspace w)
   {
      if (w != null)
      {
         // Create an imager for the workspace and register event handlers for rendering.
         ImageLayer.Add(w);
         // If no one else has requested a bounds change event, say the workspace wants
         // one.
         if (boundsChangedEvent == null)
            BoundsChanged += Logos.Workspace.SetWalls;
         w.GrfxOutput += ProcessGrfxEvent;
      }
   } // Watch

   // Stop watching a logo workspace and delete the image linked to it.
   public
      void Forget(Logos.Workspace w)
   {
      if (w != null)
      {
         w.GrfxOutput -= ProcessGrfxEvent;
         ImageLayer.Remove(w);
      }
   } // Forget

   // Keep rendering the image until all image layers have been removed.
   public
      void ClearAll()
   {
      while (ImageLayer.Count > 0)
      {
         lock (renderLock)
         {
            if (ImageLayer.RenderImageTo(bgrfx, currentView))
            {
               BeginInvoke(SetImageAction);
            }
         }
         System.Threading.Thread.Sleep(20);
      }
   } // ClearAll

   // Save image of the current screen view to a .png file.
   static System.Drawing.Imaging.ImageCodecInfo? GetEncoderInfo(string mimeType)
   {
      int j;
      System.Drawing.Imaging.ImageCodecInfo[] encoders;
      encoders = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders();
      for (j = 0; j < encoders.Length; ++j)
      {
         if (encoders[j].MimeType == mimeType)
            return encoders[j];
      }
      return null;
   } // GetEncoderInfo

   public
      void SaveImageFile(string filename)
   {
      Bitmap imgfile = new Bitmap(currentView.Width, currentView.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
      using (Graphics g = Graphics.FromImage(imgfile))
      {
         g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
         g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
         lock (renderLock)
         {
            ImageLayer.InvalidateImage(Logos.RenderRequestMode.FullRedraw);
            ImageLayer.RenderImageTo(g, currentView);
            ImageLayer.InvalidateImage();
         }
      }

      // Determine the file format from the supplied filename.  Websites:
      // http://www.codeproject.com/Articles/1310/GDI-Image-Encoder-and-Decoder-Capabilities-and-Pa
      string suffix = ".png";
      int si = filename.LastIndexOf('.');       // search from end b.c. of possible "."s in directory names
      if (si <= filename.LastIndexOfAny(new char[] { '\\', '/' }) + 1)
         si = -1;
      if (si > 0)
      {
         if (si < filename.Length - 1)
            suffix = filename.Substring(si).ToLowerInvariant();
         else
            filename += "png";    // silly user did something like filename"."
      }
      else if (si <= 0)
      {
         filename += suffix;      // user didn't supply a suffix
      }

      System.Drawing.Imaging.ImageCodecInfo? info = null;
      System.Drawing.Imaging.EncoderParameters eps = new System.Drawing.Imaging.EncoderParameters(1);
      switch (suffix)
      {
      case ".jpg":   // lossy compression as a function of value given
         info = GetEncoderInfo("image/jpeg");
         var ep2 = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality,100L);        // default or fast compression (as a function of value given)
         eps.Param[0] = ep2;
         break;
      case ".tif":   // lossless compression
         info = GetEncoderInfo("image/tiff");
         var ep1 = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Compression,(long)System.Drawing.Imaging.EncoderValue.CompressionLZW);
         eps.Param[0] = ep1;
         break;
      case ".png":
         info = GetEncoderInfo("image/png");
         var ep = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Compression,(long)System.Drawing.Imaging.EncoderValue.CompressionLZW);
         eps.Param[0] = ep;
         break;
      default:
         info = GetEncoderInfo("image/" + suffix.Substring(1));
         eps = new System.Drawing.Imaging.EncoderParameters(0);
         break;
      }

      imgfile.Save(filename, info, eps);
      imgfile.Dispose();
   } // SaveImageFile

   // Receive notice of command that must be converted to an image output.
   public
      void ProcessGrfxEvent(object sender, Logos.GrfxOutputEventArgs e)
   {
      Logos.Workspace? w = sender as Logos.Workspace;
      if (w == null)
         return;
      var imageLayer = ImageLayer.Get(w.Hash);
      if (imageLayer == null)
         return;

      // Process requests for changes that alter which w exists, or what existing w contains.
      if (e.IsDoing(Logos.GrfxOperation.BkgChange))
      {
         if (e is Logos.GrfxBkgEventArgs a)
         {
            // Set a new bkg color only. Do not clear image at this time.
            if (a.Mode == Logos.BkgMode.Color)
               imageLayer.BkgColor = a.BkgColor;
         }
      }
      if (e.IsDoing(Logos.GrfxOperation.Clean))
         imageLayer.Clear(Logos.RenderRequestMode.BlockOnly);

      if (e.IsDoing(Logos.GrfxOperation.PenChange))
      {
         if (e is Logos.GrfxPenEventArgs p)
         {
            switch (p.Mode)
            {
            case Logos.PenAction.UpDown:
               imageLayer.PenDown = p.PenDown;
               break;
            case Logos.PenAction.Size:
               imageLayer.PenSize = (float)p.PenSize;
               break;
            case Logos.PenAction.Color:
               imageLayer.PenColor = p.PenColor;
               break;
            }
         }
      }
      if (e.IsDoing(Logos.GrfxOperation.Move))
         imageLayer.MoveTo((e as Logos.GrfxMoveTurnEventArgs).NextPos);

      if (e.IsDoing(Logos.GrfxOperation.Turn))
         imageLayer.Heading = (e as Logos.GrfxMoveTurnEventArgs).NextHeadingDeg2D;

      // Handle lines, points or images as drawn.
      if (e.IsDoing(Logos.GrfxOperation.DrawLine))
      {
         if (e is Logos.GrfxLineEventArgs n)
            imageLayer.DrawLine(n.P0.X,n.P0.Y,n.P1.X,n.P1.Y);
      }
      else if (e.IsDoing(Logos.GrfxOperation.DrawPoint))
      {
         if (e is Logos.GrfxPointEventArgs pt)
         {
            if (pt.Blend)
               imageLayer.PutPoint(pt.PointColor,pt.Pos);
            else
               imageLayer.SetPoint(pt.PointColor,pt.Pos);
         }
      }
      else if (e.IsDoing(Logos.GrfxOperation.DrawImage))
      {
         if (e is Logos.GrfxImageEventArgs img)
         {
            imageLayer.StampImage(img.Image,img.Alpha,img.Pos);
         }
      }
      else if (e.IsDoing(Logos.GrfxOperation.Render))
      {
         if (e is Logos.GrfxRenderEventArgs fn)
         {
            // Execute the supplied functor at the pixel coordinates given.  Only
            // the foreground layer can be used to implement this operation.
            bool success = true; // assume invocation of functor will succeed
            switch (fn.Target)
            {
            case Logos.GrfxRenderEventArgs.Mode.Foreground:
               success = imageLayer.RenderForeground(fn.RenderFn,fn.Pos0,fn.Pos1,fn.Alpha);
               break;
            // we don't handle other modes, ignore these requests
            default:
               success = false;
               break;
            }

            if (!success)
            {
               string msg = w.Error;
               if (String.IsNullOrWhiteSpace(msg))
                  msg = Logos.ParserMessages.RuntimeError;
               throw new Logos.LogoRunException(msg,null);
            }
         }
      }
      else if (e.IsDoing(Logos.GrfxOperation.DrawArc))
      {
         // Draw an arc - valid for arc mode.
         if (e is Logos.GrfxArcEventArgs a)
         {
            switch (a.Mode)
            {
            case Logos.ArcMode.Center:
               imageLayer.DrawArc(a.Radius,a.Angle0,a.Sweep);
               break;
            // The turtle has already moved to form the arc.  Now get its turtle image right.
            case Logos.ArcMode.Right:
            case Logos.ArcMode.Left:
               imageLayer.MoveOnArc(((Logos.GrfxMoveTurnEventArgs)a).NextPos,((Logos.GrfxMoveTurnEventArgs)a).NextHeadingDeg2D,
                  a.Center,a.Radius,a.Angle0,a.Sweep);
               break;
            }
         }
      }
      else if (e.IsDoing(Logos.GrfxOperation.TurtleImgChange))
      {
         // Turtle image request.
         if (e is Logos.GrfxTurtleImageEventArgs t)
         {
            switch (t.ChgOperation)
            {
            case Logos.GrfxTurtleImageEventArgs.Change.Color:
               imageLayer.SetColorTurtleImage(t.Color);
               break;
            case Logos.GrfxTurtleImageEventArgs.Change.ImageName:
               imageLayer.SetPredefTurtleImage(t.Name);
               break;
            case Logos.GrfxTurtleImageEventArgs.Change.ImageBmp:
               imageLayer.SetUserTurtleImage(t.HeadingImage,t.CurrentImage,t.NHeadings);
               break;
            }
         }
      }
      else if (e.IsDoing(Logos.GrfxOperation.WorldChange))
      {
         // Graphics scaling parameters for converting logo world coordinates to image coordinates.
         if (e is Logos.GrfxWorldEventArgs a)
         {
            imageLayer.ChangeWorld(a);
         }
      }

      // Show or hide the turtle image.
      if (e.IsDoing(Logos.GrfxOperation.Visibility))
         imageLayer.TurtleVisible = (e as Logos.GrfxMoveTurnEventArgs).Visible;

      // Refresh the image immediately when requested.
      if (e.IsDoing(Logos.GrfxOperation.RefreshNow))
      {
         imageLayer.RefreshNow();
      }
   } // ProcessGrfxEvent

   // Receive notice of command that must alter the state of gui objects.
   public
      void ProcessGuiEvent(object? sender, Logos.GrfxOutputEventArgs e)
   {
      // Controls must not be modified when the player is not loaded.
      if (loaded == false)
         return;
      // Graphics scaling parameters for converting logo world coordinates to image coordinates.
      if (e.IsDoing(Logos.GrfxOperation.WorldChange))
         if (e is Logos.GrfxWorldEventArgs a)
            ImageLayer.ChangeWorldS(sender,a);
   } // ProcessGuiEvent

   // Logo-level function: Return the color of the pixel value at the point requested.  This function obtains
   // the data from the background image so that it should be available when the Logo program asks for it.
   public
      LogoColor
      GetPoint(Logos.Workspace w, Logos.Vector3 pos)
   {
      var drawImage = ImageLayer.Get(w.Hash);
      // Return black if image doesn't exist for w.
      if (drawImage != null)
         return drawImage.GetPoint(pos);
      return LogoColor.Black;
   } // GetPoint

   // Logo-level function: Return an image that logo users can manipulate.
   // Img image is a copy of the image being displayed; it is safe to manipulate this image
   // because it is supposed to be deleted when the bitmap is deleted.
   public
      Logos.LogoImage?
      GetImage(Logos.Workspace w, Logos.Vector3 p0, Logos.Vector3 p1)
   {
      var drawImage = ImageLayer.Get(w.Hash);
      if (drawImage != null)
         return drawImage.GetImage(p0,p1);
      return null;
   } // GetImage

   // Logo-level function: Return a turtle image with unrotated size.
   public
      Logos.LogoImage
      GetTurtleImage(Logos.Workspace w, int heading)
   {
      var drawImage = ImageLayer.Get(w.Hash);
      if (drawImage != null)
         return drawImage.GetTurtleImage(heading);
      return new LogoImage(17,17,0);
   } // GetTurtleImage

   #endregion Functions for the Rendered Image Output Interface

   #region Functions for the Live Data I/O Interface

   #region Handlers for window and image events

   // Notify the image layer that a new turtle has been selected so that
   // its image is always displayed on top of any other turtle's image.
   void
   TurtleChanged(object? sender, Logos.TurtleChangedEventArgs e)
   {
      TurtleControl? t = sender as TurtleControl;
      if (t != (TurtleControl?)null)
      {
         var newturt = ImageLayer.Get(t.Workspace.Hash);
         if (newturt != null)
            newturt.TurtleIsCurrent = true;
         if (!e.Reset)
         {
            var oldturt = ImageLayer.Get(e.Previous.Workspace.Hash);
            if (oldturt != null)
               oldturt.TurtleIsCurrent = false;
         }
         else if (newturt != null)
         {
            newturt.Clear(RenderRequestMode.Draw);
            newturt.Wait(500);
         }
      }

   } // TurtleChanged

   #endregion Handlers for window and image events

   #endregion Functions for the Live Data I/O Interface

} // TurtleGrfx2DOutForm

} // WinLogoGui
