/*
 * Defines the graphics front end that workspaces talk to. A workspace joins with Watch and leaves
 * with Forget, and it passes graphics and GUI output events to the front end. It can read pixels
 * and images back, save the screen, and create labels, buttons, check boxes, text boxes, sliders
 * and list views. The front end raises mouse and key events, which TurtleControl joins to
 * ONMOUSE..., ONTURTLECLICKED and ONKEY... procedures. TurtleControl does this only when a
 * workspace's GrfxTarget is not null.
 */
using System.Windows;


namespace Logos
{
    public interface ITurtleGrfxInOut
    {
        void Watch(Workspace w);
        void Forget(Workspace w);
        /// <summary>
        /// When the first turtle restarts, it calls this after disposing the old Turtle and before
        /// resetting the Workspace counter.
        /// </summary>
        void ClearAll();
        void HandleWorldChanged(object sender, GrfxWorldEventArgs e);
        void ProcessGrfxEvent(object sender, GrfxOutputEventArgs e);
        void ProcessGuiEvent(object sender, GrfxOutputEventArgs e);
        void GrabFocus();
        LogoColor GetPoint(Workspace w,Vector3 pos);
        LogoImage GetImage(Workspace w,Vector3 p0, Vector3 p1);
        LogoImage GetTurtleImage(Workspace w, int heading);
        void SaveImageFile(string filename);
        LogoRect LogosBounds { get; }
        Vector2 MousePos { get; }
        ILogoUiLabel MakeLabel(Workspace w, string text, int right, int top, int width, int height);
        ILogoUiButton MakeButton(Workspace w, string text, int right, int top, int width, int height);
        ILogoUiChkBox MakeChkBox(Workspace w, string text, int right, int top, int width, int height, bool state);
        ILogoUiTxtBox MakeTxtBox(Workspace w, string text, int right, int top, int width, int height);
        ILogoUiSlider MakeSlider(Workspace w, string text, int right, int top, int width, int height);
        ILogoUiListView MakeListView(Workspace w, string text, int right, int top, int width, int height);
        /// <summary>
        /// Every turtle with an ONTURTLECLICKED procedure joins this event. Each handler then
        /// checks that the clicked turtle is its own.
        /// </summary>
        event MouseActionEventHandler Turtle_TurtleClick;
        event MouseActionEventHandler Turtle_MouseClick;
        event MouseActionEventHandler Turtle_MouseDblClick;
        event MouseActionEventHandler Turtle_MouseMove;
        event MouseActionEventHandler Turtle_MouseDown;
        event MouseActionEventHandler Turtle_MouseUp;
        event KeyActionEventHandler Turtle_KeyDown;
        event KeyActionEventHandler Turtle_KeyUp;
        event BoundsChangedEventHandler BoundsChanged;
    }
}
