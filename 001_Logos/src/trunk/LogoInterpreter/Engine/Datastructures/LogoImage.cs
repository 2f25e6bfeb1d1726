/*
 * Holds an image as a flat row-major int buffer of Stride*Height pixels. The copy constructor
 * makes the deep copies that GetValueCopy returns, and GetResized builds a centered crop or pad of
 * the pixels.
 */
using System; 
using System.Collections.Generic; 
using Logos.Variables;

namespace Logos 
{ 
  /// <summary> 
  /// A image represent as an int[] in Logo. 
  /// </summary> 

  public sealed class LogoImage: IVCloneable, IDisposable{ 
    public int[] Pixels{ get; private set; } 
    public int Width{ get; private set; } 
    public int Height{ get; private set; } 
    public int Stride{ get; private set; } 

    public int HalfWidth => Width>>1; public int HalfHeight => Height>>1;

    /// <summary>
    /// A stride of 0 means rows are packed at exactly Width pixels.
    /// </summary>
    public LogoImage(int width, int height, int stride=0){ if(stride==0)stride=width; Pixels=new int[stride*height]; Width=width; Height=height; Stride=stride; } 

    /// <summary>
    /// BlockCopy counts bytes, hence 4 per int.
    /// </summary>
    public LogoImage(LogoImage src){ if(src.Pixels is not null){ Pixels=new int[src.Pixels.Length]; Buffer.BlockCopy(src.Pixels, 0, Pixels, 0, 4*src.Pixels.Length); } Width=src.Width; Height=src.Height; Stride=src.Stride; } 

    public object GetValueCopy(object context, List<object> refs){ return new LogoImage(this); } 

    public unsafe LogoImage GetResized(int w, int h) { 
      LogoImage img=new LogoImage(w, h); 
      // Example: Width 10 and w 6 give dw 2, so 6 columns are copied from source x 2. Width 4 and
      // w 8 give dw -2, so 4 columns are copied to target x 2 and the rest stay 0.
      int dw=Width-w>>1; int x, xx, xl;
      if (dw < 0){ xl=Width; x=0; xx=-dw; } else { xl=w; xx=0; x=dw; } 
      int dh=Height-h>>1; int y, yy, yl;
      if (dh < 0){ yl=Height; y=0; yy=-dh; } else { yl=h; yy=0; y=dh; } 
      fixed(int* p=Pixels, pp=img.Pixels) { 
        for (int j=0; j<yl; ++j){ int ta=(j+yy)*w+xx; int tb=(j+y)*Width+x; for (int i=0; i<xl; ++i) pp[ta+i]=p[tb+i]; } 
      }

      return img; 
    } 

    public override string ToString() { return string.Format(VariableMessages.Bitmap, Width, Height); } 

    public void Dispose(){ Pixels=null; Width=0; Height=0; Stride=0; } 
  } 
} 
