/*
 * Declares the delegate types for turtle, world, wall, bounds, text, graphics and signal events.
 * It also declares the enums that describe graphics operations, wall behaviour, list state, render
 * requests and pen actions.
 */
using System;
using System.Windows;


namespace Logos
{
    public delegate void TurtleAddRemoveEventHandler(object sender, TurtleAddRemoveEventArgs ev);
    /// <summary>
    /// This is the only handler here that returns a value. TurtleControl's handler returns the
    /// output of the ONTURTLECOLLISION procedure as the collision weight, or 1.0 when that output
    /// is not a number.
    /// </summary>
    public delegate double TurtleCollisionEventHandler(object sender, TurtleCollisionEventArgs ev);
    public delegate void WorldChangedEventHandler(object sender, GrfxWorldEventArgs ev);
    public delegate void WallCollisionEventHandler(object sender, WallCollisionEventArgs ev);
    public delegate void WallModeChagedEventHandler(object sender, WallModeChagedEventArgs ev);
    public delegate void BoundsChangedEventHandler(object sender, BoundsChangedEventArgs ev);

    public delegate void TextOutputEventHandler(object sender, TextOutputEventArgs ev);
    public delegate void GrfxOutputEventHandler(object sender, GrfxOutputEventArgs ev);
    public delegate void SignalEventHandler(object sender, SignalEventArgs ev);

    /// <summary>
    /// Each member is a separate bit, so one value can carry several operations combined with |.
    /// </summary>
    [Flags] public enum GrfxOperation
    {
        Move = 0x0001, Turn = 0x0002, DrawArc = 0x0004, DrawLine = 0x0008, DrawPoint = 0x0010,
        DrawImage = 0x0020, Visibility = 0x0040, PenChange = 0x0080, TurtleImgChange = 0x0100,
        Render = 0x0200, Effect = 0x0400, RefreshNow = 0x1000, Clean = 0x2000, BkgChange = 0x4000, WorldChange = 0x8000
    }
    public enum WallMode : byte { Window, Wrap, Fence, Bounce }
    public enum ListState { Ready, Open, Closed }
    /// <summary>
    /// The aliases share values. BlockOnly and PartialRedraw equal CanWait, HSW equals Immediate,
    /// and Draw and FullRedraw equal OverrideSetup. That leaves four distinct values, 0 to 3.
    /// </summary>
    public enum RenderRequestMode : byte { None, CanWait, Immediate, OverrideSetup, BlockOnly = CanWait, PartialRedraw = CanWait, HSW = Immediate, Draw = OverrideSetup, FullRedraw = OverrideSetup }
    public enum PenAction { UpDown = 0, Color, Size };
}
