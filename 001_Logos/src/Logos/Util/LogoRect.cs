/*
 * A rectangle that derives its edges by addition: Left 10 and Width 5 give Right 15, and Top 2 and
 * Height 3 give Bottom 5.
 */
namespace Logos
{
    public struct LogoRect
    {
        public double Left, Top, Width, Height;
        public double Right { get { return Left + Width; } }
        public double Bottom { get { return Top + Height; } }
        public LogoRect(double x, double y, double w, double h) { Left = x; Top = y; Width = w; Height = h; }
        public override string ToString()
        {
            // Numbers are formatted with the configured number format.
            return string.Format(Configuration.NumFormat, "X:{0} Y:{1} W:{2} H:{3}", Left, Top, Width, Height);
        }
    }
}
