using System;
using System.Drawing;
using System.Runtime.InteropServices;
using TelveTix.CorePrimitives;
using TelveTix.CoreGraphics.ParamLibrary;

namespace TelveTix.CoreGraphics.FilterLibrary
{
    /// <summary>
    /// StandardFilter which performs Gaussian blur on an ImageLock.
    /// </summary>
    public class GaussianBlur : StandardFilter
    {
        private double maskScale = 1.0;
        private double maskOffset = 0.0;
        
        double dxBlur;
        double dyBlur;

        ColorChannel channel = ColorChannel.All;
        
        Evaluator vhorz = null;
        Evaluator vvert = null;

        /// <summary>
        /// Construct a Gaussian with 0 pixels of blur.
        /// </summary>
        public GaussianBlur()
        {
            // Both constructors must register this callback, or the filter never processes pixels.
            this.InplaceProcessCore += new InplaceProcessCallback(GaussianBlur_InplaceProcessCore);
            // Each instance builds its own map.
            stddevMap = buildMap();
        }

        /// <summary>
        /// Construct this Gaussian blur with the specified amount of blur.
        /// </summary>
        /// <param name="horz">Degrees of blur to apply horizontally, in pixels.</param>
        /// <param name="vert">Degrees of blur to apply vertically, in pixels.</param>
        public GaussianBlur(double horz, double vert, ColorChannel channel)
        {
            this.dxBlur = horz;
            this.dyBlur = vert;
            this.channel = channel;
            this.InplaceProcessCore += new InplaceProcessCallback(GaussianBlur_InplaceProcessCore);
            stddevMap = buildMap();
        }

        /// <summary>
        /// Maps standard deviation (x) to blur radius in pixels (y); PixelDiameterToStdDev reads it
        /// backwards. The y values rise with x, which keeps each radius tied to one deviation, so
        /// new points must keep them rising. Example: a 50-pixel diameter is a radius of 25, which
        /// gives a deviation of 6.
        /// </summary>
        private static Spline buildMap()
        {
            Spline spline = new Spline(Spline.SplineType.CatmullRom);
            spline.AddValue(0.0, 0.5);
            spline.AddValue(0.75, 3);
            spline.AddValue(6, 25);
            spline.AddValue(12, 55);
            spline.AddValue(18, 88);
            spline.AddValue(24, 127);
            spline.AddValue(30, 200);
            spline.AddValue(36, 300);
            spline.AddValue(42, 445);
            spline.AddValue(48, 730);
            spline.AddValue(51, 1200);
            spline.AddValue(54, 3000);
            return spline;
        }

        /// <summary>
        /// Accessor for getting / setting the horizontal blur of this
        /// GaussianBlur.  As should be expected, this is in pixels.
        /// </summary>
        [DisplayAttribute("Horizontal blur",0)]
        [Number(0,1,0,0,100)]
        public double HorizontalBlur 
        
        { 
            get { return dxBlur; } 
            set { dxBlur = value; } 
        }

        /// <summary>
        /// Accessor for getting / setting the vertical blur of this
        /// GaussianBlur.  This is in pixels.
        /// </summary>
		[DisplayAttribute("Vertical blur", 1)]
		[Number(0,1,0,0,100)]
        public double VerticalBlur 
        
        { 
            get { return dyBlur; } 
            set { dyBlur = value; } 
        }

        /// <summary>
        /// Accessor for getting/setting the ColorChannel through which
        /// this blur is applied.  May be all, alpha, red, green, or blue.
        /// </summary>
        [DisplayAttribute("Channel", 2, Tags="Debug")]
        public ColorChannel Channel { get { return channel; } set { channel = value; } }

        /// <summary>
        /// An Evaluator which describes the amount of horizontal blur,
        /// in pixels, to apply to each row of the image.  If present,
        /// the element of this array for a particular row will be 
        /// multiplied by HorizontalBlur.
        /// </summary>
        public Evaluator vHorizontalBlur { get { return vhorz; } set { vhorz = value; } }

        /// <summary>
        /// An Evaluator which describes the amount of vertical blur,
        /// in pixels, to apply to each column of the image.  If present,
        /// the element of this array for a particular row will be 
        /// multiplied by VerticalBlur.
        /// </summary>
        public Evaluator vVerticalBlur { get { return vvert; } set { vvert = value; } }

        /// <summary>
        /// The amount by which to multiply the blur value before applying
        /// it to the specified ColorChannel, if Channel is not All.
        /// This has the effect of using a different amount of
        /// blur for each color channel even when this blur is performed in-place.
        /// </summary>
        public double ChannelBlurScale { get { return maskScale; } set { maskScale = value; } }
        
        /// <summary>
        /// The amount by which at which to add the blur value, after it is scaled
        /// by /ChannelBlurScale/, before using it to apply the blur.
        /// </summary>
        public double ChannelBlurOffset { get { return maskOffset; } set { maskOffset = value; } }
        private bool runtest = false;
        public bool RunTest
        {
            get { return runtest; }
            set { runtest = value; }
        }

        public override string ToString()
        {
            return "Gaussian Blur";
        }

        /// <summary>
        /// NodeModifier, applied by a containing ImageNode, to adjust
        /// the reported bounding box of that node, accounting for the
        /// overall size of the generated mask.
        /// </summary>
        /// <param name="rect"></param>
        /// <param name="pixelAspect"></param>
        /// <returns></returns>
        public override RectangleF ModifyBoundingRect(RectangleF rect, double pixelAspect)
        {
            RectangleF rect2 = rect;

            if (this.Enabled && ExpandBoundingBox)
            {
                double dPixelsHorz = GetPixelValue(this.HorizontalBlur, rect.Width, rect.Height, pixelAspect, false);
                double dPixelsVert = GetPixelValue(this.VerticalBlur, rect.Height, rect.Height, pixelAspect, true);

			// in each direction we need to inflate by half of the requested width. Note that this is actually somewhat
			// conservative, since the HaveSeenZero result will always be saturated at 1. We could do some smarter math
			// to figure out where we would skip to when we're seeing values around zero...
                rect2.Inflate((float)(dPixelsHorz / 2.0 + 6.0), (float)(dPixelsVert / 2.0 + 6.0));
            }

            return Node.MergeBoundingBox(rect, rect2);
        }

        public override bool HasEffect
        {
            get
            {
                // Only the base blur amounts count. Per-row evaluators, channel scale and channel
                // offset cannot make this true while both amounts are zero or negative.
                return this.HorizontalBlur > 0 || this.VerticalBlur > 0;
            }
        }

        /// <summary>
        /// Invoke the native GaussianBlur function.
        /// </summary>
        /// <param name="ptr"></param>
        /// <param name="cbScan"></param>
        /// <param name="cbPixel"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="ptrTemp"></param>
        /// <param name="cbTemp"></param>
        /// <param name="dx"></param>
        /// <param name="dy"></param>
        /// <param name="adx"></param>
        /// <param name="ady"></param>
        /// <returns></returns>
        [DllImport("CoreGraphics.Native.dll", EntryPoint = "GaussianBlur")]        
        static private extern bool GaussianBlurNative(IntPtr ptr, int cbScan, int cbPixel, int width, int height, 
            IntPtr ptrTemp, int cbTemp, double dx, double dy, double[] adx, double[] ady);

        /// <summary>
        /// Blur a channel only, holding the other three channels constant.
        /// </summary>
        /// <param name="ptr"></param>
        /// <param name="cbScan"></param>
        /// <param name="cbPixel"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="ptrTemp"></param>
        /// <param name="cbTemp"></param>
        /// <param name="dx"></param>
        /// <param name="dy"></param>
        /// <param name="dScale"></param>
        /// <param name="dOffset"></param>
        /// <param name="adx"></param>
        /// <param name="ady"></param>
        /// <returns></returns>
        [DllImport("CoreGraphics.Native.dll", EntryPoint = "GaussianBlurMask")]        
        static private extern bool GaussianBlurMaskNative(IntPtr ptr, int cbScan, int cbPixel, int width, int height, 
            IntPtr ptrTemp, int cbTemp, double dx, double dy, 
            double dScale, double dOffset, 
            double[] adx, double[] ady);

        Spline stddevMap;

        /// <summary>
        /// Convert pixel diameter to standard deviation for real.
        /// </summary>
        /// <param name="diameter"></param>
        /// <returns></returns>
        public double PixelDiameterToStdDev(double diameter)
        {
            // The map is keyed by radius, so the diameter is halved first. Example: a 1-pixel
            // diameter gives radius 0.5, the lowest point of the map, which is deviation 0.
            double radius = diameter / 2.0;
            return stddevMap.ReverseLookup(radius);
        }

        /// <summary>
        /// This forms the meat of this filter, performs a very
        /// fast in-place Gaussian blur in which the control of
        /// variance can be adjusted in all four channels through
        /// the use of this filter's ColorChannel ChannelBlurScale
        /// and ChannelBlurOffset parameters.
        /// </summary>
        /// <param name="imageLock"></param>
        /// <param name="pixelAspect"></param>
        private void GaussianBlur_InplaceProcessCore(ImageLock imageLock, double pixelAspect)
        {
            // All channels are blurred together (4 values per pixel), or a single channel is
            // blurred (1 value per pixel).
            int cScale = (this.Channel == ColorChannel.All? 4 : 1);
            // The count is first multiplied out as single values (four per pixel when every
            // channel is blurred), then divided by 4 because each PArgbFloat temp pixel holds four
            // values. Example: a 100x50 image with one channel needs 5000 values, about 1250 temp
            // pixels; with all channels it needs 5000 temp pixels.
            int cbTemp = Macro.alignPow2 ((imageLock.Width * imageLock.Height) * cScale, 4)/4;

            using (ImageLock tempLock = ImageManager.Instance.GetImageLock(cbTemp, 1, PixelFormat.PArgbFloat))
            {
                int cbPixel = 0;

                // Only 8-bit and float premultiplied ARGB are handled. Other formats throw, and
                // the using block still releases the temp lock.
                switch (imageLock.PixelFormat)
                {
                    case PixelFormat.PArgb32bpp: cbPixel = 4; break;
                    case PixelFormat.PArgbFloat: cbPixel = 16; break;
                    default:
                        throw new NotImplementedException("unimplemented GaussianBlur format");
                }

                // One sample per row for horizontal blur (Height samples) and one per column for
                // vertical blur (Width samples). When an Evaluator is null, null is passed to the
                // native call.
                double[] adx = vhorz == null ? null : vhorz.EvaluateRange(0.0, 1.0, imageLock.Height);
                double[] ady = vvert == null ? null : vvert.EvaluateRange(0.0, 1.0, imageLock.Width);

                if (adx != null)
                {   // convert array of horizontal blur sizes into standard deviations
                    for (int i=0; i<adx.Length; i++)
                    {   // convert from pixel diameter at this row into pixel variance (our custom value) times the horizontal blur
                        double ddx = GetPixelValue(adx[i], imageLock.Width, imageLock.Height, pixelAspect, false);
                        adx[i] = PixelDiameterToStdDev(ddx);
                    }
                }

                if (ady != null)
                {   // convert array of vertical blur sizes into standard deviations
                    for (int i=0; i<ady.Length; i++)
                    {   // convert from pixel diameter at this row into pixel variance (our custom value) times the vertical blur
                        double ddy = GetPixelValue(ady[i], imageLock.Width, imageLock.Height, pixelAspect, true);
                        ady[i] = PixelDiameterToStdDev(ddy);                        
                    }
                }

                // convert from normalized 0-1 blur domain to pixel-based height/width
                double dx = PixelDiameterToStdDev(GetPixelValue(this.HorizontalBlur, imageLock.Width, imageLock.Height, pixelAspect, false));
                double dy = PixelDiameterToStdDev(GetPixelValue(this.VerticalBlur, imageLock.Width, imageLock.Height, pixelAspect, true));

                if (this.Channel == ColorChannel.All)
                {   // perform gaussian blur that controls each channel independently,
                    // used to perform convolution with a slope in each cannel.
                    GaussianBlurNative(imageLock.Scan0, imageLock.Stride, cbPixel, imageLock.Width, imageLock.Height, tempLock.Scan0, tempLock.Stride, dx, dy, adx, ady);
                }
                else
                {   // controls lighting only, used to manipulate lighting in mask without affecting alpha channel
                    // The numeric value of Channel is added to Scan0 as a byte offset, so the enum
                    // values must stay equal to each channel's byte position within a pixel.
                    // cbPixel still steps whole pixels.
                    GaussianBlurMaskNative(new IntPtr ((long)imageLock.Scan0 + (long)this.Channel), imageLock.Stride, cbPixel, imageLock.Width, imageLock.Height, 
                        tempLock.Scan0, tempLock.Stride, dx, dy, this.ChannelBlurScale, this.ChannelBlurOffset, adx, ady);
                }
            }
        }
    }
}
