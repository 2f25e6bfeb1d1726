/*
 * Event-argument types for text output, bounds changes and wall-mode changes, plus two small value
 * holders. Wall pairs a side with a coordinate and prints as its side name. WVector3 is a mutable
 * x, y, z triple that carries its own object for locking, so callers can guard updates to one
 * vector without a shared lock.
 */
using System;

namespace Logos
{
	/// <summary>for <see cref="Workspace.TxtOutput"/> event</summary>
	public sealed class TextOutputEventArgs : EventArgs
	{
		public string Message {get; private set;}
		///<inheritdoc />
		public TextOutputEventArgs(string msg) {Message = msg;}
	}
	
	/// <summary>for Workspace.BoundsChanged event</summary>
	public sealed class BoundsChangedEventArgs : EventArgs
	{
		/// <summary>x</summary>
		public double Left {get {return R.Left;}}
		/// <summary>y</summary>
		public double Top {get {return R.Top;}}
		/// <summary>x - distance</summary>
		public double Width {get {return R.Width;}}
		/// <summary>y - distance</summary>
		public double Height {get {return R.Height;}}
		/// <summary>
		/// Left, Top, Width and Height above all read through this rectangle, so both constructors
		/// only need to set R.
		/// </summary>
		public LogoRect R {get; private set;}
		///<inheritdoc />
		public BoundsChangedEventArgs(LogoRect b) {R = b;}
		///<inheritdoc />
		public BoundsChangedEventArgs(float x, float y, float width, float height)
		{R = new LogoRect(x, y, width, height);}
	}

	/// <summary>for Workspace.WallMode event</summary>
	public sealed class WallModeChagedEventArgs : EventArgs
	{
		public WallMode Mode {get; private set;}
		public WallModeChagedEventArgs(WallMode m) {Mode = m;}
	}
	
	/// <summary>Wall for Wall mode</summary>
	public sealed class Wall
	{
		public enum Side : byte {Left, Right, Top, Bottom, Front, Back, Inside}
		private readonly Side side;
		public Side At {get {return side;}}
		private readonly double pos;
		public double Pos {get {return pos;}}
		public Wall(Side s, double p)
		{side = s; pos = p;}
		public override string ToString()
		{return side.ToString();}
	}
	
	/// <summary>for turtle position and directions</summary>
	public struct WVector3
	{
		public double X, Y, Z;
		///<summary>for <c>lock (<paramref name="obj"/>)</c></summary>
		public object Obj;
		public WVector3(double x, double y)
		{X = x; Y = y; Z = 0; Obj = new object();}
		public WVector3(double x, double y, double z)
		{X = x; Y = y; Z = z; Obj = new object();}
		/// <summary>
		/// Only the first two or three elements are used: length 3 sets Z from v[2], while any
		/// other length leaves Z at 0.
		/// </summary>
		public WVector3(double[] v)
		{X = v[0]; Y = v[1]; if (v.Length == 3) Z = v[2]; else Z = 0; Obj = new object();}
	}
}
