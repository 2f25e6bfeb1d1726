/*
 * Converts between LogoImage pixel buffers and GDI+ 32bpp premultiplied ARGB bitmaps, and uses
 * that conversion to load and save image files. ReadFile redraws any loaded image onto a
 * Format32bppPArgb bitmap so that FromBitmap can copy it as raw Int32 words. SaveFile goes the
 * other way through FromLogoImage and picks an encoder by file extension. Both copy routines lock
 * the bitmap only for the copy and unlock it before returning.
 */
using Logos;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace WinLogoGui
{
   public sealed class GdiBitmapIO : Logos.BitmapIO
   {
      public static unsafe Bitmap FromLogoImage(LogoImage img)
      {
         Bitmap bmp = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppPArgb);

         BitmapData bitmapData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                                              System.Drawing.Imaging.ImageLockMode.ReadWrite, bmp.PixelFormat);
         Int32* destPtr = (Int32*)bitmapData.Scan0.ToPointer();
         // Words to skip after each row: bitmap stride in bytes divided by 4, minus the words
         // copied per row. For example, a 400-byte stride (100 words) with img.Stride 100 gives 0.
         int destOffset = (bitmapData.Stride >> 2) - img.Stride;
         unsafe
         {
            fixed (Int32* srcPtr = img.Pixels)
            {
               int src = 0;
               int dest = 0;
               for (int y = 0; y < img.Height; ++y)
               {
                  for (int x = 0; x < img.Stride; ++x)
                  {
                     destPtr[dest] = srcPtr[src]; src++;
                     dest++;
                  }
                  // Moves dest to the start of the next bitmap row, while src simply continues
                  // through the packed LogoImage buffer.
                  dest += destOffset;
               }
            }
         }
         bmp.UnlockBits(bitmapData);
         return bmp;
      }

      public static unsafe LogoImage FromBitmap(Bitmap bmp)
      {
         BitmapData bitmapData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                                              System.Drawing.Imaging.ImageLockMode.ReadOnly, bmp.PixelFormat);
         int heightInPixels = bmp.Height;
         // Total Int32 words in the locked buffer. For example, 10 rows of 400 bytes gives 1000
         // words.
         int countInPixels = (heightInPixels * bitmapData.Stride) >> 2;
         // The LogoImage row stride is the bitmap row width in words, so both buffers share one
         // layout and a single flat loop copies everything.
         LogoImage img = new LogoImage(bmp.Width, heightInPixels, bitmapData.Stride >> 2);
         Int32* srcPtr = (Int32*)bitmapData.Scan0.ToPointer();
         unsafe
         {
            fixed (Int32* destPtr = img.Pixels)
            {
               for (int n = 0; n < countInPixels; ++n)
                  destPtr[n] = srcPtr[n];
            }
         }
         bmp.UnlockBits(bitmapData);
         return img;
      }

      public override LogoImage ReadFile(string filename)
      {
         Bitmap bmp;
         // Disposing the loaded Image after drawing releases the file, and drawing onto the new
         // bitmap turns any source format into 32bpp PArgb.
         using (Image img = Image.FromFile(filename))
         {
            bmp = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppPArgb);

            using (Graphics gr = Graphics.FromImage(bmp))
            {
               gr.DrawImage(img, 0, 0);
            }
         }
         return FromBitmap(bmp);
      }

      public override bool SaveFile(string filename, LogoImage img)
      {
         // An empty name becomes "image.png", and a trailing dot gets "png", so "pic." becomes
         // "pic.png".
         if (string.IsNullOrWhiteSpace(filename))
            filename = "image.png";
         else if (filename.EndsWith("."))
            filename += "png";
         string ext = Path.GetExtension(filename);
         // A name without an extension, such as "pic", becomes "pic.png".
         if (string.IsNullOrWhiteSpace(ext))
         {
            ext = ".png";
            if (!filename.EndsWith("."))
               filename += ".";
            filename += "png";
         }
         ImageCodecInfo jpgEncoder = null;
         EncoderParameters myEncoderParameters = new EncoderParameters(1);
         EncoderParameter myEncoderParameter=null;
         // Matching is exact and case-sensitive, so ".JPG" or ".jpeg" returns false and writes
         // nothing.
         switch (ext)
         {
            case ".jpg":
               jpgEncoder = GetEncoderInfo("image/jpeg");
               // JPEG quality 90 on the 0 to 100 scale.
               myEncoderParameter = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
               myEncoderParameters.Param[0] = myEncoderParameter;
               break;
            case ".tif":
               jpgEncoder = GetEncoderInfo("image/tiff");
               myEncoderParameter = new EncoderParameter(System.Drawing.Imaging.Encoder.Compression, (Int32)EncoderValue.CompressionLZW);
               myEncoderParameters.Param[0] = myEncoderParameter;
               break;
            case ".png":
               jpgEncoder = GetEncoderInfo("image/png");
               myEncoderParameter = new EncoderParameter(System.Drawing.Imaging.Encoder.Compression, (Int32)EncoderValue.CompressionLZW);
               myEncoderParameters.Param[0] = myEncoderParameter;
               break;
            default:
               return false;
         }
         using (Bitmap bmp = FromLogoImage(img))
         {
            bmp.Save(filename, jpgEncoder, myEncoderParameters);
         }
         return true;
      }

      /// <summary>
      /// Returns the first installed encoder whose MIME type matches exactly, or null if none does.
      /// </summary>
      private static ImageCodecInfo GetEncoderInfo(String mimeType)
      {
         int j;
         ImageCodecInfo[] encoders;
         encoders = ImageCodecInfo.GetImageEncoders();
         for (j = 0; j < encoders.Length; ++j)
         {
            if (encoders[j].MimeType == mimeType)
               return encoders[j];
         }
         return null;
      }
   }
}
