/*
 * Draws turtle graphics for a Windows Forms window. Each workspace gets one ImageLayer, and all
 * layers paint onto one shared screen-sized premultiplied bitmap, foreImage, whose object also
 * serves as the lock for its pixels and for imageRenderRequest. Most public calls first run
 * CloseMoveList and then hand their work to a task on drawingScheduler, stored in drawing. That
 * task draws into foreImage and raises imageRenderRequest, and never lowers it. RenderImageTo then
 * paints the background, copies foreImage and overlays every visible turtle from its TurtleImage,
 * a set of pre-rotated bitmaps shared by name in turtleImgDb. Initialize must run before any layer
 * is added.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Logos;

namespace WinLogoGui
{
    /// <summary>
    /// Instances come only from Add, because the constructor is private. Each one is stored in
    /// layers under its workspace Hash and keeps its own pen, turtle position, heading and turtle
    /// image.
    /// </summary>
    sealed class ImageLayer: ImageLayerBase
    {
        /// <summary>
        /// Holds four parallel arrays of 361 bitmaps, indexed by heading in whole degrees. Images
        /// are the plain frames. ImagesCurrent are the same frames drawn over a background and are
        /// used while the turtle is current. AlphaImages and AlphaImagesCurrent receive the
        /// translucent colouring from SetColor. Slot 360 exists because a heading that rounds up
        /// from 359.5 arrives as 360.
        /// </summary>
        internal class TurtleImage : IDisposable
        {
            /// <summary>
            /// VariableHeading rotates only 0–45 degrees and mirrors the rest, AsymmHeading rotates
            /// every degree, and FixedForeground shares one bitmap across all headings.
            /// </summary>
            public enum Mode : byte { VariableHeading, AsymmHeading, FixedForeground };

            public Mode ImgMode { get; private set; }
            public Rectangle Rect { get; private set; }
            public Point MidPoint { get; private set; }
            public Bitmap[] Images { get; private set; }
            public Bitmap[] ImagesCurrent { get; private set; }
            public Bitmap[] AlphaImages { get; private set; }
            public Bitmap[] AlphaImagesCurrent { get; private set; }
            public string Name { get; private set; }
            /// <summary>
            /// RenderTurtleTo switches to the alpha arrays whenever this is below 255. The field
            /// starts as Black, which is opaque, so a new image draws from the plain arrays.
            /// </summary>
            public int Alpha { get { return color.A; } }

            /// <summary>
            /// Replaces the colour of every pixel in img with (r, g, b) and keeps only the pixel's
            /// alpha, so the shape survives and its original colours do not. imgA receives the same
            /// silhouette, further scaled by the alpha argument. Both bitmaps are handled as
            /// premultiplied ARGB, and imgA must have the same size as img because both are walked
            /// with the same index.
            /// </summary>
            private static unsafe void ColorizeImage(Bitmap img, Bitmap imgA, int r, int g, int b,
                int alpha)
            {
                BitmapData dt = img.LockBits(new Rectangle(0, 0, img.Width, img.Height),
                    ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);
                int* pixelPointer = (int*)dt.Scan0.ToPointer();
                BitmapData dtA = imgA.LockBits(new Rectangle(0, 0, imgA.Width, imgA.Height),
                    ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
                int* pixelPointerA = (int*)dtA.Scan0.ToPointer();
                // The stride is given in bytes, and shifting right by 2 turns it into a count of
                // 32-bit pixels. A 32bpp row has no padding, so a 23×23 image has a stride of 92
                // and a limit of 23·92/4 = 529 pixels.
                int alph, limit = (img.Height * dt.Stride) >> 2;
                for (int i = 0; i < limit; ++i)
                {
                    // The right shift of a signed int copies the sign bit whenever alpha is 128 or
                    // more, so the mask keeps only the low 8 bits.
                    alph = (pixelPointer[i] >> 24) & 0xFF;
                    if (alph == 0) {
                        pixelPointer[i] = 0;
                        pixelPointerA[i] = 0;
                    } else if (alph == 255) {
                        // An opaque pixel takes the plain colour in img. In imgA its channels are
                        // premultiplied by the requested alpha: with alpha 128 and r 200, imgA
                        // gets alpha 128 and red 200·128>>8 = 100.
                        pixelPointer[i] = (alph << 24) + (r << 16) + (g << 8) + b;                         
                        pixelPointerA[i] = (alpha << 24) + ((r * alpha) >> 8 << 16) + ((g * alpha) >> 8 << 8) +
                            ((b * alpha) >> 8);
                    } else {
                        // An edge pixel is premultiplied by its own alpha, then by the product of
                        // both alphas for imgA. With alph 128, r 200 and alpha 128, img gets red
                        // 100, the combined alpha becomes 64, and imgA gets red 200·64>>8 = 50.
                        pixelPointer[i] = (alph << 24) + ((r * alph) >> 8 <<16) + ((g * alph) >> 8 << 8) +
                            ((b * alph) >> 8);
                        alph = (alph * alpha) >> 8;
                        pixelPointerA[i] = (alph << 24) + ((r * alph) >> 8 << 16) + ((g * alph) >> 8 << 8) +
                            ((b * alph) >> 8);
                    }
                }
                img.UnlockBits(dt);
                imgA.UnlockBits(dtA);
            }

            /// <summary>
            /// Last colour applied. SetColor compares against it, so repeating the same colour
            /// costs nothing.
            /// </summary>
            Color color = Color.Black;
            /// <summary>
            /// Recolours in place, so the original artwork colours are lost once this runs. Each
            /// bitmap pair is locked while it is rewritten, and RenderTurtleTo locks the bitmap it
            /// draws, so a frame is never painted half-recoloured.
            /// </summary>
            public void SetColor(Color c)
            {
                if (color != c) {
                    int r = c.R;
                    int g = c.G;
                    int b = c.B;
                    int alpha = c.A;
                    switch (ImgMode) {
                        case Mode.VariableHeading:
                        case Mode.AsymmHeading:
                            // The loop covers slots 0–359 and skips slot 360. Where slot 360
                            // refers to the same bitmap as slot 0, it receives the new colour
                            // through slot 0.
                            for (int deg = 0; deg < Images.Length - 1; ++deg) {
                                lock (Images[deg])
                                lock (AlphaImages[deg])
                                    ColorizeImage(Images[deg], AlphaImages[deg], r, g, b, alpha);
                                lock (ImagesCurrent[deg])
                                lock (AlphaImagesCurrent[deg])
                                    ColorizeImage(ImagesCurrent[deg], AlphaImagesCurrent[deg], r, g, b, alpha);
                            }
                            break;
                        // Every slot here refers to slot 0's bitmap, so recolouring slot 0 changes
                        // every heading at once.
                        case Mode.FixedForeground:
                            lock (Images[0])
                                lock (AlphaImages[0])
                                    ColorizeImage(Images[0], AlphaImages[0], r, g, b, alpha);
                            lock (ImagesCurrent[0])
                                lock (AlphaImagesCurrent[0])
                                    ColorizeImage(ImagesCurrent[0], AlphaImagesCurrent[0], r, g, b, alpha);
                            break;
                    }                    
                    color = c;
                }                
            }

            /// <summary>
            /// Folds any integer heading into 0–359: -90 % 360 is -90, which becomes 270, and 725
            /// becomes 5. The image returned always comes from the plain set, even when the turtle
            /// is current.
            /// </summary>
            public LogoImage GetImage(int heading)
            {
                heading = heading % 360;
                if (heading < 0) heading += 360;
                return GdiBitmapIO.FromBitmap(Images[heading]);
            }

            /// <summary>
            /// Copies both source images into 32bpp premultiplied bitmaps that this object owns,
            /// then builds the four arrays for the chosen mode. Without a background, the current
            /// frames are the heading frames on a transparent canvas of the same size.
            /// </summary>
            public TurtleImage(Image headingImg, Image currentImg, Mode mode, string name)
            {
                Name = name;
                Rectangle bounds = new Rectangle(0, 0, headingImg.Width, headingImg.Height);
                ImagesCurrent = new Bitmap[361];
                AlphaImagesCurrent = new Bitmap[361];
                AlphaImages = new Bitmap[361];

                Bitmap headingImage = new Bitmap(headingImg.Width, headingImg.Height,
                    PixelFormat.Format32bppPArgb);
                using (Graphics g = Graphics.FromImage(headingImage))
                {
                    g.DrawImage(headingImg, 0, 0);
                }

                Bitmap backgroundImage;
                if (currentImg != null)
                {
                    backgroundImage = new Bitmap(currentImg.Width, currentImg.Height,
                        PixelFormat.Format32bppPArgb);
                    using (Graphics g = Graphics.FromImage(backgroundImage))
                    {
                        g.DrawImage(currentImg, 0, 0);
                    }
                }
                else
                {
                    backgroundImage = new Bitmap(headingImg.Width, headingImg.Height,
                        PixelFormat.Format32bppPArgb);
                    using (Graphics g = Graphics.FromImage(backgroundImage))
                    {
                        g.Clear(Color.Transparent);
                    }
                }

                // Offset that centres the heading image on the background. A 23-pixel background
                // and a 15-pixel heading image give (23-15)>>1 = 4. When the background is smaller
                // the offset turns negative and the heading image is clipped on both sides.
                int cropX = (backgroundImage.Width - headingImage.Width) >> 1;
                int cropY = (backgroundImage.Height - headingImage.Height) >> 1;

                ImgMode = mode;

                switch (mode) {
                    case Mode.VariableHeading:
                    case Mode.AsymmHeading:
                        // For each degree, the current frame is a fresh copy of the background
                        // with that degree's rotated frame drawn over it. The alpha arrays start
                        // as plain copies and only become translucent once SetColor runs.
                        Images = CreateHeadingImages(mode, headingImg);
                        for (int deg = 0; deg < ImagesCurrent.Length - 1;++deg) {
                            ImagesCurrent[deg] = new Bitmap(backgroundImage);
                            using (Graphics g = Graphics.FromImage(ImagesCurrent[deg])) {
                                g.CompositingMode = CompositingMode.SourceOver;
                                g.CompositingQuality = CompositingQuality.HighQuality;
                                g.DrawImage(Images[deg], cropX, cropY);
                            }
                            AlphaImagesCurrent[deg] = new Bitmap(ImagesCurrent[deg]);
                            AlphaImages[deg] = new Bitmap(Images[deg]);
                        }
                        // Slot 360 of ImagesCurrent shares slot 0's bitmap, as Images does from
                        // CreateHeadingImages. The two alpha arrays get separate copies of slot 0
                        // instead.
                        ImagesCurrent[ImagesCurrent.Length - 1] = ImagesCurrent[0];
                        AlphaImagesCurrent[AlphaImagesCurrent.Length - 1] =
                            new Bitmap(AlphaImagesCurrent[0]);
                        AlphaImages[AlphaImages.Length - 1] =
                            new Bitmap(AlphaImages[0]);
                        break;
                    // Only slot 0 holds a real bitmap in each array, and all other slots refer to
                    // it. The whole image therefore costs four bitmaps, and SetColor only needs to
                    // touch slot 0.
                    case Mode.FixedForeground:
                        Images = new Bitmap[361];
                        Images[0] = headingImage;
                        AlphaImages[0] = new Bitmap(Images[0]);
                        for (int i = 1; i < Images.Length;++i) {
                            Images[i] = Images[0];
                        }
                        ImagesCurrent[0] = new Bitmap(backgroundImage);
                        using (Graphics bg = Graphics.FromImage(ImagesCurrent[0]))
                        {
                            bg.CompositingMode = CompositingMode.SourceOver;
                            bg.CompositingQuality = CompositingQuality.HighQuality;
                            bg.DrawImage(Images[0], cropX, cropY);
                        }
                        AlphaImagesCurrent[0] = new Bitmap(ImagesCurrent[0]);
                        for (int i = 1; i < Images.Length; ++i)
                        {
                            Images[i] = Images[0];
                            ImagesCurrent[i] = ImagesCurrent[0];
                            AlphaImages[i] = AlphaImages[0];
                            AlphaImagesCurrent[i] = AlphaImagesCurrent[0];
                        }
                        break;
                }

                // Both values come from the background size. RenderTurtleTo subtracts MidPoint
                // from the turtle's pixel position, so the background's centre lands on the
                // turtle.
                MidPoint = new Point(backgroundImage.Width / 2, backgroundImage.Height / 2);
                Rect = new Rectangle(0, 0, backgroundImage.Width, backgroundImage.Height);
            }

            /// <summary>
            /// Deep-copies every distinct bitmap while holding that bitmap's lock in the source, so
            /// a SetColor running on the source cannot be read halfway. The name "user" is what
            /// FreeResources and SetColorTurtleImage test to recognise a layer-private image.
            /// </summary>
            public TurtleImage(TurtleImage src)
            {
                Name = "user";
                MidPoint = new Point(src.MidPoint.X, src.MidPoint.Y);
                Rect = new Rectangle(src.Rect.Location, src.Rect.Size);
                ImagesCurrent = new Bitmap[361];
                Images = new Bitmap[361];
                AlphaImagesCurrent = new Bitmap[361];
                AlphaImages = new Bitmap[361];
                ImgMode = src.ImgMode;
                switch (ImgMode) {
                    default:
                        return;
                    case Mode.VariableHeading:
                    case Mode.AsymmHeading:
                        for (int i = 0; i < ImagesCurrent.Length - 1; ++i)
                        {
                            lock (src.ImagesCurrent[i])
                                ImagesCurrent[i] = new Bitmap(src.ImagesCurrent[i]);
                            lock (src.Images[i])
                                Images[i] = new Bitmap(src.Images[i]);
                            lock (src.AlphaImagesCurrent[i])
                                AlphaImagesCurrent[i] = new Bitmap(src.AlphaImagesCurrent[i]);
                            lock (src.AlphaImages[i])
                                AlphaImages[i] = new Bitmap(src.AlphaImages[i]);
                        }
                        // In this copy, slot 360 of all four arrays shares slot 0's bitmap.
                        ImagesCurrent[ImagesCurrent.Length - 1] = ImagesCurrent[0];
                        Images[Images.Length - 1] = Images[0];
                        AlphaImagesCurrent[AlphaImagesCurrent.Length-1] = AlphaImagesCurrent[0];
                        AlphaImages[AlphaImages.Length-1] = AlphaImages[0];
                        return;
                    // The copy keeps the source's sharing scheme: one new bitmap per array in slot
                    // 0, with every other slot pointing at it.
                    case Mode.FixedForeground:
                        lock (src.Images[0])
                            Images[0] = new Bitmap(src.Images[0]);
                        lock (src.ImagesCurrent[0])
                            ImagesCurrent[0] = new Bitmap(src.ImagesCurrent[0]);
                        lock (src.AlphaImages[0])
                            AlphaImages[0] = new Bitmap(src.AlphaImages[0]);
                        lock (src.AlphaImagesCurrent[0])
                            AlphaImagesCurrent[0] = new Bitmap(src.AlphaImagesCurrent[0]);
                        for (int i = 1; i < Images.Length; ++i)
                        {
                            Images[i] = Images[0];
                            ImagesCurrent[i] = ImagesCurrent[0];
                            AlphaImages[i] = AlphaImages[0];
                            AlphaImagesCurrent[i] = AlphaImagesCurrent[0];
                        }
                        return;
                }
            }

            /// <summary>
            /// After this the bitmaps can no longer be drawn. Callers therefore take the image out
            /// of turtleImgDb, or make sure no layer still draws it, before calling Dispose, as
            /// SetUserTurtleImage and FreeResources do.
            /// </summary>
            public void Dispose()
            {
                for (int i = 0; i < Images.Length; ++i) Images[i].Dispose();
                for (int i = 0; i < ImagesCurrent.Length; ++i) ImagesCurrent[i].Dispose();
                for (int i = 0; i < AlphaImages.Length; ++i) AlphaImages[i].Dispose();
                for (int i = 0; i < AlphaImagesCurrent.Length; ++i)
                    AlphaImagesCurrent[i].Dispose();
            }

            /// <summary>
            /// Builds 360 rotated frames plus slot 360. Slot i is the heading image turned i
            /// degrees clockwise on screen about its centre, because a positive RotateTransform
            /// turns clockwise when y points down.
            /// </summary>
            private static Bitmap[] CreateHeadingImages(Mode m, Image headingImage,
                Image backgroundImage=null)
            {
                // Could use Bitmap.RotateFlip for several angles, and Graphics.RotateTransform
                // for the others.
                Bitmap[] imageList = new Bitmap[361];
                // The pivot sits half a pixel past the integer midpoint. For a 15-pixel width that
                // gives 7.5, the exact centre, so a rotated frame stays centred on the same point.
                Point imgMid = new Point(headingImage.Width >> 1, headingImage.Height >> 1);
                float midX = imgMid.X + 0.5f, midY = imgMid.Y + 0.5f;
                if (backgroundImage != null)
                {
                    imageList[0] = new Bitmap(backgroundImage);
                    using (Graphics g = Graphics.FromImage(imageList[0]))
                    {
                        g.CompositingMode = CompositingMode.SourceOver;
                        g.CompositingQuality = CompositingQuality.HighQuality;
                        g.DrawImage(headingImage, 0, 0);
                    }
                }
                else
                {
                    imageList[0] = new Bitmap(headingImage);
                }
                // The loop runs in ascending order, and every mirrored slot reads a lower slot
                // built earlier in the same loop.
                for (int i = 1; i < imageList.Length - 1; ++i)
                {
                    if (i <= 45 || m == Mode.AsymmHeading)
                    {
                        if (backgroundImage != null)
                        {
                            imageList[i] = new Bitmap(backgroundImage);
                        }
                        else
                        {
                            // The copy only supplies the size and pixel format. The Clear that
                            // follows wipes the unrotated picture before the rotated one is drawn.
                            imageList[i] = new Bitmap(headingImage);
                        }
                        using (Graphics g = Graphics.FromImage(imageList[i])) {
                            if (backgroundImage == null) g.Clear(Color.Transparent);
                            g.CompositingMode = CompositingMode.SourceOver;
                            g.CompositingQuality = CompositingQuality.HighQuality;
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            // Translating, rotating and translating back turns the image about
                            // (midX, midY). The canvas keeps its original size, so corners that
                            // rotate outside it are cut off.
                            g.TranslateTransform(midX, midY);
                            g.RotateTransform(i);
                            g.TranslateTransform(-midX, -midY);
                            g.DrawImage(headingImage, 0, 0);
                        }
                    }
                    else if (i <= 90)
                    {
                        // Rotate270FlipX reflects across the anti-diagonal, which turns heading θ
                        // into 90−θ for a picture symmetric about its vertical axis. Slot 60
                        // therefore comes from slot 30. For a non-square image these slots have
                        // width and height swapped.
                        imageList[i] = new Bitmap(imageList[90 - i]);
                        imageList[i].RotateFlip(RotateFlipType.Rotate270FlipX);
                    }
                    else if (i <= 180)
                    {
                        // Rotate180FlipX is a top-to-bottom flip, which turns θ into 180−θ. Slot
                        // 120 comes from slot 60, and slot 180 from slot 0.
                        imageList[i] = new Bitmap(imageList[180 - i]);
                        imageList[i].RotateFlip(RotateFlipType.Rotate180FlipX);
                    }
                    else if (i <= 360)
                    {
                        // A left-to-right mirror turns θ into 360−θ, so slot 300 comes from slot
                        // 60 and slot 181 from slot 179.
                        imageList[i] = new Bitmap(imageList[360 - i]);
                        imageList[i].RotateFlip(RotateFlipType.RotateNoneFlipX);
                    }
                }
                // Slot 360 is the same object as slot 0.
                imageList[imageList.Length - 1] = imageList[0];
                return imageList;
            }
        }

        /// <summary>
        /// Background state shared by every layer. bkgChanged is volatile so RenderImageTo can test
        /// it without taking bkgLock.
        /// </summary>
        private static Color bkgColor=Color.White;
        private static object bkgLock=new object();
        private static volatile bool bkgChanged=true;
        /// <summary>
        /// Keyed by workspace Hash. In this class, entries leave the map only in RenderImageTo,
        /// through toRemove.
        /// </summary>
        private static readonly ConcurrentDictionary<int, ImageLayer> layers =
            new ConcurrentDictionary<int, ImageLayer>();

        /// <summary>
        /// Points either to currentTurtleImage.Images or to its ImagesCurrent, depending on
        /// turtleIsCurrent. It must be reassigned whenever either of those changes, as
        /// SetTurtleImage and SetCurrentTurtle do.
        /// </summary>
        private Bitmap[] turtleImages;
        private TurtleImage currentTurtleImage;
        /// <summary>
        /// Holds the predefined images under fixed names, plus per-layer copies under "user_"
        /// followed by wParent's string. Writes lock the dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, TurtleImage> turtleImgDb =
            new Dictionary<string, TurtleImage>();

        public List<Control> Controls { get; private set; }

        /// <summary>
        /// The two casts unbox a double and then narrow it to float, because a boxed double cannot
        /// be unboxed straight to float.
        /// </summary>
        public static float XScale = (float)(double)Configuration.GetValue("GrfxScaleX");
        public static float YScale = (float)(double)Configuration.GetValue("GrfxScaleY");
        public static float XCenter = (float)(double)Configuration.GetValue("GrfxCenterX");
        public static float YCenter = (float)(double)Configuration.GetValue("GrfxCenterY");
        /// <summary>
        /// Pixel position that the world point (XCenter, YCenter) maps to. InitializeBitmaps sets
        /// it to the centre of foreImage.
        /// </summary>
        public static PointF ImgCenter = new PointF();
        /// <summary>
        /// lastPoint is in world coordinates and imgLastPoint is the same point in pixels. Keeping
        /// both lets ChangeWorldS recompute the pixel point after the scale or centre changes.
        /// </summary>
        private PointF lastPoint = new PointF();
        private PointF imgLastPoint = new PointF();
        private PointF lastDir = new PointF();
        private Pen pen = new Pen(Color.Black);
        /// <summary>
        /// Shared by all layers. foreGrfx draws into foreImage, and parent receives control
        /// removals.
        /// </summary>
        private static TurtleGrfx2DOutForm parent = null;
        private static Bitmap foreImage = null;
        private static Graphics foreGrfx = null;

        /// <summary>
        /// Set inside a lock on currentTurtleImage in FreeResources, and checked under that same
        /// lock in RenderTurtleTo.
        /// </summary>
        private volatile bool isReleased = false;

        /// <summary>
        /// The names and their hashes are computed once and reused for every pixel in
        /// RenderFnForeAction. RenderForeground accepts only functions whose first two parameter
        /// hashes match x and y.
        /// </summary>
        static readonly string xCorName = "x", yCorName = "y", colorArgName = "c";
        static readonly int xCorHash = xCorName.GetHashCode(),yCorHash = yCorName.GetHashCode(),
            colorArgHash = colorArgName.GetHashCode();

        /// <summary>
        /// Per-pixel results from RenderFnForeAction as row-major premultiplied ARGB. The buffer is
        /// reused across calls and only ever grows.
        /// </summary>
        private int[] rBuffer;

        public static BkgMode BackgroundMode { get; private set; }
        
        /// <summary>
        /// Writing the colour also switches the shared background mode to ColorBkg.
        /// </summary>
        public static LogoColor BkgColorS { get
        {
            return new LogoColor(bkgColor.ToArgb()); } private set
        {
            BackgroundMode = BkgMode.ColorBkg;
            bkgColor = Color.FromArgb(value.Code);
        }}
        /// <summary>
        /// The setter hands the change to a task on drawingScheduler, like the drawing calls. It
        /// also sets bkgChanged, so RenderImageTo repaints even when no drawing request is pending.
        /// </summary>
        public LogoColor BkgColor { get
            {
                return new LogoColor(bkgColor.ToArgb());
            } set { 
                CloseMoveList();
                lock (drawing)
                    drawing = Task.Factory.StartNew(() =>
                    {
                        BkgColorS = value;
                        BackgroundMode = BkgMode.ColorBkg;
                        lock (bkgLock) bkgChanged = true;
                    }, ct, taskCreateOpt, drawingScheduler);
            }
        }


        /// <summary>
        /// Paints the whole scene onto the caller's Graphics and returns whether anything was
        /// painted. The order is background, then the foreImage region, then each visible turtle on
        /// top.
        /// </summary>
        public static bool RenderImageTo(Graphics bkg, Rectangle region)
        {
            // A FullRedraw always paints. Otherwise painting needs refresh enabled and either a
            // pending request (any mode above None) or a background change, so turning refresh off
            // in ChangeWorldS holds back everything but FullRedraw.
            if (imageRenderRequest == RenderRequestMode.FullRedraw ||
                ((refreshEnabled) && (imageRenderRequest > 0 || bkgChanged)))
            {
                // Immediately after a FullRedraw trigered by another thread, and 
                // before the next FullRedraw, we might have the following problems:
                //
                // {turtleVisible "becomes false, causing all images to be removed from layers}
                // So, toRemove operations and fullredraw executions have to be atomic
                RenderBkgTo(bkg, region);
                // Holding the foreImage lock keeps drawing tasks out while the pixels are copied
                // and the turtles drawn. The request is reset inside the same lock, so a request
                // raised after the lock is released survives until the next call.
                lock (foreImage)
                {
                    // Draws the region's part of foreImage at the target's origin. For a region
                    // starting at (100, 50), pixel (100, 50) lands at (0, 0), and RenderTurtleTo
                    // subtracts the same offset so turtles line up.
                    bkg.DrawImage(foreImage, 0, 0, region, GraphicsUnit.Pixel);
                    foreach (ImageLayer img in layers.Values)
                    {
                        if (img.turtleVisible)
                            img.RenderTurtleTo(bkg, region);
                    }
                    imageRenderRequest = RenderRequestMode.None;
                }
                // syncRequested is cleared and renderFinished set only after a frame has actually
                // been painted.
                if (syncRequested) {
                    syncRequested = false;
                    renderFinished.Set();
                }
                lock (toRemove){
                    if (toRemove.Count > 0) {
                        ImageLayer imgRem;
                        foreach (ImageLayer imgToRemove in toRemove)
                            layers.TryRemove(imgToRemove.wParent.Hash, out imgRem);
                        toRemove.Clear();
                    }
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Read under bkgLock, although RenderImageTo tests the volatile field directly.
        /// </summary>
        public static bool IsBkgChanged { get { lock (bkgLock) return bkgChanged; } }

        /// <summary>
        /// Used by TurtleGrfx2DOutForm to indicate that the background must be redrawn.
        /// Therefore, RenderBkgTo must be called before RenderTurtleTo.
        /// </summary>
        public static void InvalidateBkg() { lock (bkgLock) bkgChanged = true; }

        /// <summary>
        /// ColorBkg fills the target with the colour. ImageBkg leaves the target as it is. Either
        /// way bkgChanged is cleared under bkgLock.
        /// </summary>
        private static bool RenderBkgTo(Graphics bkg, Rectangle region)
        {
            lock (bkgLock)
            {
                switch (BackgroundMode)
                {
                    case BkgMode.ColorBkg:
                        bkg.Clear(bkgColor);
                        break;
                    case BkgMode.ImageBkg:
                        break;
                }
                bkgChanged = false;
            }
            return true;
        }

        public static int Count { get { return layers.Count; } }

        /// <summary>
        /// The dictionary indexer throws for a missing key, and that exception is turned into null,
        /// so Remove ignores unknown workspaces.
        /// </summary>
        public static ImageLayer Get(int hash)
        {
            try
            {
                return layers[hash];
            }
            catch (KeyNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Close only queues the teardown, so the entry stays in layers after this call returns.
        /// </summary>
        public static void Remove(Workspace w) { ImageLayer img = Get(w.Hash); if (img != null) img.Close(); }

        /// <summary>
        /// Creates a new ImageLayer object and also adds it to the
        /// internal map.
        /// </summary>
        public static void Add(Workspace w) {
            // The layer is built before TryAdd. On a duplicate hash the existing layer stays in
            // the map and an ArgumentException is thrown. Raising the request to at least HSW
            // makes the new turtle appear on the next paint.
            ImageLayer img = new ImageLayer(w);
            if (layers.TryAdd(w.Hash, img))
            {
                lock (foreImage)
                    if (imageRenderRequest < RenderRequestMode.HSW)
                        imageRenderRequest = RenderRequestMode.HSW;
            }
            else
                throw new ArgumentException("Duplicated turtle graphics layer.");
        }

        /// <summary>
        /// Copies the workspace's turtle state into the layer. turtleIsCurrent is set before the
        /// image is chosen, because SetTurtleImage picks the array set from it. Initialize must
        /// already have run, so "default" and ImgCenter exist.
        /// </summary>
        private ImageLayer(Workspace w): base(w)
        {
            Vector3 v = w.TurtlePos;
            lastPoint.X = (float)v.X;
            lastPoint.Y = (float)v.Y;
            imgLastPoint = ConvertToImageCor(lastPoint);
            v = w.TurtleDir;
            lastDir.X = (float)v.X;
            lastDir.Y = (float)v.Y;
            turtleVisible = w.TurtleVisible;
            penDown = w.TurtlePenDown;
            PenSize = (float)w.TurtlePenSize;
            PenColor = w.TurtlePenColor;
            // Rounding folds the heading into 0–360: -30 becomes 330, -0.4 becomes 0, and 359.6
            // becomes 360, which is served by slot 360.
            heading = (int)Math.Round(w.TurtleHeading2DDeg);
            if (heading < 0) heading += 360;
            turtleIsCurrent = w.Parent.Ctrl.IsCurrent;
            // A custom image is copied from the entry keyed by the turtle's name, falling back to
            // "default", and stored under this layer's own key.
            if (w.TurtleImgName == "user") {
                Turtle t = w.Parent.ParentInstance as Turtle;
                string name;
                if (t != null) name = "user_" + t.Name;
                else name = "default";
                SetTurtleImage(CopyTurtleImage(name));
            } else {
                SetTurtleImage(w.TurtleImgName);
            }
            Controls = new List<Control>();
        }

        /// <summary>
        /// Scales the offset from the world centre and flips y, because image rows grow downward.
        /// With a 1920×1080 bitmap, scale 1 and centre 0, the world point (100, 50) maps to (1060,
        /// 490).
        /// </summary>
        private static PointF ConvertToImageCor(PointF pos) {
            return new PointF(ImgCenter.X + XScale * (pos.X - XCenter), 
                ImgCenter.Y - YScale * (pos.Y - YCenter));
        }
        private static PointF ConvertToImageCor(float x, float y) {
            return new PointF(ImgCenter.X + XScale * (x - XCenter),
                ImgCenter.Y - YScale * (y - YCenter));
        }

        /// <summary>
        /// Clears the list after the parent has removed the controls, so a later Close doesn't
        /// remove them twice.
        /// </summary>
        private void ClearControls()
        {
            parent.RemoveControls(Controls);
            Controls.Clear();
        }

        /// <summary>
        /// Hides the turtle and forces a FullRedraw, so the next paint erases it. Stop runs under
        /// the foreImage lock, and the layer's resources are freed last, all in one task on
        /// drawingScheduler.
        /// </summary>
        public void Close()
        {
            lock (drawing)
                drawing = Task.Factory.StartNew(() =>
                {
                    turtleVisible = false;
                    if (Controls.Count > 0) ClearControls();
                    lock(foreImage) {
                        if (imageRenderRequest < RenderRequestMode.FullRedraw)
                            imageRenderRequest = RenderRequestMode.FullRedraw;
                        Stop();
                    }
                    FreeResources();
                }, ct, taskCreateOpt, drawingScheduler);
        }

        /// <summary>
        /// Locks currentTurtleImage, the same lock RenderTurtleTo takes, so setting isReleased and
        /// disposing the image cannot overlap a turtle being drawn. Only a layer-private "user"
        /// image is disposed, found under the same key CopyTurtleImage uses. Predefined images are
        /// shared and stay in turtleImgDb.
        /// </summary>
        private void FreeResources()
        {
            if (IsDisposed || isReleased) return;
            TurtleImage riToRemove;
            lock (currentTurtleImage) {
                isReleased = true;
                if (currentTurtleImage.Name == "user")
                {
                    string userImg = "user_" + wParent.ToString();
                    if (turtleImgDb.TryGetValue(userImg, out riToRemove)) {
                        lock(turtleImgDb) { turtleImgDb.Remove(userImg); }                    
                        riToRemove.Dispose();
                    }
                }
                pen.Dispose();
            }
        }


        /// <summary>
        /// Returns at once if already disposed. Otherwise the base class is disposed before this
        /// layer's own resources are freed.
        /// </summary>
        public override void Dispose()
        {
            if (IsDisposed) return;
            base.Dispose();
            FreeResources();
        }

        /// <summary>
        /// Only acts on a real change of state. It swaps between the plain and the
        /// background-framed frame set and asks for at least an HSW repaint so the swap becomes
        /// visible.
        /// </summary>
        protected override void SetCurrentTurtle(bool state)
        {
            if (turtleIsCurrent != state)
            {
                if (state) turtleImages = currentTurtleImage.ImagesCurrent;
                else turtleImages = currentTurtleImage.Images;
                turtleIsCurrent = state;
                lock (foreImage)
                    if (imageRenderRequest < RenderRequestMode.HSW)
                        imageRenderRequest = RenderRequestMode.HSW;
            }
        }

        /// <summary>
        /// Runs a Logo function once per pixel of the rectangle from p0 (upper-left in world) to p1
        /// (lower-right) and blends the colours it returns into foreImage. Errors are reported
        /// through wParent, and the method returns false.
        /// </summary>
        private bool RenderFnForeAction(Function f, Vector2 p0, Vector2 p1, double alpha)
        {
            PointF imgP0 = ConvertToImageCor((float)p0.X, (float)p0.Y);
            int ix0 = (int)Math.Round(imgP0.X), iy0 = (int)Math.Round(imgP0.Y);
            PointF imgP1 = ConvertToImageCor((float)p1.X, (float)p1.Y);
            int ix1 = (int)Math.Round(imgP1.X), iy1 = (int)Math.Round(imgP1.Y);
            // Both pixel corners are included. With scale 1, p0 = (0, 10) and p1 = (9, 0) map to x
            // 960–969 and y 530–540, giving 10 × 11 = 110 pixels.
            int imgWidth = ix1 - ix0 + 1;
            int imgHeight = iy1 - iy0 + 1;
            int size = imgWidth * imgHeight;
            if (rBuffer == null || rBuffer.Length < size)
            {
                rBuffer = new int[imgWidth * imgHeight];
            }
            int x, i = 0;
            int y, j = 0;
            // One pixel step equals 1/scale world units, so with XScale 2 each step moves x by
            // 0.5.
            double xAdj = 1.0 / XScale;
            double yAdj = 1.0 / YScale;
            double xPos;
            double yPos = p0.Y;
            bool ok = true;
            bool lockAcquired = false;
            try
            {
                isFnRendering = true;
                // A three-argument function reads foreImage through GetPointDirect, so the lock is
                // held for the whole evaluation. A two-argument function takes the lock only for
                // the final blend.
                if (f.Args.Count == 3) {
                    Monitor.Enter(foreImage, ref lockAcquired);
                    if (!lockAcquired) throw new Exception();
                }
                while (i < imgHeight)
                {
                    x = 0;
                    xPos = p0.X;
                    while (x < imgWidth)
                    {
                        if (Configuration.DetectExprBreak && wParent.IsCancellationRequested())
                            throw new LogoRunException(ParserMessages.ActionCancelled, null);
                        // Each pixel gets a fresh local frame, so x, y and c are bound afresh for
                        // every call.
                        wParent.EnterLocalFrame();
                        wParent.PutLocalVariable(xCorName, xCorHash, xPos);
                        wParent.PutLocalVariable(yCorName, yCorHash, yPos);
                        // The third argument receives the current colour of the pixel at the same
                        // position.
                        if (f.Args.Count==3)
                        {
                            var pixelCor = ConvertToImageCor((float)xPos, (float)yPos);
                            LogoColor rgb = GetPointDirect((int)Math.Round(pixelCor.X),
                                (int)Math.Round(pixelCor.Y));
                            wParent.PutLocalVariable(colorArgName, colorArgHash,
                                rgb.ToLogoArray());
                        }
                        if (f.Execute(wParent))
                        {
                            object bkgResult = wParent.GetOutput();
                            LogoExpression.ProcessPromise(ref bkgResult);
                            if (bkgResult != null)
                            {
                                LogoColor c = wParent.TurtleColors.FromResult(bkgResult);
                                // A translucent result is premultiplied. For A 128 and R 200, c1
                                // is about 0.502 and red becomes 100. A fully transparent result
                                // is stored as 0.
                                if (c.A < 255)
                                {
                                    if (c.A > 0)
                                    {
                                        double c1 = (double)c.A / 255.0;
                                        rBuffer[j] = (c.A << 24) |
                                            ((int)(c1 * c.R)) << 16 |
                                            ((int)(c1 * c.G)) << 8 |
                                            ((int)(c1 * c.B));
                                    } else
                                    {
                                        rBuffer[j] = 0;
                                    }
                                    
                                } else
                                {
                                    // An opaque colour is already equal to its premultiplied form,
                                    // so its code is stored unchanged.
                                    rBuffer[j] = c.Code;                                    
                                }
                            } else throw new LogoRunException(ParserMessages.ExpectedColor, null);
                        } 
                        else throw new Exception();
                        wParent.LeaveLocalFrame();
                        xPos = p0.X +
                            (++x) * xAdj;
                        j += 1;
                    }
                    // y decreases from row to row, because image rows grow downward while world y
                    // grows upward.
                    yPos = p0.Y +
                        (-(++i)) * yAdj;
                    int tmp2 = i * imgWidth;
                    while (j < tmp2)
                    {
                        rBuffer[j++] = 0;
                    }
                }
                // The blend alpha comes from a percentage: 50 gives 0.5 here and 127 in
                // BlendInAlpha. Marking a PartialRedraw makes the result show on the next paint.
                if (!lockAcquired) Monitor.Enter(foreImage, ref lockAcquired);
                if (lockAcquired) {
                    BlendInAlpha(foreImage, new Rectangle(ix0, iy0, imgWidth, imgHeight),
                        rBuffer, (int)(255 * alpha));
                    if (imageRenderRequest < RenderRequestMode.PartialRedraw)
                        imageRenderRequest = RenderRequestMode.PartialRedraw;
                }
            } catch (LogoRunException excp) {
                wParent.Exception = excp;
                wParent.Error = excp.Message;
                ok = false;
            } catch (Exception excp) {
                wParent.Exception = new LogoRunException(ParserMessages.RuntimeError, excp);
                wParent.Error = excp.Message;
                ok = false;
            } finally {
                isFnRendering = false;
                if (lockAcquired) Monitor.Exit(foreImage);
            }
            return ok;
        }

        /// <summary>
        /// Accepts only functions with two or three parameters whose first two are x and y, in that
        /// order. The alpha argument is a percentage. The call blocks until the rendering task
        /// finishes and returns its success flag.
        /// </summary>
        public bool RenderForeground(Function f, Vector2 p0, Vector2 p1, double alpha)
        {
            if (f.Args.Count != 2 && f.Args.Count != 3) return false;
            if (f.Args[0].Hash != xCorHash || f.Args[1].Hash != yCorHash) return false;
            Task<bool> rendering;
            lock (drawing)
                drawing = rendering = Task.Factory.StartNew(() => {
                    return RenderFnForeAction(f, p0, p1, 0.01 * alpha);
                }, ct, taskCreateOpt, drawingScheduler);
            return rendering.Result;
        }

        /// <summary>
        /// Only switches the shared mode to ImageBkg, which makes RenderBkgTo leave the target
        /// untouched from then on.
        /// </summary>
        private void RenderFnBkgAction(Function f, double[] p0, double[] p1, double alpha)
        {
            BackgroundMode = BkgMode.ImageBkg;
        }

        /// <summary>
        /// Waits for the task with the cancellation token. Cancellation and any failure inside the
        /// task are swallowed, so this call never throws from the wait.
        /// </summary>
        public void RenderBackground(Function f, double[] p0, double[] p1, double alpha)
        {
            CloseMoveList();
            Task rendering;
            lock (drawing)
                rendering = drawing = Task.Factory.StartNew(() =>
                {
                    RenderFnBkgAction(f, p0, p1, 0.01 * alpha);
                }, ct, taskCreateOpt, drawingScheduler);
            try
            {
                rendering.Wait(ct);
            }
            catch { }
        }
        
        /// <summary>
        /// pen is used by every line and arc this layer draws. Changing it affects later drawing
        /// only.
        /// </summary>
        protected override void SetPenColor(LogoColor c)
        {
            pen.Color = Color.FromArgb(c.Code);
        }

        protected override void SetPenSize(float width)
        {
            pen.Width = width;
        }

        /// <summary>
        /// Callers must hold the foreImage lock. GetPixel returns a non-premultiplied colour, and
        /// points outside the screen bounds read as Black.
        /// </summary>
        protected override LogoColor GetPointDirect(int x, int y)
        {
            if (x >= 0 && x < ImageLayerBase.screenWidth && y >= 0 &&
                    y < ImageLayerBase.screenHeight)
            {
                return new LogoColor(foreImage.GetPixel(x, y).ToArgb());
            } else
            {
                return LogoColor.Black;
            }
        }

        protected override LogoColor GetPointAction(Vector3 pos)
        {
            var imgP0 = ConvertToImageCor((float)pos.X, (float)pos.Y);
            int ix0 = (int)Math.Round(imgP0.X), iy0 = (int)Math.Round(imgP0.Y);
            LogoColor ret;
            lock (foreImage) ret = GetPointDirect(ix0, iy0);
            return ret;
        }

        /// <summary>
        /// SetPixel throws for coordinates off the bitmap. That exception is swallowed, so points
        /// off-screen are silently ignored.
        /// </summary>
        protected override void SetPointAction(LogoColor c, Vector3 pos)
        {
            var imgP0 = ConvertToImageCor((float)pos.X, (float)pos.Y);
            int ix0 = (int)Math.Round(imgP0.X), iy0 = (int)Math.Round(imgP0.Y);
            lock (foreImage)
            {
                try
                {
                    foreImage.SetPixel(ix0, iy0, Color.FromArgb(c.Code));
                    if (imageRenderRequest < RenderRequestMode.PartialRedraw)
                        imageRenderRequest = RenderRequestMode.PartialRedraw;
                }
                catch { }
            }
        }

        /// <summary>
        /// Blends c over the existing pixel with 8-bit fixed-point arithmetic. For c.A 128 and c.R
        /// 255 over opaque black, alpha is (128·256 + 127·255)&gt;&gt;8 = 254 and red is
        /// 128·255&gt;&gt;8 = 127. Off-bitmap points are ignored, as in SetPointAction.
        /// </summary>
        protected override void PutPointAction(LogoColor c, Vector3 pos)
        {
            var imgP0 = ConvertToImageCor((float)pos.X, (float)pos.Y);
            int ix0 = (int)Math.Round(imgP0.X), iy0 = (int)Math.Round(imgP0.Y);
            int _1minusA = 255 - c.A;
            lock (foreImage)
            {
                try
                {
                    Color old = foreImage.GetPixel(ix0, iy0);
                    Color nouveau = Color.FromArgb(
                        (((c.A << 8) + (_1minusA * old.A)) >> 8),
                        ((c.A * c.R) + (_1minusA * old.R)) >> 8,
                        ((c.A * c.G) + (_1minusA * old.G)) >> 8,
                        ((c.A * c.B) + (_1minusA * old.B)) >> 8
                        );
                    foreImage.SetPixel(ix0, iy0, nouveau);
                    if (imageRenderRequest < RenderRequestMode.PartialRedraw)
                        imageRenderRequest = RenderRequestMode.PartialRedraw;
                }
                catch { }
            }
        }

        /// <summary>
        /// Copies the raw premultiplied pixels between two world corners, both included, into a new
        /// LogoImage. Pixels that fall outside foreImage are not written.
        /// </summary>
        protected override unsafe LogoImage GetImageAction(Vector3 p0, Vector3 p1)
        {
            var imgP0 = ConvertToImageCor((float)p0.X, (float)p0.Y);
            int ix0 = (int)Math.Round(imgP0.X), iy0 = (int)Math.Round(imgP0.Y);
            var imgP1 = ConvertToImageCor((float)p1.X, (float)p1.Y);
            int ix1 = (int)Math.Round(imgP1.X), iy1 = (int)Math.Round(imgP1.Y);

            // The corners are sorted, so either diagonal works. Pixels (10, 5) and (3, 8) give x
            // 3–10 and y 5–8, an 8 × 4 image.
            if (ix0 > ix1) { int tmp = ix0; ix0 = ix1; ix1 = tmp; }
            if (iy0 > iy1) { int tmp = iy0; iy0 = iy1; iy1 = tmp; }
            int wImg = ix1 - ix0 + 1, hImg = iy1 - iy0 + 1;
            if (wImg == 0 || hImg == 0) throw new ArgumentException();

            LogoImage ret = new LogoImage(wImg, hImg, 0);
            lock (foreImage)
            {
                BitmapData bmData = foreImage.LockBits(new Rectangle(0, 0, foreImage.Width,
                    foreImage.Height), ImageLockMode.ReadOnly, foreImage.PixelFormat);
                int* scan0 = (int*)bmData.Scan0.ToPointer();
                // Stride is in bytes, and the shift turns it into ints per row for indexing scan0.
                int stride = bmData.Stride >> 2, src = ix0, dest=0, offset = 0;
                fixed (int* pDst = ret.Pixels)
                {
                    for (int y = iy0; y <= iy1; ++y)
                    {
                        offset = y * stride + src;
                        for (int x = 0; x < wImg; ++x)
                        {
                            if (y >= 0 && y < bmData.Height && src + x >= 0 &&
                                    src + x < bmData.Width)
                                pDst[dest + x] = scan0[offset + x];
                        }
                        dest += wImg;
                    }
                }
                foreImage.UnlockBits(bmData);
            }
            return ret;
        }

        /// <summary>
        /// Centres the image on the position using its half sizes. Here alpha is a fraction, so 1.0
        /// gives 255, unlike the percentage in RenderForeground. Failures are swallowed.
        /// </summary>
        protected override void StampImageAction(LogoImage img, double alpha, Vector3 pos)
        {
            var imgP0 = ConvertToImageCor((float)pos.X, (float)pos.Y);
            int ix0 = (int)Math.Round(imgP0.X) - img.HalfWidth,
                iy0 = (int)Math.Round(imgP0.Y) - img.HalfHeight;

            lock (foreImage)
            {
                try
                {
                    BlendInAlpha(foreImage, new Rectangle(ix0, iy0, img.Width, img.Height),
                        img.Pixels, (int)(255 * alpha));
                    if (imageRenderRequest < RenderRequestMode.PartialRedraw)
                        imageRenderRequest = RenderRequestMode.PartialRedraw;
                }
                catch { }
            }
        }

        /// <summary>
        /// Blends a row-major premultiplied ARGB array, src, over destination at destRect, scaled
        /// by alpha from 0 to 255. Pixels outside the bitmap are skipped one by one, so a rectangle
        /// that only partly overlaps is clipped. src must hold at least width × height entries.
        /// </summary>
        static unsafe void BlendInAlpha(Bitmap destination, Rectangle destRect, int[] src,
            int alpha)
        {
            // An alpha of 0 returns at once, and values above 255 are limited to 255.
            if (alpha == 0)
            {
                // DRAW NOTHING!
                return;
            } else if (alpha > 255)
            {
                alpha = 255;
            } else if (alpha < 0)
            {
                alpha = 0;
            }
            int totalWidth = destination.Width, totalHeight = destination.Height;
            int srcImgWidth = destRect.Width;
            int srcImgHeight = destRect.Height;
            Rectangle bounds = new Rectangle(0, 0, totalWidth, totalHeight);
            // A rectangle lying entirely off the bitmap returns before the bits are locked.
            bounds.Intersect(destRect);
            if (bounds.IsEmpty) return;
            BitmapData destData = destination.LockBits(new Rectangle(0, 0,
                totalWidth, totalHeight), ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);
            int* destPixels = (int*)destData.Scan0.ToPointer();
            int srcPixel, dPixel, startX = destRect.X, startY = destRect.Y, srcOffset,
                trgtOffset, A, R=0, G=0, B=0, _1minusA, dGreen, dBlue, dRed,
                srcAlpha, x, y, i;
            for (y = 0; y < srcImgHeight; ++y)
            {
                if (startY >= 0 && startY < totalHeight) {
                    x = startX;
                    // Indexing by totalWidth works because a 32bpp row has no padding, so its
                    // stride is width × 4 bytes.
                    trgtOffset = startX + (startY * totalWidth);
                    srcOffset = y * srcImgWidth;
                    for (i = 0; i < srcImgWidth; ++i) {
                        if (x >= 0 && x < totalWidth) {
                            srcPixel = src[srcOffset];
                            A = (srcPixel >> 24) & 0xFF;
                            if (A > 0)
                            {
                                R = (srcPixel >> 16) & 0xFF;
                                G = (srcPixel >> 8) & 0xFF;
                                B = (srcPixel & 0xFF);
                                // Scaling all four channels equally keeps the pixel premultiplied.
                                if (alpha < 255)
                                {
                                    A = (A * alpha) >> 8;
                                    R = (R * alpha) >> 8;
                                    G = (G * alpha) >> 8;
                                    B = (B * alpha) >> 8;
                                }
                                dPixel = destPixels[trgtOffset];
                                srcAlpha = (dPixel >> 24) & 0xFF;
                                // A can only reach 255 when alpha is 255, since 255·254>>8 = 253.
                                // At full alpha, an opaque source pixel simply replaces the
                                // destination.
                                if (A == 255) {
                                    destPixels[trgtOffset] = srcPixel;
                                } else if (srcAlpha == 0) {
                                    destPixels[trgtOffset] = (A << 24) | (R << 16) | (G << 8) | B;
                                } else {
                                    dRed = (dPixel >> 16) & 0xFF;
                                    dGreen = (dPixel >> 8) & 0xFF;
                                    dBlue = dPixel & 0xFF;
                                    _1minusA = 255 - (A);
                                    // Premultiplied source-over: each channel becomes source +
                                    // (255−A)·destination/256. Source A 128 and R 128 over opaque
                                    // green (R 0, G 255) gives alpha (32768 + 127·255)>>8 = 254,
                                    // red 128 and green 126.
                                    destPixels[trgtOffset] =
                                        ((((A << 8) + (_1minusA) * (srcAlpha))) >> 8) << 24
                                        |
                                        ((((R << 8) + (_1minusA) * (dRed))) >> 8) << 16
                                        |
                                        ((((G << 8) + (_1minusA) * (dGreen))) >> 8) << 8
                                        |
                                        ((((B << 8) + (_1minusA) * (dBlue))) >> 8);
                                }
                            }
                        }
                        srcOffset += 1;
                        trgtOffset += 1;
                        x += 1;
                    }                    
                }
                startY += 1;
            }
            destination.UnlockBits(destData);
        }

        /// <summary>
        /// Same blend as the array overload, but it reads a locked source bitmap, and the
        /// destination position is the source's top-left corner.
        /// </summary>
        static unsafe void BlendInAlpha(Bitmap destination, Point destPos, Bitmap source,
            int alpha)
        {
            if (alpha == 0) {
                // DRAW NOTHING!
                return;
            }
            else if (alpha > 255) {
                alpha = 255;
            }
            else if (alpha < 0) {
                alpha = 0;
            }
            int totalWidth = destination.Width, totalHeight = destination.Height;
            int srcImgWidth = source.Width;
            int srcImgHeight = source.Height;
            Rectangle destRect = new Rectangle(destPos.X, destPos.Y, srcImgWidth, srcImgHeight);
            Rectangle bounds = new Rectangle(0, 0, totalWidth, totalHeight);
            bounds.Intersect(destRect);
            if (bounds.IsEmpty) return;
            BitmapData imgData = source.LockBits(new Rectangle(0, 0, srcImgWidth, srcImgHeight),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            BitmapData destData = destination.LockBits(new Rectangle(0, 0,
                totalWidth, totalHeight), ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);
            int* src = (int*)imgData.Scan0.ToPointer();
            int* destPixels = (int*)destData.Scan0.ToPointer();
            int srcPixel, dPixel, startX = destRect.X, startY = destRect.Y, srcOffset,
                trgtOffset, A, R=0, G=0, B=0, _1minusA, dGreen, dBlue, dRed, srcRef=0,
                srcAlpha, x, y, i;

            for (y = 0; y < srcImgHeight; ++y)
            {
                if (startY >= 0 && startY < totalHeight)
                {
                    x = startX;
                    trgtOffset = startX + (startY * totalWidth);
                    srcOffset = srcRef;
                    for (i = 0; i < srcImgWidth; ++i)
                    {
                        if (x >= 0 && x < totalWidth) {
                            srcPixel = src[srcOffset];
                            A = (srcPixel >> 24) & 0xFF;
                            if (A > 0) {                                
                                R = (srcPixel >> 16) & 0xFF;
                                G = (srcPixel >> 8) & 0xFF;
                                B = (srcPixel & 0xFF);
                                if (alpha < 255) {
                                    A = (A * alpha) >> 8;
                                    R = (R * alpha) >> 8;
                                    G = (G * alpha) >> 8;
                                    B = (B * alpha) >> 8;
                                }
                                dPixel = destPixels[trgtOffset];
                                srcAlpha = (dPixel >> 24) & 0xFF;
                                if (A == 255) {
                                    destPixels[trgtOffset] = srcPixel;
                                } else if (srcAlpha == 0) {
                                    destPixels[trgtOffset] = (A << 24) | (R << 16) | (G << 8) | B;
                                }
                                else {
                                    dRed = (dPixel >> 16) & 0xFF;
                                    dGreen = (dPixel >> 8) & 0xFF;
                                    dBlue = dPixel & 0xFF;
                                    _1minusA = 255 - (A);
                                    destPixels[trgtOffset] =
                                        ((((A << 8) + (_1minusA) * (srcAlpha))) >> 8) << 24
                                        |
                                        ((((R << 8) + (_1minusA) * (dRed))) >> 8) << 16
                                        |
                                        ((((G << 8) + (_1minusA) * (dGreen))) >> 8) << 8
                                        |
                                        ((((B << 8) + (_1minusA) * (dBlue))) >> 8);
                                }
                            }
                        }
                        srcOffset += 1;
                        trgtOffset += 1;
                        x += 1;
                    }
                }
                startY += 1;
                // The source row start advances by the width, which again relies on 32bpp rows
                // having no padding.
                srcRef += srcImgWidth;
            }
            destination.UnlockBits(destData);
            source.UnlockBits(imgData);
        }

        /// <summary>
        /// Does nothing when the turtle stays in place. With the pen down, the line is drawn before
        /// the position is stored, so an OverflowException from GDI+ on huge coordinates leaves the
        /// old position in place.
        /// </summary>
        private void DrawSingleSegment(PointF nextPoint)
        {
            if (nextPoint != lastPoint)
            {
                PointF nextInImgCors = ConvertToImageCor(nextPoint);
                if (penDown)
                {
                    lock (foreImage)
                    {
                        try
                        {
                            foreGrfx.DrawLine(pen, imgLastPoint, nextInImgCors);
                            imgLastPoint = nextInImgCors;
                            lastPoint = nextPoint;
                            if (imageRenderRequest < RenderRequestMode.PartialRedraw)
                                imageRenderRequest = RenderRequestMode.PartialRedraw;
                        }
                        catch (OverflowException) { }
                    }
                } else
                {
                    // With the pen up, only the position moves. A repaint is requested only when
                    // the turtle is visible, because otherwise nothing on screen changes.
                    imgLastPoint = nextInImgCors;
                    lastPoint = nextPoint;
                    if (turtleVisible)
                        lock (foreImage)
                            if (imageRenderRequest < RenderRequestMode.PartialRedraw)
                                imageRenderRequest = RenderRequestMode.PartialRedraw;
                }
                
            }
        }

        private void DrawMultipleSegments(MoveTurnList posList)
        {
            /* 
             A turtle movement might not change position, for example,
               {setpos :pos setpos :pos}.
             Transformed positions are always different, however; for 
               speed optmization, we only draw segments whose origin 
               and destination differ.
            */
            int noDupSegments = 0;
            PointF[] imgPos = new PointF[posList.Count + 1];
            imgPos[0] = imgLastPoint;
            for (int i = 0; i < posList.Count; ++i)
            {
                // Duplicates are dropped by overwriting the slot. Starting at A with the image
                // points A, A, B, the A entries land in slot 1 and are not counted, then B is
                // written there and counted, leaving a single segment from A to B.
                imgPos[noDupSegments + 1] = ConvertToImageCor(
                    (float)posList[i].X, (float)posList[i].Y);
                if (imgPos[noDupSegments] != imgPos[noDupSegments + 1])
                    ++noDupSegments;
            }   // Store next points            
            // lastPoint takes the last raw world position, even when its pixel position repeats
            // the one before it.
            Vector3 last = posList[posList.Count - 1];
            lastPoint = new PointF((float)last.X, (float)last.Y);
            imgLastPoint = imgPos[noDupSegments];
            if (penDown)
            {
                lock (foreImage)
                {
                    try
                    {
                        for (int i = 0; i < noDupSegments; ++i)
                        {
                            foreGrfx.DrawLine(pen, imgPos[i], imgPos[i + 1]);
                        }
                        // The heading is updated only after every segment has been drawn. A list
                        // whose Heading is 1000 leaves the heading unchanged.
                        if (posList.Heading != 1000)
                        {
                            heading = posList.Heading;
                        }
                        if (imageRenderRequest < RenderRequestMode.PartialRedraw)
                            imageRenderRequest = RenderRequestMode.PartialRedraw;
                    }
                    catch (OverflowException) { }
                }
            } else
            {
                if (posList.Heading != 1000) heading = posList.Heading;
                if (turtleVisible)
                    lock (foreImage)
                        if (imageRenderRequest < RenderRequestMode.PartialRedraw)
                            imageRenderRequest = RenderRequestMode.PartialRedraw;
            }
        }

        /// <summary>
        /// The move list is marked Closed, under its own lock, before its entries are read.
        /// </summary>
        protected override void MoveToAction(Vector3 nextPos, MoveTurnList posList)
        {
            lock (posList) posList.State = ListState.Closed;
            if (posList.IsMultiOp)
            {
                DrawMultipleSegments(posList);
            } else
            {
                DrawSingleSegment(new PointF((float)nextPos.X, (float)nextPos.Y));
            }
        }
        /// <summary>
        /// Draws between two world points without moving the turtle or changing its heading.
        /// </summary>
        private void DrawLineAction(double x0, double y0, double x1, double y1)
        {
            PointF imgP0 = ConvertToImageCor((float)x0, (float)y0);
            PointF imgP1 = ConvertToImageCor((float)x1, (float)y1);
            lock (foreImage)
            {
                try
                {
                    foreGrfx.DrawLine(pen, imgP0, imgP1);
                    if (imageRenderRequest < RenderRequestMode.PartialRedraw)
                        imageRenderRequest = RenderRequestMode.PartialRedraw;
                }
                catch (OverflowException) { }
            }
        }

        /// <summary>
        /// NaN or infinite coordinates are dropped before conversion to float and before GDI+ sees
        /// them.
        /// </summary>
        public void DrawLine(double x0, double y0, double x1, double y1)
        {
            if (Double.IsNaN(x0) || Double.IsNaN(y0) || Double.IsNaN(x1) || Double.IsNaN(y1) ||
                Double.IsInfinity(x0) || Double.IsInfinity(y0) || Double.IsInfinity(x1) ||
                Double.IsInfinity(y1)) return;
            CloseMoveList();
            lock (drawing)
                drawing = Task.Factory.StartNew(() =>
                {
                    DrawLineAction(x0, y0, x1, y1);
                }, ct, taskCreateOpt, drawingScheduler);
        }

        /// <summary>
        /// Draws around the turtle's current pixel position. The radius is scaled separately on
        /// each axis, so unequal scales give an ellipse: radius 50 with XScale 2 and YScale 1 gives
        /// a 200 × 100 box. Arcs under 0.01 pixels are skipped.
        /// </summary>
        void DrawArcAction(double radius, double start, double sweep)
        {
            float hRadius = (float)(radius * XScale), vRadius = (float)(radius * YScale);
            if (hRadius > 0.01f && vRadius > 0.01f)
            {
                lock (foreImage)
                {
                    try
                    {
                        foreGrfx.DrawArc(pen, imgLastPoint.X - hRadius, imgLastPoint.Y - vRadius,
                            2 * hRadius, 2 * vRadius, (float)start, (float)sweep);
                        if (imageRenderRequest < RenderRequestMode.PartialRedraw)
                            imageRenderRequest = RenderRequestMode.PartialRedraw;
                    }
                    catch (OverflowException) { }
                }
            }
        }

        /// <summary>
        /// Rejects non-finite values before queuing. Radii of 0.001 world units or less are dropped
        /// inside the task.
        /// </summary>
        public void DrawArc(double radius, double start, double sweep)
        {
            if (Double.IsNaN(radius) || Double.IsNaN(start) || Double.IsNaN(sweep) ||
                Double.IsInfinity(radius) || Double.IsInfinity(start) || Double.IsInfinity(sweep))
                return;
            CloseMoveList();
            lock (drawing)
                drawing = Task.Factory.StartNew(() => {
                    if (radius > 1e-3) DrawArcAction(radius, start, sweep);
                }, ct, taskCreateOpt, drawingScheduler);
        }

        /// <summary>
        /// The arc is drawn around the converted centre, not the turtle. The heading is stored even
        /// for a zero radius. With the pen up, or an arc under 0.01 pixels, only a repaint is
        /// requested, and only if the turtle is visible.
        /// </summary>
        void MoveOnArcAction(Vector3 nextPos, int nextHeading, Vector3 center, double radius,
            double start, double sweep)
        {
            float hRadius = (float)(radius * XScale), vRadius = (float)(radius * YScale);
            if (radius > 0.0)
            {
                // If radius is zero, next position could be NaN, so the position
                // is only updated for a positive radius.
                lastPoint.X = (float)nextPos.X;
                lastPoint.Y = (float)nextPos.Y;
                imgLastPoint = ConvertToImageCor(lastPoint);
            }
            heading = nextHeading;
            if (penDown && hRadius > 0.01f && vRadius > 0.01f)
            {
                PointF centerA = new PointF((float)center.X, (float)center.Y);
                PointF ssscenterA = ConvertToImageCor(centerA);
                lock (foreImage)
                {
                    try
                    {
                        foreGrfx.DrawArc(pen, ssscenterA.X - hRadius, ssscenterA.Y - vRadius,
                            2 * hRadius, 2 * vRadius, (float)start, (float)sweep);
                        if (imageRenderRequest < RenderRequestMode.PartialRedraw)
                            imageRenderRequest = RenderRequestMode.PartialRedraw;
                    }
                    catch (OverflowException) { }
                }
            } else if (turtleVisible)
                lock (foreImage)
                    if (imageRenderRequest < RenderRequestMode.PartialRedraw)
                        imageRenderRequest = RenderRequestMode.PartialRedraw;
        }

        /// <summary>
        /// The target position and the centre are also checked for NaN and infinity before anything
        /// is queued.
        /// </summary>
        public void MoveOnArc(Vector3 nextPos, int nextHeading, Vector3 center, double radius,
            double start, double sweep)
        {
            if (Double.IsNaN(radius) || Double.IsNaN(start) || Double.IsNaN(sweep) ||
                Double.IsInfinity(radius) || Double.IsInfinity(start) || Double.IsInfinity(sweep))
                return;
            if (Double.IsNaN(nextPos.X) || Double.IsNaN(nextPos.Y) ||
                Double.IsInfinity(nextPos.X) || Double.IsInfinity(nextPos.Y)) return;
            if (Double.IsNaN(center.X) || Double.IsNaN(center.Y) ||
                Double.IsInfinity(center.X) || Double.IsInfinity(center.Y)) return;
            CloseMoveList();
            lock (drawing)
                drawing = Task.Factory.StartNew(() =>
                {
                    MoveOnArcAction(nextPos, nextHeading, center, radius, start, sweep);
                }, ct, taskCreateOpt, drawingScheduler);
        }

        /// <summary>
        /// Wipes all drawing to transparent without moving any turtle. It raises the request to at
        /// least m, which defaults to PartialRedraw.
        /// </summary>
        public void Clear(RenderRequestMode m = RenderRequestMode.PartialRedraw)
        {
            CloseMoveList();
            lock (drawing)
                drawing = Task.Factory.StartNew(() => { lock (foreImage) {
                    foreGrfx.Clear(Color.Transparent);
                    if (imageRenderRequest < m) 
                        imageRenderRequest = m;
                } }, ct, taskCreateOpt, drawingScheduler);
        }

        public static event WorldChangedEventHandler WorldChanged;
        /// <summary>
        /// Runs entirely under the foreImage lock. Refresh and antialiasing only change flags. A
        /// scale or centre change recomputes every layer's pixel position from its world position,
        /// wipes the drawing because the existing pixels cannot be rescaled, forces a FullRedraw
        /// and raises WorldChanged.
        /// </summary>
        public static void ChangeWorldS(object sender, GrfxWorldEventArgs e)
        {
            lock (foreImage) {
                if (e.Parameter == WorldParameter.Refresh) {
                    refreshEnabled = e.State;
                    // A pending request at HSW or above is left alone. Otherwise turning refresh
                    // on asks for an HSW paint, and turning it off clears the request.
                    if (imageRenderRequest < RenderRequestMode.HSW) {
                        if (refreshEnabled) imageRenderRequest = RenderRequestMode.HSW;
                        else imageRenderRequest = RenderRequestMode.None;
                    }
                } else if (e.Parameter == WorldParameter.Antialiasing) {
                    if (e.State) foreGrfx.SmoothingMode = SmoothingMode.AntiAlias;
                    else foreGrfx.SmoothingMode = SmoothingMode.None;
                }
                else {
                    switch (e.Parameter)
                    {
                        case WorldParameter.ScaleX:
                            XScale = (float)e.Value;
                            break;
                        case WorldParameter.ScaleY:
                            YScale = (float)e.Value;
                            break;
                        case WorldParameter.ScaleXY: 
                            XScale = (float)e.Value;
                            YScale = (float)e.SecondValue;
                            break;
                        case WorldParameter.CenterX:
                            XCenter = (float)e.Value;
                            break;
                        case WorldParameter.CenterY:
                            YCenter = (float)e.Value;
                            break;
                        case WorldParameter.CenterXY:
                            XCenter = (float)e.Value;
                            YCenter = (float)e.SecondValue;
                            break;
                    }
                    lock (layers)
                    {
                        foreach (ImageLayer img in layers.Values)
                        {
                            img.imgLastPoint = ConvertToImageCor(img.lastPoint);
                        }
                    }
                    foreGrfx.Clear(Color.Transparent);
                    imageRenderRequest = RenderRequestMode.FullRedraw;
                    if (WorldChanged != null) WorldChanged(sender, e);
                }
            }
        }
        /// <summary>
        /// Runs the static change as a task on drawingScheduler, after CloseMoveList.
        /// </summary>
        public void ChangeWorld(GrfxWorldEventArgs e)
        {
            CloseMoveList();
            lock (drawing)
                drawing = Task.Factory.StartNew(() => ChangeWorldS(this, e),
                    ct, taskCreateOpt, drawingScheduler);
        }

        /// <summary>
        /// Unknown names fall back to "default", which InitializeTurtleImgDb must already have
        /// added.
        /// </summary>
        private void SetTurtleImage(string name)
        {
            if (!turtleImgDb.TryGetValue(name, out currentTurtleImage))
                currentTurtleImage = turtleImgDb["default"];
            if (turtleIsCurrent) turtleImages = currentTurtleImage.ImagesCurrent;
            else turtleImages = currentTurtleImage.Images;
        }

        /// <summary>
        /// Makes a private deep copy, falling back to "default", stores it under this layer's key
        /// and returns that key. An existing entry under the key is replaced.
        /// </summary>
        private string CopyTurtleImage(string name)
        {
            TurtleImage t;
            if (!turtleImgDb.TryGetValue(name, out t))
                t = turtleImgDb["default"];
            string uname = "user_" + wParent.ToString();
            TurtleImage t2 = new TurtleImage(t);
            lock (turtleImgDb) turtleImgDb[uname] = t2;
            return uname;
        }

        /// <summary>
        /// Swaps the image under the foreImage lock, so a paint never sees the image and its array
        /// set out of step.
        /// </summary>
        public void SetPredefTurtleImage(string name)
        {
            CloseMoveList();
            lock (drawing)
                drawing = Task.Factory.StartNew(() =>
                {
                    lock (foreImage)
                    {
                        SetTurtleImage(name);
                        if (imageRenderRequest < RenderRequestMode.PartialRedraw)
                            imageRenderRequest = RenderRequestMode.PartialRedraw;
                    }
                }, ct, taskCreateOpt, drawingScheduler);
        }

        /// <summary>
        /// The bitmaps are converted on the caller's thread, and the TurtleImage is built in the
        /// task. nHeadings is limited to 1–360.
        /// </summary>
        public void SetUserTurtleImage(LogoImage img, LogoImage imgCurrentBkg=null, int nHeadings=360)
        {
            CloseMoveList();
            if (nHeadings > 360) nHeadings = 360;
            else if (nHeadings < 1) nHeadings = 1;
            // Only nHeadings 1 gives a step above 180 (360) and a fixed image. Any other count,
            // for example 2 (step 180) or 4 (step 90), builds all 360 rotated frames.
            int degIncrs = (int)Math.Round(360.0 / nHeadings);
            TurtleImage.Mode hMode = TurtleImage.Mode.AsymmHeading;
            if (degIncrs > 180) hMode = TurtleImage.Mode.FixedForeground;
            Bitmap headingImg = GdiBitmapIO.FromLogoImage(img);
            Bitmap currentImg = null;
            if (imgCurrentBkg != null)
                currentImg = GdiBitmapIO.FromLogoImage(imgCurrentBkg);
            lock (drawing)
                drawing = Task.Factory.StartNew(() =>
                {
                    string uname = "user_" + wParent.ToString(); 
                    TurtleImage t = new TurtleImage(headingImg, currentImg, hMode,"user");
                    TurtleImage old;
                    lock (turtleImgDb) {
                        turtleImgDb.TryGetValue(uname, out old);
                        turtleImgDb[uname] = t;
                    }
                    // When the task has been cancelled, the layer keeps drawing its previous image
                    // even though turtleImgDb already holds the new one.
                    if (!ct.IsCancellationRequested) lock (foreImage)
                    {
                        SetTurtleImage(uname);
                        if (imageRenderRequest < RenderRequestMode.PartialRedraw)
                            imageRenderRequest = RenderRequestMode.PartialRedraw;
                    }
                    // The replaced image is disposed only when no longer current, so a cancelled
                    // switch does not destroy the image still being drawn.
                    lock (foreImage)
                        if (old != null && old != t && old != currentTurtleImage) old.Dispose();
                }, ct, taskCreateOpt, drawingScheduler);
        }

        /// <summary>
        /// A shared predefined image is first copied to this layer's private entry, so recolouring
        /// never affects other turtles. An HSW repaint then shows the new colour.
        /// </summary>
        public void SetColorTurtleImage(LogoColor c)
        {
            CloseMoveList();
            lock (drawing)
                drawing = Task.Factory.StartNew(() =>
                {
                    if (currentTurtleImage.Name != "user")
                        SetTurtleImage(CopyTurtleImage(currentTurtleImage.Name));
                    currentTurtleImage.SetColor(Color.FromArgb(c.Code));
                    lock (foreImage)
                    {
                        if (imageRenderRequest < RenderRequestMode.HSW)
                            imageRenderRequest = RenderRequestMode.HSW;
                    }
                }, ct, taskCreateOpt, drawingScheduler);
        }

        /// <summary>
        /// Blocks until the task on drawingScheduler returns. The heading is passed as the task's
        /// state object, and the frame comes from the plain set.
        /// </summary>
        public LogoImage GetTurtleImage(int heading)
        {
            CloseMoveList();
            Task<LogoImage> imageTask;
            lock (drawing)
                drawing = imageTask = Task.Factory.StartNew(o =>
                {
                    return currentTurtleImage.GetImage((int)o);
                }, (object)heading, ct, taskCreateOpt, drawingScheduler);
            return imageTask.Result;
        }

        /// <summary>
        /// Picks the plain or the translucent frame set for the current heading and draws it
        /// centred on the turtle.
        /// </summary>
        private void RenderTurtleTo(Graphics bkg, Rectangle region)
        {
            Bitmap imgTurtle;
            int w, h;
            lock (currentTurtleImage) { // This lock avoids disposed images.
                if (isReleased) return;
                imgTurtle = null;
                if (currentTurtleImage.Alpha == 255)
                {
                    imgTurtle = turtleImages[heading];
                    w = imgTurtle.Width;
                    h = imgTurtle.Height;
                } else
                {
                    if (turtleIsCurrent)
                        imgTurtle = currentTurtleImage.AlphaImagesCurrent[heading];
                    else 
                        imgTurtle = currentTurtleImage.AlphaImages[heading];
                    w = imgTurtle.Width;
                    h = imgTurtle.Height;
                }

                // Top-left corner of the frame. imgLastPoint (1060.4, 490.6), region origin (0, 0)
                // and MidPoint (11, 11) give (1049, 480).
                int x = (int)Math.Round(imgLastPoint.X) - region.Left -
                    currentTurtleImage.MidPoint.X;
                int y = (int)Math.Round(imgLastPoint.Y) - region.Top -
                    currentTurtleImage.MidPoint.Y;

                // The bitmap is locked so SetColor cannot rewrite it mid-draw. isReleased is
                // checked again just before drawing.
                lock (imgTurtle)
                    if(!isReleased) bkg.DrawImage(imgTurtle, x, y);
            }
        }

        /// <summary>
        /// foreImage is sized to the primary screen, and GetPointDirect bounds its reads by the
        /// same width and height.
        /// </summary>
        static void InitializeBitmaps()
        {
            ImageLayerBase.screenWidth = Screen.PrimaryScreen.Bounds.Width;
            ImageLayerBase.screenHeight = Screen.PrimaryScreen.Bounds.Height;
            foreImage = new Bitmap(ImageLayerBase.screenWidth,
                ImageLayerBase.screenHeight, PixelFormat.Format32bppPArgb);
            foreGrfx = Graphics.FromImage(foreImage);
            // Images are intentionaly only locked to disable the GUI from reading them while they're
            // written upon. Nothing is expected to be drawn on them.
            ImageLayerBase.foreImageLock = foreImage;
            foreGrfx.SmoothingMode = SmoothingMode.AntiAlias;
            foreGrfx.Clear(Color.Transparent);
            ImgCenter.X = foreImage.Width / 2f;
            ImgCenter.Y = foreImage.Height / 2f;
        }

        /// <summary>
        /// Dictionary.Add throws on a repeated name, so this may run only once, which Initialize
        /// guarantees. The dots and lights share one bitmap per array. The default arrow uses
        /// VariableHeading and is therefore built from mirrored frames.
        /// </summary>
        private static void InitializeTurtleImgDb()
        {
            turtleImgDb.Add("default", new TurtleImage(
                TurtleImages.SimpleArrow, TurtleImages.SimpleArrow_bkg,
                TurtleImage.Mode.VariableHeading, "default"));
            turtleImgDb.Add("yellow_dot", new TurtleImage(
                TurtleImages.DotYellow, TurtleImages.CurrentBkg_23,
                TurtleImage.Mode.FixedForeground, "yellow_dot"));
            turtleImgDb.Add("red_dot", new TurtleImage(
                TurtleImages.DotRed, TurtleImages.CurrentBkg_23,
                TurtleImage.Mode.FixedForeground, "red_dot"));
            turtleImgDb.Add("green_dot", new TurtleImage(
                TurtleImages.DotGreen, TurtleImages.CurrentBkg_23,
                TurtleImage.Mode.FixedForeground, "green_dot"));
            turtleImgDb.Add("blue_dot", new TurtleImage(
                TurtleImages.DotBlue, TurtleImages.CurrentBkg_23,
                TurtleImage.Mode.FixedForeground, "blue_dot"));
            turtleImgDb.Add("yellow_dot_small", new TurtleImage(
                TurtleImages.SmallDotYellow, TurtleImages.CurrentBkg_13,
                TurtleImage.Mode.FixedForeground, "yellow_dot_small"));
            turtleImgDb.Add("red_dot_small", new TurtleImage(
                TurtleImages.SmallDotRed, TurtleImages.CurrentBkg_13,
                TurtleImage.Mode.FixedForeground, "red_dot_small"));
            turtleImgDb.Add("green_dot_small", new TurtleImage(
                TurtleImages.SmallDotGreen, TurtleImages.CurrentBkg_13,
                TurtleImage.Mode.FixedForeground, "green_dot_small"));
            turtleImgDb.Add("blue_dot_small", new TurtleImage(
                TurtleImages.SmallDotBlue, TurtleImages.CurrentBkg_13,
                TurtleImage.Mode.FixedForeground, "blue_dot_small"));
            turtleImgDb.Add("yellow_light", new TurtleImage(
                TurtleImages.LightYellow, TurtleImages.CurrentBkg_23,
                TurtleImage.Mode.FixedForeground, "yellow_light"));
            turtleImgDb.Add("red_light", new TurtleImage(
                TurtleImages.LightRed, TurtleImages.CurrentBkg_23,
                TurtleImage.Mode.FixedForeground, "red_light"));
            turtleImgDb.Add("green_light", new TurtleImage(
                TurtleImages.LightGreen, TurtleImages.CurrentBkg_23,
                TurtleImage.Mode.FixedForeground, "green_light"));
            turtleImgDb.Add("blue_light", new TurtleImage(
                TurtleImages.LightBlue, TurtleImages.CurrentBkg_23,
                TurtleImage.Mode.FixedForeground, "blue_light"));
            turtleImgDb.Add("yellow_light_small", new TurtleImage(
                TurtleImages.SmallLightYellow, TurtleImages.CurrentBkg_13,
                TurtleImage.Mode.FixedForeground, "yellow_light_small"));
            turtleImgDb.Add("red_light_small", new TurtleImage(
                TurtleImages.SmallLightRed, TurtleImages.CurrentBkg_13,
                TurtleImage.Mode.FixedForeground, "red_light_small"));
            turtleImgDb.Add("green_light_small", new TurtleImage(
                TurtleImages.SmallLightGreen, TurtleImages.CurrentBkg_13,
                TurtleImage.Mode.FixedForeground, "green_light_small"));
            turtleImgDb.Add("blue_light_small", new TurtleImage(
                TurtleImages.SmallLightBlue, TurtleImages.CurrentBkg_13,
                TurtleImage.Mode.FixedForeground, "blue_light_small"));
        }

        /// <summary>
        /// Runs once under initLock. parent is stored for ClearControls, and the bitmaps are
        /// created before the image table, before any layer can be added.
        /// </summary>
        public static void Initialize(TurtleGrfx2DOutForm source)
        {
            lock (ImageLayerBase.initLock)
            {
                if (ImageLayerBase.IsInitialized) return;
                parent = source;
                InitializeBitmaps();
                InitializeTurtleImgDb();
                ImageLayerBase.IsInitialized = true;
            }
        }
    }
}
