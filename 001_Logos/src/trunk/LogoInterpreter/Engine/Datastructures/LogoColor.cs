/*
 * Packs an ARGB color into one int and reads each 8-bit channel back by shifting and masking.
 */
namespace Logos { 
  /// <summary> 
  /// A simple ARGB color structure 
  /// </summary> 

	public struct LogoColor { 
    public int Code{ get{ return code; } }
	
		/// <summary>
		/// Masking with 255 keeps A in 0..255 even when code is negative, as it is for 0xFF000000.
		/// </summary>
		public int A{ get { return code>>24&255; } } 
		public int R{ get { return code>>16&255; } } 
		public int G{ get { return code>>8&255; } } 
		public int B{ get{ return code&255; } }

    // color code = A<<24 + R<<16 + G<<8 + B
    private int code;

    // construct color
    public LogoColor(int rgba) { code=rgba; }
    public LogoColor(uint rgba){ code=(int)rgba; }

    public static LogoColor Black=> new(0xFF000000);
    public static LogoColor White=> new(0xFFFFFFFF);
    public static LogoColor Transparent=> new(0x00000000);

    public static LogoColor FromRGBA(int r, int g, int b, int a = 255) { return new(a<<24 | r<<16 | g<<8 | b); } 

    /// <summary>
    /// The order is R, G, B, A, and each channel is scaled from 0..255 to 0..100.
    /// </summary>
    public LogoArray ToLogoArray() => new LogoArray(colorIScaleFactor*R, colorIScaleFactor*G, colorIScaleFactor*B, colorIScaleFactor*A);

    /// <summary>
    /// Example: alpha 0.5 with A=255 gives 127, and the RGB bits are kept.
    /// </summary>
    public void ScaleA(double alpha) { int newA=((int)(alpha*A))&255; code=(code&0x00FFFFFF)|(newA<<24); }

    /// <summary>
    /// Equals 100/255, so a channel of 255 maps to 100.
    /// </summary>
    const double colorIScaleFactor=0.39215686274509803;

    public override string ToString(){ return string.Format(Configuration.NumFormat, "A:{0} R:{1} G:{2} B:{3}", A, R, G, B); } 
	} 

} 
