/*
 * Adds lens glare around bright areas by convolving a thresholded luminance image with a rendered
 * glare shape in the frequency domain. Glare_ProcessCore copies or blanks the output, desaturates
 * the source and maps it through a threshold lookup table. GetGlare then renders the shape into a
 * square tile sized from the radius. That tile is transformed once and shared by every job that
 * Glare_Core queues for Glare_AsyncCore. Each job multiplies its region's spectrum by the shared
 * one and writes into a common kernel image. The kernel is added to the output only after all jobs
 * finish.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;

using TelveTix.CoreGraphics.NodeLibrary;
using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics.FilterLibrary
{
    public class Glare : StandardFilter
    {
        #region LINKED LIBRARY IMPORTS

        [DllImport("CoreGraphics.Native.dll", EntryPoint = "ChannelMapEx")]
        unsafe static extern bool ChannelMapExNative(IntPtr ptrDst, int cbScanDst, IntPtr ptr, int cbScan, int channel,
                                                    int width, int height, ARGBPACKED[] lut);

        [DllImport("CoreGraphics.Native.dll", EntryPoint = "ChannelMergeLut")]
        unsafe static extern bool ChannelMergeLutNative(IntPtr ptr, int cbScan, int channels,
                                                    int width, int height, ARGBPACKED[] lut);
        
        [DllImport("CoreGraphics.Native.dll", EntryPoint = "Lut")]
        unsafe static extern bool LutNative(IntPtr ptr, int cbScan,
                                            int width, int height, ARGBPACKED[] lut);

        [DllImport("CoreGraphics.Native.dll", EntryPoint = "MaskMultiply")]
        unsafe static extern bool MaskMultiply(IntPtr ptr, int cbScan, IntPtr ptrMask, int cbScanMask,
                                                int width, int height, int ixChannel, double maskScale,
                                                double maskOffset);

        #endregion

        /// <summary>
        /// Luminance at or below this maps to transparent black in the threshold table, so only
        /// brighter areas produce glare.
        /// </summary>
        private double threshold = 0.9;
        /// <summary>
        /// Passed to FFTImage.SetImage for each source tile.
        /// </summary>
        private double brilliance = 2.0;
        /// <summary>
        /// Weight used when the kernel image is added onto the output.
        /// </summary>
        private double strength = 1.0;
        /// <summary>
        /// Multiplied by the larger of aspect-corrected width and height, so 0.04 on a 1920x1080
        /// frame at aspect 1.0 gives 76.8 pixels.
        /// </summary>
        private double radius = 0.04; // as a percentage of image width
        private bool ciliaryCorona = true;
        private bool centerBurst = true;
        /// <summary>
        /// When set, the glare is added onto a transparent image instead of a copy of the source.
        /// </summary>
        private bool effectOnly = false;
        /// <summary>
        /// When set, the rendered glare shape is drawn centered over the result.
        /// </summary>
        private bool showKernel = false;


        public Glare()
        {
            ProcessCore += new ProcessCallback(Glare_ProcessCore);
        }

        #region PUBLIC PROPERTIES

        [NumberAttribute(0.8, 1.0, 0.9, 0.0, 100.0)]
        [DisplayAttribute("Threshold", 0)]
        public double Threshold
        {
            get { return threshold; }
            set { threshold = value; } 
        }

        [DisplayAttribute("Brilliance", 0)]
        [NumberAttribute(1.0, 20.0, 2.0, 0.0, 100.0)]
        public double Brilliance
        {
            get { return brilliance; }
            set { brilliance = value; }
        }

        [DisplayAttribute("Strength", 0)]
        [NumberAttribute(0.0, 1.0, 1.0, 0.0, 100.0)]
        public double Strength
        {
            get { return strength; }
            set { strength = value; }
        }

        [NumberAttribute(0.02, 0.2, 0.04, 0.0, 100.0)]
        [DisplayAttribute("Radius", 1)]
        public double Radius
        {
            get { return radius; }
            set { radius = value; }
        }

        [DisplayAttribute("Ciliary Corona", 8)]
        public bool CiliaryCorona
        {
            get { return ciliaryCorona; }
            set { ciliaryCorona = value; }
        }

        [DisplayAttribute("Center Burst", 8)]
        public bool CenterBurst
        {
            get { return centerBurst; }
            set { centerBurst = value; }
        }

        [DisplayAttribute("Effect Only", 8)]
        public bool EffectOnly
        {
            get { return effectOnly; }
            set { effectOnly = value; }
        }

        [DisplayAttribute("Show Kernel", 8)]
        public bool ShowKernel
        {
            get { return showKernel; }
            set { showKernel = value; }
        }

        #endregion

        #region PUBLIC METHODS

        public override string ToString()
        {
            return "Glare";
        }

        #endregion

        #region CORE FUNCTIONS

        /// <summary>
        /// Formats pt plus offset with the invariant culture, so decimals always use a period and
        /// commas stay free to separate X and Y. For example, (1.5, -2) with offset (10, 10) gives
        /// " 11.5,8 ".
        /// </summary>
        private string PointString(PointF pt, PointF offset)
        {
            return " " + (pt.X + offset.X).ToString(CultureInfo.InvariantCulture) + "," + 
                   (pt.Y + offset.Y).ToString(CultureInfo.InvariantCulture) + " ";
        }

        /// <summary>
        /// Renders the glare shape, centered in a transparent width x height image. The layers are
        /// a gradient-filled ellipse, optionally masked by radial rays and overlaid with star
        /// bursts, and the result is blurred by radius / 15 pixels.
        /// </summary>
        private ImageLock GetGlare(double radius, int width, int height, double pixelAspect)
        {
            ImageLock imgLock = ImageManager.Instance.GetFilledImageLock(width, height, 
                        TelveTix.CoreGraphics.PixelFormat.PArgb32bpp, Color.FromArgb(0, 0, 0, 0));

            // The ellipse is smaller than the full radius; for radius 76.8 it gets 57.6, while the
            // rays below still reach 76.8.
            double aaRadius = radius * 0.75;

            // create gradient
            RadialGradientNode gradient = new RadialGradientNode("gradient", 0.5f, 0.5f, 0.5f, 0.0f, 0.0f);
            gradient.Visible = true;
            gradient.CoordinateSpaceUnits = Node.CoordinateSpace.NormalizedBoundingBox;

            // The inner 60% stays transparent, and ss = 0.4 / 20 = 0.02 spaces the remaining
            // stops, so 10.0 * ss + lower gives a stop at 0.8.
            float lower = 0.6f;
            float ss = (1 - lower) / 20.0f;
            gradient.Stops.Add(new GradientStop(0.0f, XmlColor.FromArgb(0, 0, 0, 0)));
            gradient.Stops.Add(new GradientStop(0.0f * ss + lower, XmlColor.FromArgb(0, 40, 7, 87)));
            gradient.Stops.Add(new GradientStop(1.5f * ss + lower, XmlColor.FromArgb(255, 40, 7, 87)));
            gradient.Stops.Add(new GradientStop(3.0f * ss + lower, XmlColor.FromArgb(255, 66, 18, 136)));
            gradient.Stops.Add(new GradientStop(4.0f * ss + lower, XmlColor.FromArgb(255, 67, 23, 170)));
            gradient.Stops.Add(new GradientStop(5.0f * ss + lower, XmlColor.FromArgb(255, 15, 20, 170)));
            gradient.Stops.Add(new GradientStop(6.5f * ss + lower, XmlColor.FromArgb(255, 0, 112, 131)));
            gradient.Stops.Add(new GradientStop(10.0f * ss + lower, XmlColor.FromArgb(255, 0, 170, 35)));
            gradient.Stops.Add(new GradientStop(13.0f * ss + lower, XmlColor.FromArgb(255, 195, 111, 19)));
            gradient.Stops.Add(new GradientStop(15.0f * ss + lower, XmlColor.FromArgb(255, 181, 27, 4)));
            gradient.Stops.Add(new GradientStop(17.0f * ss + lower, XmlColor.FromArgb(200, 181, 27, 4)));
            gradient.Stops.Add(new GradientStop(19.0f * ss + lower, XmlColor.FromArgb(0, 181, 27, 4)));
            gradient.Stops.Add(new GradientStop(1.0f, XmlColor.FromArgb(0, 0, 0, 0)));

            // draw ellipse
            EllipseNode ellipse = new EllipseNode();
            // Top-left corner that centers a square of side 2 * aaRadius; a 512 tile with aaRadius
            // 57.6 gives x = y = 198.4.
            float x = (float)((width / 2.0) - aaRadius);
            float y = (float)((height / 2.0) - aaRadius);
            ellipse.Visible = true;
            ellipse.RectangleF = new RectangleF(x, y, (float)(2.0 * aaRadius), (float)(2.0 * aaRadius));
            ellipse.Add(gradient);
            // The fill refers to the gradient node by the name it was constructed with.
            ellipse.Style._fillString = "url(#gradient)"; // this is a kludge for producing a node that won't show up in the formatted XML
            ellipse.DrawTo(imgLock, null);

            if (ciliaryCorona)
            {
                // create rays behind ellipse

                using (ImageLock corona = ImageManager.Instance.GetFilledImageLock(
                        imgLock.Width, imgLock.Height, imgLock.PixelFormat, Color.FromArgb(0, 0, 0, 0)))
                {
                    // A fixed seed yields the same ray widths and alphas on every render, so the
                    // glare doesn't flicker between frames.
                    Random rand = new Random(2568);
                    int rayCount = 120;
                    // Each ray owns a 360 / 120 = 3 slot, and at least gap of that slot is always
                    // used as width.
                    double th = 360.0 / rayCount;
                    double gap = 0.3; // fraction of theta
                    PointF srcp0;
                    PointF srcp1;
                    PointF center = new PointF((float)(imgLock.Width / 2.0), (float)(imgLock.Height / 2.0));
                    // Ray tips start straight above the center at the full radius; each pass
                    // rotates this point by one slot.
                    PointF rotp = new PointF(0.0f, (float)(-radius));
                    Matrix2D rotation = new Matrix2D();
                    rotation.Rotate((float)(360.0 / rayCount));

                    PathNode path = new PathNode();
                    path.Visible = true;
                    for (int k0 = 0; k0 < rayCount; k0++)
                    {
                        // ex lies in [0.3, 1.0), so each ray is between 0.9 and just under 3 wide.
                        double ex = gap + rand.NextDouble() * (1.0 - gap);
                        double di = ex * th;
                        // Alpha in [0.75, 1.0) becomes 191 to 255 after the rounding below.
                        double alph = 0.75 + rand.NextDouble() * 0.25;
                        Matrix2D off0 = new Matrix2D();
                        Matrix2D off1 = new Matrix2D();

                        // The two tip corners sit half the ray width to either side of the current
                        // ray direction.
                        off0.Rotate((float)(-di / 2));
                        off1.Rotate((float)(+di / 2));
                        srcp0 = off0.TransformPoint(rotp);
                        srcp1 = off1.TransformPoint(rotp);

                        // Each ray is a closed triangle from the center out to the two tip
                        // corners. The corners are relative to the center, so it is added as their
                        // offset.
                        path.SVGFormattedPath = "M " + PointString(center, new PointF(0.0f, 0.0f)) +
                            "L " + PointString(srcp0, center) +
                            PointString(srcp1, center) +
                            PointString(center, new PointF(0.0f, 0.0f)) + "z ";
                        path.Style = new ShapeNodeStyle(Color.FromArgb((int)(alph * 255 + 0.5), 255, 255, 255),
                                                    Color.Empty, 0.0f);
                        path.DrawTo(corona, null);

                        // Advancing after drawing means the 120 rays cover the full circle exactly
                        // once.
                        rotp = rotation.TransformPoint(rotp);
                    }

                    path.Path = null;

                    // Combines the corona into the ellipse image natively, using channel index 0
                    // of the corona with scale 2.0 and offset 0.0.
                    MaskMultiply(imgLock.Scan0, imgLock.Stride, corona.Scan0, corona.Stride, imgLock.Width, imgLock.Height, 0, 2.0, 0.0);
                }
            }

            // draw star if allowed
            if (centerBurst)
            {
                using (ImageLock star = ImageManager.Instance.GetFilledImageLock(
                    imgLock.Width, imgLock.Height, imgLock.PixelFormat, Color.FromArgb(0, 0, 0, 0)))
                {
                    // The translate, scale, translate sequence is meant to put a star laid out in
                    // unit coordinates at the image center, sized by 2 * radius.
                    Matrix2D m2D = new Matrix2D();
                    m2D.Translate((float)(imgLock.Width / 2.0), (float)(imgLock.Height / 2.0));
                    m2D.Scale((float)(radius * 2), (float)(radius * 2));
                    m2D.Translate(-0.5f, -0.5f);

                    // Eight broad rays at alpha 168 are drawn first, and a 27-point finer burst at
                    // alpha 128 goes on the same layer.
                    StarShape rayStar = new StarShape();
                    rayStar.InnerRadius = 0.03;
                    rayStar.Points = 8.0;
                    rayStar.BaseNode.Visible = true;
                    rayStar.BaseNode.Style = new ShapeNodeStyle(Color.FromArgb(168, 255, 255, 255), Color.Empty, 0.0f);
                    rayStar.BaseNode.DrawTo(star, m2D);

                    StarShape centerStar = new StarShape();
                    centerStar.InnerRadius = 0.06;
                    centerStar.Points = 27.0;
                    centerStar.BaseNode.Visible = true;
                    centerStar.BaseNode.Style = new ShapeNodeStyle(Color.FromArgb(128, 255, 255, 255), Color.Empty, 0.0f);
                    centerStar.BaseNode.DrawTo(star, m2D);

                    // The star layer is added at full weight, so it brightens the ellipse and
                    // corona rather than replacing them.
                    Composite.CompositeOp(imgLock, star, Composite.CompositeMode.Add, 1.0);
                }
            }

            // For radius 76.8 this gives a 5.12 blur on each axis.
            GaussianBlur blur = new GaussianBlur(radius / 15, radius / 15, ColorChannel.All);
            // Pixel units make the blur radius absolute rather than scaled by image size like the
            // other filters' radii.
            blur.DefaultUnitType = FilterUnit.Pixel;
            imgLock = blur.Process(imgLock, pixelAspect);

            return imgLock;
        }

        /// <summary>
        /// Delegate matching Glare_AsyncCore so the job queue can invoke it with the tile
        /// arguments.
        /// </summary>
        private delegate void _Glare_AsyncCore(ImageLock imageSrc, int ix, int iy, int tilesize, 
                    int overlap, ImageLock imageOut, FFTImage glare);
        /// <summary>
        /// Convolves one source tile with the glare by multiplying their spectra. It then writes
        /// the tile back with half the overlap cut from each edge, so neighbouring tiles don't
        /// double their shared margins.
        /// </summary>
        private void Glare_AsyncCore(ImageLock imageSrc, int ix, int iy, int tilesize, int overlap,
                                    ImageLock imageOut, FFTImage glare)
        {
            // The glare spectrum must have the tile's exact size for the multiplication to line
            // up.
            if (glare.Width != tilesize || glare.Height != tilesize)
                throw new ArgumentException("tile size mismatch");

            using (FFTImage fftRegion = new FFTImage())
            {
                fftRegion.SetImage(imageSrc, ix, iy, tilesize, tilesize, false,
                                                this.threshold, this.brilliance, 
                                                FFTImage.ImageType.AllChannels, 0);
                fftRegion.Multiply(glare);
                // With tilesize 512 and overlap 128, 64 pixels are dropped from each side and a
                // 384 x 384 block is written.
                int half_overlap = overlap / 2;
                fftRegion.GetImage(imageOut, ix, iy, half_overlap, half_overlap,
                                                tilesize - overlap, tilesize - overlap, 0);
            }
        }

        /// <summary>
        /// Tile callback for IterateThroughTiles; it only queues work and returns at once, leaving
        /// completion to Glare_ProcessCore.
        /// </summary>
        private void Glare_Core(ImageLock imageSrc, int ix, int iy, int tilesize, int overlap,
                                            params object[] args)
        {
            // args must arrive in the order jobs list, output image, glare spectrum, matching the
            // extra arguments given at the IterateThroughTiles call.
            System.Collections.ArrayList jobs = (System.Collections.ArrayList)args[0];
            ImageLock imageOut = (ImageLock)args[1];
            FFTImage glareTile = (FFTImage)args[2];

            AsyncJobs.Job job = AsyncJobs.Instance.CreateAndQueueJob(new _Glare_AsyncCore(Glare_AsyncCore),
                    imageSrc, ix, iy, tilesize, overlap, imageOut, glareTile);
            jobs.Add(job);
        }

        /// <summary>
        /// Produces the glared image. The desaturated source is the one disposed at the end, and
        /// the caller's lock is only read or cloned.
        /// </summary>
        private ImageLock Glare_ProcessCore(ImageLock imageSrc, double pixelAspect)
        {
            ImageLock dst = null;

            if (effectOnly)
            {
                dst = ImageManager.Instance.GetImageLock(imageSrc.Width, imageSrc.Height, imageSrc.PixelFormat);
                Composite.Fill(dst, Color.FromArgb(0, 0, 0, 0));
            }
            else
                dst = ImageManager.Instance.Clone(imageSrc);

            // Glare is driven by luminance only, so the source is reduced before thresholding.
            Desaturate dsat = new Desaturate(true);
            imageSrc = dsat.Process(imageSrc, pixelAspect);

            // luminance threshold
            ParamLibrary.Gradient gradient = new ParamLibrary.Gradient();
            // Points at 0 and at threshold are both transparent black, so everything up to the
            // threshold contributes nothing.
            gradient.AddGradientPoint(0.0, XmlColorFloat.FromArgb(0, 0, 0, 0));
            gradient.AddGradientPoint(threshold, XmlColorFloat.FromArgb(0, 0, 0, 0));
            // At a threshold of 1.0 or more, no bright ramp is added.
            if (threshold < 1.0)
            {
                // For threshold 0.8 this is 204, so the ramp starts at gray 204 just above the
                // cutoff.
                int brightnessLevel = (int)Math.Round(threshold * 255);
                gradient.AddGradientPoint(threshold + 0.0001,
                                  XmlColorFloat.FromArgb(brightnessLevel, brightnessLevel, brightnessLevel, brightnessLevel));
                // The last point sits just past 1.0 so the ramp reaches white at the top of the
                // range.
                gradient.AddGradientPoint(1.0001, XmlColorFloat.FromArgb(255, 255, 255, 255));
            }
            // A 256-entry table is built and applied in place to the desaturated image.
            ARGBPACKED[] lut = gradient.GetLUT(256);
            LutNative(imageSrc.Scan0, imageSrc.Stride, imageSrc.Width, imageSrc.Height, lut);

            // compute kernel
            double dimension = Math.Max((double)imageSrc.Width * pixelAspect, (double)imageSrc.Height);
            // Aspect-corrected width competes with height, so 1920 x 1080 at aspect 1.0 uses 1920
            // and radius 0.04 gives 76.8 pixels.
            double realk_pixrad = radius * dimension;
            int tilesize = FFTImage.GetBestTileSize(realk_pixrad, imageSrc.Width, imageSrc.Height);
            // Opaque black start, so tiles write the convolved glare into it and unwritten areas
            // add nothing when composited with Add.
            using (ImageLock kernel = ImageManager.Instance.GetFilledImageLock(dst.Width, dst.Height, dst.PixelFormat, Color.FromArgb(255, 0, 0, 0)))
            {
                // The glare shape is rendered at tile size so its spectrum matches each tile's
                // spectrum in Glare_AsyncCore.
                using (ImageLock realGlare = GetGlare(realk_pixrad, tilesize, tilesize, pixelAspect))
                {
                    // execute fft
                    using (FFTImage glareTile = new FFTImage(realGlare, 0, 0, tilesize, tilesize, true,
                                                            FFTImage.ImageType.AllChannels, 0))
                    {

                        // for each tile, execute the glare filter
                        System.Collections.ArrayList jobs = new System.Collections.ArrayList();
                        FFTImage.IterateThroughTiles(imageSrc, realk_pixrad, new FFTImage.TileHandler(Glare_Core),
                                                    jobs, kernel, glareTile);

                        // Every job is awaited before any error is checked, so none still uses
                        // glareTile or kernel when the using blocks dispose them.
                        foreach (AsyncJobs.Job job in jobs)
                        {
                            job.WaitForCompletion();
                        }

                        // Only the first failing job's exception is rethrown.
                        foreach (AsyncJobs.Job job in jobs)
                        {
                            if (job.RuntimeException != null)
                                throw job.RuntimeException;
                        }
                    }

                    // center the psf so users don't just see a black streak when in "show kernel" mode
                    if (showKernel)
                    {
                        // Offset that centers the tile on the output, such as (704, 284) for a 512
                        // tile on 1920 x 1080.
                        Matrix2D pad = new Matrix2D();
                        pad.Translate((dst.Width - realGlare.Width) / 2.0f, (dst.Height - realGlare.Height) / 2.0f);
                        Composite.Draw(kernel, realGlare,
                                    new RectangleF(0.0f, 0.0f, (float)realGlare.Width, (float)realGlare.Height),
                                    pad, System.Drawing.Drawing2D.CompositingMode.SourceOver,
                                        System.Drawing.Drawing2D.InterpolationMode.Bilinear);
                    }
                }

                // The glare is added on top of the copied or blank output, scaled by strength.
                Composite.CompositeOp(dst, kernel, Composite.CompositeMode.Add, strength);
            }

            imageSrc.Dispose();

            return dst;
        }

        #endregion

    }
}
