/*
 * Rendering, screen reset, frame pacing and mouse queries for the workspace. The render methods
 * normalise their corner arguments and pass them on as render events, and TurtleClearscreen resets
 * the turtle's position and direction vectors together under their locks.
 */
using System;
using System.Threading;

namespace Logos
{
	public sealed partial class Workspace : IDisposable
	{
		internal sealed class RepCounterState
		{
			public int State {get; set;}
			public void Init() {State = 0;}
			public void Clear() {State = -1;}
			public RepCounterState(int iniValue = -1) {State = iniValue;}
		}
		
		public void RenderForeground(Function f, double alpha, ILogoRCollection p0, ILogoRCollection p1)
		{
			Vector2 P0, P1;
			// With no corners given, the rectangle comes from the wall positions: walls 0 and 2
			// give the first corner, walls 1 and 3 the second.
			if (p0 == null) {P0 = new Vector2(walls[0].Pos, walls[2].Pos); P1 = new Vector2(walls[1].Pos, walls[3].Pos);}
			else {
				double[] array = p0.ToVector();
				int len = array.Length;
				// A four-element collection is read as (x0, x1, y0, y1), so [-100, 100, 50, -50]
				// gives P0 (-100, 50) and P1 (100, -50).
				if (len == 4 && p1 == null) {P0 = new Vector2(array[0], array[2]); P1 = new Vector2(array[1], array[3]);}
				else if ((len == 2 || len == 3) && p1 != null)
				{
					double[] array1 = p1.ToVector();
					// Two points must have equal lengths; any Z value is dropped.
					int len1 = array1.Length; if (len != len1) {throw new ArgumentException(string.Format(ParserMessages.CollectionLengthError, len));}
					P0 = new Vector2(array[0], array[1]); P1 = new Vector2(array1[0], array1[1]);
				}
				else {throw new LogoRunException(ParserMessages.ExprArguments, null);}					
			}
			OnGrfxRenderFn(f, alpha, P0, P1, GrfxRenderEventArgs.Mode.Foreground);
		}
		public void RenderBackground(Function f, double alpha, Vector2 p0, Vector2 p1)
		{OnGrfxRenderFn(f, alpha, p0, p1, GrfxRenderEventArgs.Mode.Background);}
		
		public void TurtleClearscreen()
		{bool t = TurtlePenDown; TurtlePenDown = false;
		lock(turtlePos.Obj) lock(turtleDir.Obj) lock(turtleMoveDir.Obj)
		{turtlePos.X = 0; turtlePos.Y = 0; turtlePos.Z = 0;
		turtleHeading2DDeg = 0; turtleHeading2DRad = 0;
		turtleDir.X = 0; turtleDir.Y = 1; turtleDir.Z = 0;
		turtleMoveDir.X = 0; turtleMoveDir.Y = 1; turtleMoveDir.Z = 0;}
		OnGrfxMoveTurn(GrfxOperation.Move | GrfxOperation.Turn | GrfxOperation.Clean); TurtlePenDown = t;}

		public void TurtleGrfxRefreshNow()
		{OnGrfxOutput(GrfxOperation.RefreshNow);}
		
		public void Sync(int dt_ms, bool refresh = true)
		{
			if (refresh) TurtleGrfxRefreshNow();
			if (lastSyncTimeMs > 0)
			{
				// This sleeps for the rest of dt_ms since the last sync: with dt_ms 50 and 30 ms
				// elapsed it sleeps 20 ms, and with 70 ms elapsed it does not sleep. The first
				// call only records the time.
				int ms = (int)Math.Round(dt_ms - (TimerControl.ElapsedMs - lastSyncTimeMs));
				if (ms > 0) Thread.Sleep(ms);
			}
			lastSyncTimeMs = TimerControl.ElapsedMs;
		}
		
		public LogoArray GetMousePos()
		{
			// Without a graphics target the position is reported as (0, 0).
			if (GrfxTarget != null) {Vector2 v = GrfxTarget.MousePos; return new LogoArray(v.X, v.Y);}
			return new LogoArray(0, 0);
		}
	}
}
