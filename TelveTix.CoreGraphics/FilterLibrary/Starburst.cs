/*
 * Adds star-shaped flares around the brightest parts of an image. Bright areas are isolated with a
 * threshold table, a star kernel is drawn and transformed into the frequency domain once, and the
 * image is cut into overlapping tiles that are each convolved with the kernel by FFT
 * multiplication in queued async jobs. All jobs are awaited before the shared flare image is read,
 * then the flares are screen-blended over either a copy of the source or a transparent image. The
 * source lock passed in, or the blurred or masked image that replaces it, is disposed before the
 * result is returned.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics.FilterLibrary {
  public class Starburst: StandardFilter {
    /// <summary>
    /// transfer bits in a channel to another channel through a lut
    /// </summary>
    [DllImport("CoreGraphics.Native.dll", EntryPoint = "ChannelMapEx")]
    private static extern bool ChannelMapExNative(IntPtr ptrDst, int cbScanDst, IntPtr ptr, int cbScan, int channel, int width, int height, ARGBPACKED[] lut);

    /// <summary>
    /// merge channels for efficiency
    /// </summary>
    [DllImport("CoreGraphics.Native.dll", EntryPoint = "ChannelMergeLut")]
    private static extern bool ChannelMergeLutNative(IntPtr ptr, int cbScan, int channels, int width, int height, ARGBPACKED[] lut);

    /// <summary>
    /// Native routine that remaps every pixel of the buffer in place through a 256-entry table.
    /// </summary>
    [DllImport("CoreGraphics.Native.dll", EntryPoint = "Lut")]
    private static extern bool LutNative(IntPtr ptr, int cbScan, int width, int height, ARGBPACKED[] lut);

    /// <summary>
    /// Native 3x3 blur from the ptr buffer into the ptrDst buffer, leaving the source unchanged.
    /// </summary>
    [DllImport("CoreGraphics.Native.dll", EntryPoint = "Blur3x3")]
    private static extern bool Blur3x3Native(IntPtr ptrDst, int cbScanDst, IntPtr ptr, int cbScan, int width, int height);

    
    /// <summary>
    /// image threshold of flare
    /// </summary>
    double threshold = 0.92;

    /// <summary>
    /// image intensity multiplier before the threshold is applied.
    /// Increasing it makes the flares bigger.
    /// </summary>
    double brilliance = 5.0;
    double strength = 1.0;
    double radius = 0.1;
    /// <summary>
    /// Below 1 the star is narrowed horizontally, above 1 vertically.
    /// </summary>
    double aspect = 1.0;    // 0.5 to 2.0
    double centerburst = 0.5;
    double softedges = 0;
    /// <summary>
    /// Fraction of a full turn; the default 0.125 rotates the star by 45 degrees.
    /// </summary>
    double orientation = 0.125;
    double points = 4.0;
    bool reduceFlicker = false;
    bool effectOnly = false;
    bool showKernel = false;

    public Starburst() {
      this.ProcessCore += new StandardFilter.ProcessCallback(this.Starburst_ProcessCore);
    }

    [Display("Threshold", 0)]
    [Number(0.0, 1.0, 0.92, 0, 100)]
    public double Threshold {
      get { return this.threshold; }
      set { this.threshold = value; }
    }

    [Display("Brilliance", 0)]
    [Number(1.0, 20.0, 5.0, 0, 100)]
    public double Brilliance {
      get { return this.brilliance; }
      set { this.brilliance = value; }
    }

    [Display("Strength", 0)]
    [Number(0.0, 1.0, 1.0, 0, 100)]
    public double Strength {
      get { return this.strength; }
      set { this.strength = value; }
    }

    [Display("Radius", 1)]
    [Number(0.02, 0.3, 0.1, 0, 100)]
    public double Radius {
      get { return this.radius; }
      set { this.radius = value; }
    }

    /// <summary>
    /// Fractional values are rounded when drawn, so 4.6 gives a 5-point star.
    /// </summary>
    [Number(2.0, 6.0, 4.0, 2, 1)]
    [Display("Points", 1)]  // number of rays to render
    public double Points {
      get { return this.points; }
      set { this.points = value; }
    }

    [Display("Center burst", 1)]
    [Number(0.0, 1.0, 0.5, 0, 100)]
    public double CenterBurst {
      get { return this.centerburst; }
      set { this.centerburst = value; }
    }

    [Number(0.5, 2.0, 1.0, 0, 1)]
    [Display("Aspect", 1)]
    public double Aspect {
      get { return this.aspect; }
      set { this.aspect = value; }
    }

    [Display("Orientation", 1)]
    [Number(0, 1.0, 1/8.0, 0, 360)]
    public double Orientation {
      get { return this.orientation; }
      set { this.orientation = value; }
    }

    [Display("Soften edges", 1)]
    [Number(0, 1.0, 0.0, 0, 100)]
    public double SoftEdges {
      get { return this.softedges; }
      set { this.softedges = value; }
    }

    [Display("Reduce flicker", 8)]
    public bool ReduceFlicker {
      get { return this.reduceFlicker; }
      set { this.reduceFlicker = value; }
    }

    [Display("Effect only", 8)]
    public bool EffectOnly {
      get { return this.effectOnly; }
      set { this.effectOnly = value; }
    }

    [Display("Show Kernel", 8, Tags = "debug")]
    public bool ShowKernel {
      get { return this.showKernel; }
      set { this.showKernel = value; }
    }

    public override string ToString() {
      return "Starburst";
    }

    /// <summary>
    /// Generate an extremely bright star that approximates our desired flare imagery
    /// </summary>
    /// <param name="radius">flare radius fraction of half image diagonal</param>
    /// <param name="width">desired output width</param>
    /// <param name="height">desired output height</param>
    /// <param name="pixelAspect">pixel aspect for scaling</param>
    private ImageLock GetStarburst(double radius, int width, int height, double pixelAspect) {
      // Returns a new transparent image holding the flare kernel: the main star in half-alpha
      // grey, plus two centre bursts added over it when CenterBurst is above zero.
      ImageLock imageStar = ImageManager.Instance.GetFilledImageLock(width, height, PixelFormat.PArgb32bpp, System.Drawing.Color.FromArgb(0, 0, 0, 0));
      StarShape ss = new StarShape();
      ss.Points = (int)(this.points + 0.5);
      ss.InnerRadius = 0.75 / radius;   // corresponds to displayed flare size
      ss.BaseNode.Visible = true;
      ss.BaseNode.Style = new TelveTix.CoreGraphics.NodeLibrary.ShapeNodeStyle(
        System.Drawing.Color.FromArgb(128, 128, 128, 128),
        System.Drawing.Color.Empty, 0);

      Matrix2D m = new Matrix2D();
      // Places the star at the image centre, undoes the pixel aspect horizontally, then turns it
      // by Orientation times 360 degrees.
      m.Translate((float)(width/ 2.0), (float)(height / 2.0));
      m.Scale((float)(1.0 / pixelAspect), 1.0f);
      m.Rotate((float)this.orientation * 360.0f);
      double xscale = 1.0;
      double yscale = 1.0;
      // 0.5-2.0 aspect
      if (this.aspect < 1) {
        // For aspect below 1 this reduces to xscale = aspect, e.g. 0.5 halves the width; otherwise
        // yscale = 1/aspect, so 2.0 halves the height.
        xscale = xscale / (1/this.aspect);
      } else {
        yscale = yscale / this.aspect;
      }
      // The clone keeps centre, aspect correction and rotation without the size scale, so each
      // burst below can be sized from the same placement.
      Matrix2D m1 = m.Clone();
      m.Scale((float)(radius * 2.0 * xscale), (float)(radius * 2.0 * yscale));
      m.Translate(-0.5f, -0.5f);

      ss.BaseNode.DrawTo(imageStar, m);

      // Each table row gives radius fraction, variance, intensity, random seed and point count of
      // one burst; the fixed seeds give the same burst shape on every call.
      if (this.centerburst > 0) { // centerburst is red and blue in sharpness terms
        double[,] burstpoints = {
                                  { 0.20, 0.30, 0.25, 43341, 8 }, // red worthless
                                  { 0.40, 0.750, 0.20, 12345, 27}  //blue a bit wider
                                };
        for (int i = 0; i < 2; i++) {
          double burstradius = burstpoints[i, 0];
          double burstsharpness = burstpoints[i, 1];
          double burstintensity = burstpoints[i, 2];
          int burstrandseed = (int)Math.Round(burstpoints[i, 3]);
          int burstpointcount = (int)Math.Round(burstpoints[i, 4]);
          using (ImageLock imageBurst = ImageManager.Instance.GetFilledImageLock(imageStar.Width, imageStar.Height, imageStar.PixelFormat, System.Drawing.Color.FromArgb(0, 0, 0, 0))) {
            Matrix2D m2 = m1.Clone();
            m2.Scale((float)(radius * 2.0 * xscale * burstradius), (float)(radius * 2.0 * yscale * burstradius));
            m2.Translate(-0.5f, -0.5f);
            StarShape ssBurst = new StarShape();
            // Scales the main star's inner radius value by 2 / burstradius for the smaller burst
            // shape.
            ssBurst.InnerRadius = ss.InnerRadius / burstradius * 2;
            ssBurst.Points = burstpointcount;
            ssBurst.Variance = burstsharpness;
            ssBurst.RandSeed = burstrandseed;
            ssBurst.BaseNode.Visible = true;
            ssBurst.BaseNode.Style = new TelveTix.CoreGraphics.NodeLibrary.ShapeNodeStyle(
              System.Drawing.Color.FromArgb(255, 255, 255, 255),
                        System.Drawing.Color.Empty, 0);
            ssBurst.BaseNode.DrawTo(imageBurst, m2);
            // The white burst is added with weight intensity * CenterBurst, e.g. 0.25 * 0.5 =
            // 0.125 for the first row at the default setting.
            Composite.CompositeOp(imageStar, imageBurst, Composite.CompositeMode.Add, burstintensity * this.centerburst);
          }
        }
      }
      return imageStar;
    }


    private delegate void _Starburst_AsyncCore(ImageLock imageSrc, int ix, int iy, int tilesize, int overlap, ImageLock imageOut, FFTImage starburst);


    /// <summary>
    /// Convolves one tile: it loads the thresholded tile with brilliance applied and channels
    /// merged, multiplies it by the kernel spectrum, and writes the interior back to imageOut.
    /// </summary>
    private void Starburst_AsyncCore(ImageLock imageSrc, int ix, int iy, int tilesize, int overlap, ImageLock imageOut, FFTImage starburst) {
      // The kernel spectrum and the tile must be the same square size for the element-wise
      // multiply.
      if (starburst.Width != tilesize || starburst.Height != tilesize) { throw new ArgumentException("tile size mismatch"); }
      using (FFTImage bits = new FFTImage()) {
        bits.SetImage(imageSrc, ix, iy, tilesize, tilesize, false, threshold, brilliance, FFTImage.ImageType.MergedChannels, 0);
        bits.Multiply(starburst);
        int overlap2 = overlap/2;
        // Writes at overlap/2 inside the tile and tilesize - overlap across, so with a 512 tile
        // and 128 overlap it starts 64 pixels in and writes 384 pixels.
        bits.GetImage(imageOut, ix, iy, overlap2, overlap2, tilesize - overlap, tilesize - overlap, 0);
      }
    }

    /// <summary>
    /// Tile callback for IterateThroughTiles; args must arrive in the order jobs list, flare output
    /// image, kernel spectrum, as passed at the call site.
    /// </summary>
    private void Starburst_Core(ImageLock imageSrc, int ix, int iy, int tilesize, int overlap, params object[] args) {
      ArrayList jobs = (ArrayList)args[0];
      ImageLock imageOut = (ImageLock)args[1];
      FFTImage starburst = (FFTImage)args[2];
      
      // Only queues the tile; the caller waits for the whole list before any result is used.
      AsyncJobs.Job j = AsyncJobs.Instance.CreateAndQueueJob(new _Starburst_AsyncCore(Starburst_AsyncCore), new object[] { imageSrc, ix, iy, tilesize, overlap, imageOut, starburst});
      jobs.Add(j);
    }

    /// <summary>
    /// Process a front/back band optimized convolution
    /// </summary>
    private ImageLock Starburst_ProcessCore(ImageLock imageSrc, double pixelAspect) {
      // EffectOnly starts from a transparent image so only the flares remain; otherwise the flares
      // go over a copy of the source.
      ImageLock imageOut = null;
      if (this.effectOnly) {
        imageOut = ImageManager.Instance.GetImageLock(imageSrc.Width, imageSrc.Height, imageSrc.PixelFormat);
        Composite.Fill(imageOut, System.Drawing.Color.FromArgb(0, 0, 0, 0));
      } else {
        imageOut = ImageManager.Instance.Clone(imageSrc);
      }

      // Fades the image borders so edge pixels do not produce flares.
      if (softedges > 0) {
        RectangleMask rm = new RectangleMask();
        // default values assume 512x288 ; blur of 0 looks sharp, 1 looks diffused
        rm.Blur = 0.5 * softedges;
        rm.CornerRadius = 0.2 * softedges;
        double yDim = 1 - 0.1 * softedges;
        //y is smallest
        if (imageSrc.Width > imageSrc.Height) {
          rm.Width = yDim;
          // Makes the inset equal in pixels on both axes: with softedges 1 on 1920x1080, width is
          // 0.9 (192 px) and height 1 - 1920*0.1/1080 ≈ 0.822, also about 192 px.
          rm.Height = 1 - imageSrc.Width * (1 - yDim) / imageSrc.Height;
        } else {
          rm.Height = yDim;
          rm.Width = 1 - imageSrc.Height * (1 - yDim) / imageSrc.Width;
        }
        imageSrc = rm.Process(imageSrc, pixelAspect);
      }

      if (reduceFlicker) { //create temporary output scratch image
        // The blurred copy replaces imageSrc and the unblurred lock is disposed right away.
        ImageLock imageOut2 = ImageManager.Instance.GetImageLock(imageSrc.Width, imageSrc.Height, imageSrc.PixelFormat);
        Blur3x3Native(imageOut2.Scan0, imageOut2.Stride, imageSrc.Scan0, imageSrc.Stride, imageSrc.Width, imageSrc.Height);
        imageSrc.Dispose();
        imageSrc = imageOut2;
      }

      // create threshold lut
      TelveTix.CoreGraphics.ParamLibrary.Gradient g = new TelveTix.CoreGraphics.ParamLibrary.Gradient();
      g.AddGradientPoint(0, TelveTix.CoreGraphics.XmlColorFloat.FromArgb(0, 0, 0, 0));
      if (this.threshold > 0) { 
        g.AddGradientPoint(this.threshold, TelveTix.CoreGraphics.XmlColorFloat.FromArgb(0, 0, 0, 0));
      }
      if (this.threshold < 1) {
        // With the default 0.92 the ramp starts at round(234.6) = 235; at Threshold 1 no ramp is
        // added, so every value maps to black.
        int ithreshold = (int)Math.Round(this.threshold * 255.0);
        g.AddGradientPoint(this.threshold + 0.0001, TelveTix.CoreGraphics.XmlColorFloat.FromArgb((ithreshold),(ithreshold),(ithreshold),(ithreshold)));
        g.AddGradientPoint(1.0002, TelveTix.CoreGraphics.XmlColorFloat.FromArgb(255, 255, 255, 255));
      }
      ARGBPACKED[] lut = g.GetLUT(256);
      LutNative(imageSrc.Scan0, imageSrc.Stride, imageSrc.Width, imageSrc.Height, lut);

      //create "max" dimension image
      double maximageDim = Macro.max((double)imageSrc.Width * pixelAspect, (double)imageSrc.Height);
      double absoluteradius = this.radius * maximageDim;
      int tilesize = FFTImage.GetBestTileSize(absoluteradius, imageSrc.Width, imageSrc.Height);
      // Filled with opaque black, which leaves the image unchanged in the final Screen blend
      // wherever no flare lands.
      using (ImageLock imageOutc = ImageManager.Instance.GetFilledImageLock(imageOut.Width, imageOut.Height, imageOut.PixelFormat, System.Drawing.Color.FromArgb(255, 0, 0, 0))) {
        using (ImageLock imageStar = GetStarburst(absoluteradius, tilesize, tilesize, pixelAspect)) {
          // The kernel is transformed once and shared by all tile jobs.
          using (FFTImage starburst = new FFTImage(imageStar, 0, 0, tilesize, tilesize, true, FFTImage.ImageType.SingleChannel, 0)) {
            ArrayList jobs = new ArrayList();
            FFTImage.IterateThroughTiles(imageSrc, absoluteradius, new FFTImage.TileHandler(this.Starburst_Core), jobs, imageOutc, starburst);
            // Every job is awaited before any exception is rethrown, so no job still writes into
            // imageOutc or reads the kernel when they are disposed.
            foreach (AsyncJobs.Job j in jobs) {
              j.WaitForCompletion();
            }
            foreach (AsyncJobs.Job j in jobs) {
              if (j.RuntimeException != null) {
                throw j.RuntimeException;
              }
            }
          }
          if (this.showKernel) {
            Matrix2D m = new Matrix2D();
            // Debug view that draws the kernel centred over the flare image.
            m.Translate((float)(imageOutc.Width - imageStar.Width) / 2, (float)(imageOutc.Height - imageStar.Height) / 2);
            Composite.Draw(imageOutc, imageStar, new System.Drawing.RectangleF(0, 0, imageStar.Width, imageStar.Height), m, System.Drawing.Drawing2D.CompositingMode.SourceOver, System.Drawing.Drawing2D.InterpolationMode.Bilinear);
          }
        }
        // Screen blend weighted by Strength lightens the base image where flares are present.
        Composite.CompositeOp(imageOut, imageOutc, Composite.CompositeMode.Screen, this.strength);
      }
      // Releases the thresholded working image, which is the caller's lock or the image that
      // replaced it.
      imageSrc.Dispose();
     

      return imageOut;
    }
  }
}
