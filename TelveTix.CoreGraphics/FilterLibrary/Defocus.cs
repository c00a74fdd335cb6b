/*
 * Applies a lens blur by convolving the image with an iris-shaped kernel in the frequency domain,
 * tile by tile. Defocus_ProcessCore, hooked to ProcessCore in the constructor, derives the blur
 * radius in pixels, draws the iris with GetIris at tile size, and transforms it once.
 * FFTImage.IterateThroughTiles then calls Defocus_Core per tile, which queues Defocus_AsyncCore as
 * a job that multiplies the tile's spectrum by the iris and writes into the shared result. All
 * jobs are awaited before a failure is rethrown or the debug overlays are drawn. The input image
 * is disposed unless it is returned unchanged.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using TelveTix.CorePrimitives;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.NodeLibrary;
using TelveTix.CoreGraphics.ParamLibrary;

namespace TelveTix.CoreGraphics.FilterLibrary
{
    /// <summary>
    /// Standard optical lens blur filter
    /// </summary>
    public class Defocus : StandardFilter
    {
        #region Filter effect Implementation

        ///<summary> Initial constructor </summary>
        public Defocus()
        {
            // Processing runs through this callback, which reads the fields below each time it
            // runs.
            this.ProcessCore += new ProcessCallback(Defocus_ProcessCore);
        }

        ///<summary> Iris shape enumeration </summary>
        public enum IrisShape : int
        {
            /// <summary>
            /// Polygon values equal their side counts because GetIris passes the value as the
            /// StarShape point count; Circle is 0 and is handled separately.
            /// </summary>
            Circle = 0, Pentagon = 5, Hexagon = 6, Heptagon = 7,
            Octagon = 8
        }

#region Effect Shader Parameters

        ///<summary> Radius of effect</summary>
        [Number(0, 0.1, 0.02, 0, 100), DisplayAttribute("Radius", 0)]
        public double ApertureRadius { get { return apertureRadius; } set { apertureRadius = value; } }

        ///<summary> Geometrical shape of iris</summary>
        [DisplayAttribute("Iris shape", 0)]
        public IrisShape Iris { get { return irisShape; } set { irisShape = value; } }

        ///<summary> Orientation of image content in degrees</summary>
        [Display("Orientation", 0), Number(0, 360, 0, 0, 1)]
        public double Orientation { get { return orientation; } set { orientation = value; } }

        ///<summary> Controls convexity/concavity of iris</summary>
        [Number(-1, 1, 0, 0, 100), Display("Disc curvature", 0)]
        public double Curvature { get { return curvature; } set { curvature = value; } }

        ///<summary> Threshold for application of blooms</summary>
        [Display("Bloom threshold", 0), Number(0.5, 1, 1, 0, 100)]
        public double BloomThreshold { get { return bloomThreshold; } set { bloomThreshold = value; } }

        ///<summary> Intensity of blooms</summary>
        [Display("Bloom strength", 0), Number(1, 50, 2, 0, 1)]
        public double BloomStrength { get { return bloomStrength; } set { bloomStrength = value; } }

        ///<summary> Reduce flicker between frames </summary>
        [Display("Reduce flicker", 8)]
        public bool ReduceFlicker { get { return reduceFlicker; } set { reduceFlicker = value; } }

        ///<summary> Tile overlay </summary>
        [Display("Tile Overlay", 0, Tags = "Debug")]
        public bool TileOverlay { get { return tileoverlay; } set { tileoverlay = value; } }

        ///<summary> Kernel overlay </summary>
        [Display("Kernel Overlay", 0, Tags = "Debug")]
        public bool KernelOverlay { get { return kerneloverlay; } set { kerneloverlay = value; } }
		    #endregion

        public override string ToString() { return "Defocus"; }

        /// <summary>
        /// A fraction of the larger image dimension: 0.02 on a 1920 × 1080 image at pixel aspect 1
        /// gives a radius of 38.4 pixels.
        /// </summary>
        private double apertureRadius = 0.02;
        private double curvature;
        private IrisShape irisShape;
        private double orientation;
        private double bloomThreshold = 0.99;
        private double bloomStrength = 2.0;
        /// <summary>
        /// When set, the source is blurred 3 × 3 before convolution.
        /// </summary>
        private bool reduceFlicker;
        private bool tileoverlay;
        private bool kerneloverlay;
        #endregion

        // Create an image for the iris shape
        private ImageLock GetIris(double radius, int width, int height, double pixelAspect)
        {
            /* construct the iris */
            ImageLock imageLockResult = ImageManager.Instance.GetFilledImageLock(width, height, PixelFormat.PArgb32bpp, Color.FromArgb(0, 0, 0, 0));
            // On any failure the result is disposed before rethrowing, so a partly drawn iris is
            // not returned.
            try
            {
                RadialGradientNode nodeAperture = new RadialGradientNode("gradient", 0.5f, 0.5f, 0.5f, 0.0f, 0.0f);
                nodeAperture.Visible = true;
                nodeAperture.CoordinateSpaceUnits = Node.CoordinateSpace.NormalizedBoundingBox;

                // configure iris profile
                Curve curve = new Curve();

                // Curvature sets the profile's start value, y0 = 1 + curvature × y1, with a larger
                // factor for negative curvature. Curvature 1 gives 1.25, 0 gives 1 and -1 gives
                // 0.6; the end value is 1.
                double y1 = (curvature < 0.0 ? 0.4 : 0.25);
                double y0 = 1.0 + this.curvature * y1;

                curve.AddValue(0.0, new BezierValue(y0, 0.0, 0.0));
                curve.AddValue(1.0, new BezierValue(1.0, -(1.0 - y0), 0.0));

                // The curve becomes 255 gradient stops from 0 to 1. Each value is scaled by 200,
                // rounded and clamped to 0..255, so 1.25 becomes 250 and 0.6 becomes 120. The same
                // gray also serves as alpha.
                for (int i = 0; i < 255; i++)
                {
                    double x = i / 254.0;
                    double y = curve.Evaluate(x);

                    int gray = Macro.bound((int) Math.Round(y * 200.0), 0, 255);

                    nodeAperture.Stops.Add(new GradientStop((float) x, XmlColor.FromArgb(gray, gray, gray, gray)));
                }

                // Aspects above 1 narrow x (2.0 halves the width), aspects below 1 flatten y (0.5
                // halves the height), and values within 0.001 of 1 change nothing.
                double xcorrect = 1.0;
                double ycorrect = 1.0;

                // correct pixel aspect ratio
                if (!Macro.IsWithinEpsilon(pixelAspect, 1.0, 0.001))
                {
                    if (pixelAspect > 1.0)
                    {
                        xcorrect /= pixelAspect;
                    }
                    else
                    {
                        ycorrect *= pixelAspect;
                    }
                }

                Matrix2D matrix = new Matrix2D();

                // The final -0.5 shift centres the unit shape, 0..1 on both axes, on its middle,
                // the scale makes its size the diameter, radius × 2, and this first translation
                // targets the image centre.
                matrix.Translate((float) (width / 2.0),
                                 (float) (height / 2.0));

                matrix.Rotate((float)orientation);

                // "radius" is in half-width format
                matrix.Scale((float) (radius * 2.0 * xcorrect),
                             (float) (radius * 2.0 * ycorrect));

                matrix.Translate(-0.5f, -0.5f);

                ShapeNode nodeShape = null;

                switch (Iris)
                {
                    // Circle draws an ellipse in the unit square. Every other value, including
                    // ones outside the enum, becomes a polygon with (int)Iris points.
                    case IrisShape.Circle:
                        EllipseNode nodeEllipse = new EllipseNode();
                        nodeEllipse.RectangleF = new RectangleF(0, 0, 1, 1);
                        nodeShape = nodeEllipse;
                        break;
                    case IrisShape.Pentagon:
                    case IrisShape.Hexagon:
                    case IrisShape.Heptagon:
                    case IrisShape.Octagon:
                    default:
                        StarShape starShape = new StarShape();
                        starShape.PolygonMode = true;
                        starShape.Points = (int) Iris;
                        nodeShape = starShape.BaseNode;
                        break;
                }

                nodeShape.Visible = true;
                nodeShape.Add(nodeAperture);
                // The fill references the gradient node added as a child, by the name given in its
                // constructor.
                nodeShape.Style._fillString = "url(#gradient)";
                nodeShape.DrawTo(imageLockResult, matrix);
            }
            catch (Exception e)
            {
                imageLockResult.Dispose();
                throw e;
            }

            return imageLockResult;
        }

        /// <summary> Handler called by FFT asynchronous callback </summary>
        delegate void _Defocus_AsyncCore(ImageLock imageSrc, int ix, int iy, int tilesize, int overlap, ImageLock imageOut, FFTImage iris);

        private void Defocus_AsyncCore(ImageLock imageSrc, int ix, int iy, int tilesize, int overlap, ImageLock imageOut, FFTImage iris)
        {
            // The iris spectrum must be tile-sized because it is multiplied point by point with
            // each tile's spectrum.
            if (iris.Width != tilesize || iris.Height != tilesize)
            {
                throw new ArgumentException("tile size mismatch");
            }

            using (FFTImage fftSrc = new FFTImage())
            {
                // Multiplying spectra convolves the tile with the iris; bloomThreshold and
                // bloomStrength are applied when the tile is loaded.
                fftSrc.SetImage(imageSrc, ix, iy, tilesize, tilesize, false, bloomThreshold, bloomStrength, FFTImage.ImageType.MergedChannels, 0);
                fftSrc.Multiply(iris);

                // Only the inner (tilesize − overlap) square, starting overlap / 2 in from the
                // tile edge, is written out. Tilesize 256 with overlap 64 gives 192 × 192 starting
                // 32 in. The border is dropped because frequency-domain convolution wraps around
                // there.
                int offset = overlap / 2;
                fftSrc.GetImage(imageOut, ix, iy, offset, offset, tilesize - overlap, tilesize - overlap, 0);
            }
        }

        /// <summary> Handler called as part of tile iterator </summary>
        private void Defocus_Core(ImageLock imageSrc, int ix, int iy, int tilesize, int overlap, params object[] args)
        {
            // The args arrive in the order ProcessCore passes them to IterateThroughTiles: job
            // list, result image, iris spectrum.
            ArrayList listJobs = (ArrayList) args[0];
            ImageLock imageOut = (ImageLock) args[1];
            FFTImage iris = (FFTImage) args[2];

            // The tile is queued, not processed here. Every job shares the same result image and
            // iris, and the list lets ProcessCore wait for all of them.
            AsyncJobs.Job job = AsyncJobs.Instance.CreateAndQueueJob(
                new _Defocus_AsyncCore(Defocus_AsyncCore),
                imageSrc, ix, iy, tilesize, overlap, imageOut, iris);

            listJobs.Add(job);
        }

        /// <summary> Handler called as part of tile iterator </summary>
        private void Defocus_TileOverlay(ImageLock imageSrc, int ix, int iy, int tilesize, int overlap, params object[] args)
        {
            RectangleNode nodeRect = new RectangleNode();

            nodeRect.Visible = true;
            // Debug aid that outlines each tile's full square, overlap included, directly on the
            // result image.
            nodeRect.RectangleF = new RectangleF(ix, iy, tilesize, tilesize);
            nodeRect.Style = new ShapeNodeStyle(Color.FromArgb(0, 128, 64, 64), Color.FromArgb(128, 128, 128, 255), 2f);

            ImageLock imageOut = (ImageLock) args[0];

            nodeRect.DrawTo(imageOut, null);
        }

        [DllImport("CoreGraphics.Native.dll", EntryPoint = "Blur3x3")]
        private extern static bool Blur3x3Native(IntPtr ptrDst, int cbScanDst, IntPtr ptr, int cbScan, int width, int height);

        /// <summary> Defocus process callback </summary>
        private ImageLock Defocus_ProcessCore(ImageLock imageSrc, double pixelAspect)
        {
            // Width is scaled by pixel aspect before the larger dimension is taken: 1920 × 1080 at
            // aspect 1 with an aperture of 0.02 gives 38.4.
            double max_dimension = Macro.max(imageSrc.Width * pixelAspect, (double) imageSrc.Height);
            double radius = (apertureRadius * max_dimension);

            /* optimization: if radius is very small, no effect */
            if (radius < 0.5)
            {
                // The input is returned as the result, so it is not disposed on this path.
                return imageSrc;
            }

            int tilesize = FFTImage.GetBestTileSize(radius, imageSrc.Width, imageSrc.Height);

            /* allocate destination buffer */
            ImageLock imageLockResult = ImageManager.Instance.GetImageLock(imageSrc.Width, imageSrc.Height, imageSrc.PixelFormat);

            try
            {
                // The iris is drawn and transformed at tile size so its spectrum matches every
                // tile's.
                using (ImageLock imageIris = GetIris(radius, tilesize, tilesize, pixelAspect))
                {
                    using (FFTImage fftIris = new FFTImage(imageIris, 0, 0, tilesize, tilesize, true, FFTImage.ImageType.SingleChannel, 0))
                    {
                        /* Initiate tile iterator to perform convolution */
                        ArrayList listAsyncJobs = new ArrayList();

                        // The blurred copy replaces the source and the original is disposed at
                        // once; the finally below then disposes the blurred copy.
                        if (this.reduceFlicker)
                        {
                            ImageLock imageLockDst = ImageManager.Instance.GetImageLock(imageSrc.Width, imageSrc.Height, imageSrc.PixelFormat);
                            Blur3x3Native(imageLockDst.Scan0, imageLockDst.Stride, imageSrc.Scan0, imageSrc.Stride, imageSrc.Width, imageSrc.Height);
                            imageSrc.Dispose();
                            imageSrc = imageLockDst;
                        }

                        // Jobs run asynchronously. The waiting below happens inside the using
                        // blocks so that fftIris, which every job reads, is not disposed while
                        // they run.
                        FFTImage.IterateThroughTiles(imageSrc, radius, new FFTImage.TileHandler(Defocus_Core), listAsyncJobs, imageLockResult, fftIris);

                        /* Wait for asynchronous jobs for complete */
                        foreach (AsyncJobs.Job job in listAsyncJobs)
                        {
                            job.WaitForCompletion();
                        }

                        foreach (AsyncJobs.Job job in listAsyncJobs)
                        {
                            // Once every job has finished, the first one in queue order that
                            // recorded an exception is rethrown.
                            if (job.RuntimeException != null)
                            {
                                /* Job did not complete success */
                                throw job.RuntimeException;
                            }
                        }
                    }

                    /* debugging: draw tile overlay */
                    if (this.tileoverlay)
                    {
                        // Overlays run after all jobs have finished, so they draw on top of the
                        // complete result.
                        FFTImage.IterateThroughTiles(imageSrc, radius, new FFTImage.TileHandler(Defocus_TileOverlay), imageLockResult);
                    }

                    /* debugging: draw kernel overlay */
                    if (this.kerneloverlay)
                    {
                        // Copies the iris image to the result's top-left with SourceCopy,
                        // replacing those pixels.
                        Composite.Draw(imageLockResult, imageIris, new RectangleF(0, 0, imageIris.Width, imageIris.Height), new Matrix2D(), System.Drawing.Drawing2D.CompositingMode.SourceCopy, System.Drawing.Drawing2D.InterpolationMode.Bilinear);
                    }
                }
            }
            catch (Exception exc)
            {
                // On failure the result is disposed. The finally disposes imageSrc in every case,
                // whichever image it refers to after the flicker step.
                imageLockResult.Dispose();
                throw exc;
            }
            finally
            {
                imageSrc.Dispose();
            }

            return imageLockResult;
        }
    }
}
