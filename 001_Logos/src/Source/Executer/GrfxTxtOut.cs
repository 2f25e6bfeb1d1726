using System;

namespace Logos
{
	/// <summary>piecewise unique <see cref="EventArgs"/> for grfx mode</summary>
	public class GrfxOutputEventArgs : EventArgs
	{
		/// <summary>
		/// HasFlag is true only when every bit of op is set here, so a combined op needs all its
		/// bits, and an op of zero always tests true.
		/// </summary>
		private GrfxOperation operations;
		/// <summary>to determine whether to effect something</summary>
		public bool IsDoing(GrfxOperation op) {return operations.HasFlag(op);}
		/// <inheritdoc cref="GrfxOutputEventArgs(GrfxOperation)"/>
		public GrfxOutputEventArgs(GrfxOperation op) {operations = op;}
	}
	
	///<summary>provide position, angle info</summary>
	public class GrfxMoveTurnEventArgs : GrfxOutputEventArgs
	{
		///<summary>whether to show the turtle</summary>
		public bool Visible {get; private set;}
		public Vector3 NextPos {get; private set;}
		///<summary>(x, y, z) heading vector</summary>
		public Vector3 NextHeading {get; private set;}
		public int NextHeadingDeg2D
		{get
		{
			// Acos gives the angle from the +Y axis in 0..180 and needs Y within -1..1, so
			// NextHeading must be unit length. For example, (1, 0) gives 90.
			int deg = (int)Math.Round(scaleToDeg * Math.Acos(NextHeading.Y));
			// Acos cannot tell left from right, so a negative X turns the angle into 360 - deg.
			// For example, (-1, 0) gives 270. The result runs clockwise from +Y, and can be 360
			// when X is slightly negative and deg rounds to 0.
			return NextHeading.X >= 0 ? deg : 360 - deg;
		}}
		/// <summary>
		/// This is degrees per radian, about 57.2958.
		/// </summary>
		private static readonly double scaleToDeg = 180 / Math.PI;
		/// <inheritdoc />
		public GrfxMoveTurnEventArgs(Vector3 pos, Vector3 hvec, bool vis, GrfxOperation op) : base(op)
		{NextPos = pos; NextHeading = hvec; Visible = vis;}
	}

	/// <summary>for <see cref="GrfxOperation.DrawPoint"/></summary>
	public sealed class GrfxPointEventArgs : GrfxOutputEventArgs
	{
		///<summary>color of the point</summary>
		public LogoColor PointColor {get; private set;}
		///<summary>position of the point</summary>
		public Vector3 Pos {get; private set;}
		///<summary>if <c>true</c>, blend w/ the graphics and shows in (gray) color</summary>
		public bool Blend {get; set;}
		///<inheritdoc cref="GrfxPointEventArgs(LogoColor, double, double, double, bool)"/>
		public GrfxPointEventArgs(LogoColor c, double x, double y, bool blend) : base(GrfxOperation.DrawPoint)
		{PointColor = c; Pos = new Vector3(x, y); Blend = blend;}
		/// <summary>constructor
		/// <para><paramref name="c"/> color of the point</para>
		/// <para><paramref name="x"/>, <paramref name="y"/>, <paramref name="z"/> position</para>
		/// <para><paramref name="blend"/> if <c>true</c>, blend w/ the graphics and displays in (gray) color)</para>
		/// </summary>
		public GrfxPointEventArgs(LogoColor c, double x, double y, double z, bool blend) : base(GrfxOperation.DrawPoint)
		{PointColor = c; Pos = new Vector3(x, y, z); Blend = blend;}
	}

	/// <summary>for <see cref="GrfxOperation.DrawImage"/></summary>
	public sealed class GrfxImageEventArgs : GrfxOutputEventArgs
	{
		///<summary>image to display</summary>
		public LogoImage Image {get; private set;}
		///<summary>alpha</summary>
		public double Alpha {get; private set;}
		///<summary>position of the image</summary>
		public Vector3 Pos {get; private set;}
		///<summary>constructor <paramref name="x"/>, <paramref name="y"/> position</summary>
		public GrfxImageEventArgs(LogoImage img, double alpha, double x, double y) : base(GrfxOperation.DrawImage)
		{Image = img; Alpha = alpha; Pos = new Vector3(x, y);}
		/// <summary>constructor <paramref name="x"/>, <paramref name="y"/>, <paramref name="z"/> position</summary>
		public GrfxImageEventArgs(LogoImage img, double alpha, double x, double y, double z) : base(GrfxOperation.DrawImage)
		{Image = img; Alpha = alpha; Pos = new Vector3(x, y, z);}
	}

	/// <summary>for <see cref="GrfxOperation.Render"/></summary>
	public sealed class GrfxRenderEventArgs : GrfxOutputEventArgs
	{
		///<summary><c>Foreground</c>/<c>Background</c></summary>
		public enum Mode : int {Foreground, Background}
		///<summary>which graphics surface to draw on</summary>
		public Mode Target {get; private set;}
		///<summary>alpha</summary>
		public double Alpha {get; private set;}
		private Vector2 p0, p1;
		///<summary>upper left corner</summary>
		public Vector2 Pos0 {get {return p0;}}
		///<summary>lower right corner</summary>
		public Vector2 Pos1 {get {return p1;}}
		///<summary>function to call back</summary>
		public Function RenderFn {get; private set;}
		/// <summary>
		/// The corners are reordered so Pos0 always has the smaller X and the larger Y, and Pos1
		/// the larger X and the smaller Y. For example, (10, -5) and (-20, 30) become Pos0 (-20,
		/// 30) and Pos1 (10, -5).
		/// </summary>
		public GrfxRenderEventArgs(Function f, double alpha, Vector2 pos0, Vector2 pos1, Mode tgt) : base(GrfxOperation.Render)
		{
			RenderFn = f; Alpha = alpha; Target = tgt;
			p0 = pos0; p1 = pos1;
			// An equal X stays in the given order. An equal Y goes to the else branch, which swaps
			// the values but gives the same result.
			if (pos0.X <= pos1.X) {p0.X = pos0.X; p1.X = pos1.X;}
			else {p0.X = pos1.X; p1.X = pos0.X;}
			if (pos0.Y > pos1.Y) {p0.Y = pos0.Y; p1.Y = pos1.Y;}
			else {p0.Y = pos1.Y; p1.Y = pos0.Y;}
		}
	}
	
	/// <summary>for <see cref="GrfxOperation.PenChange"/></summary>
	public sealed class GrfxPenEventArgs : GrfxOutputEventArgs
	{
		///<summary>that <see cref="PenAction"/> is to take</summary>
		public PenAction Mode {get; private set;}
		///<summary>if <c>true</c>, the pen is down; otherwise it's not down</summary>
		public bool PenDown {get; private set;}
		///<summary>color of the pen tip</summary>
		public LogoColor PenColor {get; private set;}
		///<summary>diameter (px) of the pen tip</summary>
		public double PenSize {get; private set;}
		///<inheritdoc />
		public GrfxPenEventArgs(PenAction m, bool down, double s, LogoColor c) : base(GrfxOperation.PenChange)
		{Mode = m; PenDown = down; PenSize = s; PenColor = c;}
	}

	/// <summary>for <see cref="GrfxOperation.DrawLine"/></summary>
	public sealed class GrfxLineEventArgs : GrfxOutputEventArgs
	{
		private Vector3 p0, p1;
		///<summary>start point in 2D or 3D space</summary>
		public Vector3 P0 {get {return p0;}}
		///<summary>end point in 2D or 3D space</summary>
		public Vector3 P1 {get {return p1;}}
		///<inheritdoc cref="GrfxLineEventArgs(double, double, double, double)"/>
		public GrfxLineEventArgs(double x0, double y0, double x1, double y1) : base(GrfxOperation.DrawLine)
		{p0 = new Vector3(x0, y0); p1 = new Vector3(x1, y1);}
	}

	/// <summary>for <see cref="GrfxOperation.DrawArc"/></summary>
	public sealed class GrfxArcEventArgs : GrfxMoveTurnEventArgs
	{
		///<summary>current arc mode</summary>
		public ArcMode Mode {get; private set;}
		public double Angle0 {get; private set;}
		public double Sweep {get; private set;}
		public double Radius {get; private set;}
		public Vector3 Center {get; private set;}
		///<inheritdoc />
		public GrfxArcEventArgs(ArcMode m, double a, double s, double r, Vector3 c, Vector3 pos, Vector3 hvec, bool vis) : base(pos, hvec, vis, GrfxOperation.DrawArc)
		{
			Angle0 = a; Sweep = s; Radius = r; Center = c;
			Mode = m;
		}
	}
	
	/// <summary>for <see cref="GrfxOperation.TurtleImgChange"/></summary>
	public sealed class GrfxTurtleImageEventArgs : GrfxOutputEventArgs
	{
		/// <summary>
		/// <list type="bullet">
		/// <item><c>Color</c> change the color of the turtle</item>
		/// <item><c>ImageName</c> attach an image by name</item>
		/// <item><c>ImageBmp</c> attach an image by <see cref="System.Drawing.Bitmap"/></item>
		/// </list>
		/// </summary>
		[Flags]
		public enum Change : int
		{
			///<summary>change <see cref="GrfxTurtleImageEventArgs.Color"/></summary>
			Color = 0x01,
			///<summary><see cref="GrfxTurtleImageEventArgs.Name"/></summary>
			ImageName = 0x02,
			///<summary><see cref="GrfxTurtleImageEventArgs.HeadingImage"/></summary>
			ImageBmp = 0x04
		}
		/// <summary>
		/// Each constructor sets exactly one Change flag. The members that flag does not use hold
		/// fixed defaults: null images, zero headings, an empty Name and Black.
		/// </summary>
		public Change ChgOperation {get; private set;}
		///<summary>heading image</summary>
		public LogoImage HeadingImage {get; private set;}
		///<summary>current image. <c>null</c> if the same bitmap is used for the heading image</summary>
		public LogoImage CurrentImage {get; private set;}
		///<summary>number of headings</summary>
		public int NHeadings {get; private set;}
		/// <summary>
		/// Name is only meaningful with Change.ImageName.
		/// </summary>
		public string Name {get; private set;}
		/// <summary>
		/// Color is only meaningful with Change.Color.
		/// </summary>
		public LogoColor Color {get; private set;}
		/// <summary>
		/// <list type="bullet">
		/// <item><paramref name="headingImg"/> image to display</item>
		/// <item><paramref name="currentImg"/> current heading image. denotes the same as <paramref name="headingImg"/> if they are the same <see cref="System.Drawing.Bitmap"/></item>
		/// <item><paramref name="nHeadings"/> number of headings <see cref="GrfxTurtleImageEventArgs.Change.ImageBmp"/></item>
		/// </list>
		/// </summary>
		public GrfxTurtleImageEventArgs(LogoImage headingImg, LogoImage currentImg, int nHeadings) : base(GrfxOperation.TurtleImgChange)
		{
			ChgOperation = Change.ImageBmp;
			HeadingImage = headingImg;
			NHeadings = nHeadings;
			// This is a reference comparison, not a pixel comparison. Two distinct objects with
			// equal content are both kept. When CurrentImage is null, the receiver should use
			// HeadingImage.
			if (!object.ReferenceEquals(headingImg, currentImg)) CurrentImage = currentImg;
			else CurrentImage = null;
			Name = string.Empty;
			Color = LogoColor.Black;
		}
		/// <summary>constructor <paramref name="name"/> name of the image to attach</summary>
		public GrfxTurtleImageEventArgs(string name) : base(GrfxOperation.TurtleImgChange)
		{
			ChgOperation = Change.ImageName;
			HeadingImage = null;
			NHeadings = 0;
			CurrentImage = null;
			Name = name;
			Color = LogoColor.Black;
		}
		/// <summary>constructor <paramref name="c"/> color of the turtle</summary>
		public GrfxTurtleImageEventArgs(LogoColor c) : base(GrfxOperation.TurtleImgChange)
		{
			ChgOperation = Change.Color;
			HeadingImage = null;
			NHeadings = 0;
			CurrentImage = null;
			Name = string.Empty;
			Color = c;
		}
	}
	
	/// <summary>for <see cref="GrfxOperation.BkgChange"/></summary>
	public sealed class GrfxBkgEventArgs : GrfxOutputEventArgs
	{
		///<summary>background color</summary>
		public LogoColor BkgColor {get; private set;}
		///<summary>can be <c>null</c></summary>
		public LogoImage BkgImage {get; private set;}
		///<summary>background mode</summary>
		public BkgMode Mode {get; private set;}
		/// <summary>
		/// <para><paramref name="m"/> <see cref="BkgMode"/></para>
		/// <para><paramref name="c"/> <see cref="GrfxBkgEventArgs.BkgColor"/></para>
		/// <para><paramref name="img"/> <see cref="GrfxBkgEventArgs.BkgImage"/></para>
		/// </summary>
		public GrfxBkgEventArgs(BkgMode m, LogoColor c, LogoImage img) : base(GrfxOperation.BkgChange)
		{Mode = m; BkgColor = c; BkgImage = img;}
	}

	/// <summary>for <see cref="GrfxOperation.WorldChange"/></summary>
	public sealed class GrfxWorldEventArgs : GrfxOutputEventArgs
	{
		/// <summary>
		/// Values are stored boxed. The getters convert through dynamic, so a boxed int still reads
		/// as a double, whereas a plain unboxing cast to double would throw. With the one-value
		/// constructor val2 stays null, so the Second getters throw. State throws when val1 holds a
		/// number.
		/// </summary>
		private object val1, val2;
		///<summary>value of the first parameter</summary>
		public double Value {get {return (double)(dynamic)val1;}}
		///<summary>value of the second parameter</summary>
		public double SecondValue {get {return (double)(dynamic)val2;}}
		///<summary>state of the first parameter</summary>
		public bool State {get {return (bool)(dynamic)val1;}}
		///<summary>state of the second parameter</summary>
		public bool SecondState {get {return (bool)(dynamic)val2;}}
		///<summary>parameter to change</summary>
		public WorldParameter Parameter{get; private set;}
		/// <inheritdoc cref="GrfxOutputEventArgs(GrfxOperation)"/>
		public GrfxWorldEventArgs(object v, WorldParameter p) : base(GrfxOperation.WorldChange)
		{val1 = v; Parameter = p;}
		/// <inheritdoc cref="GrfxOutputEventArgs(GrfxOperation)"/>
		public GrfxWorldEventArgs(double v1, double v2, WorldParameter p) : base(GrfxOperation.WorldChange)
		{val1 = v1; val2 = v2; Parameter = p;}
	}
}
