/*
 * Builds a streaked glint over an image's bright areas. The source may first be masked, then it is
 * desaturated into a luma mask, optionally pre-blurred, and cut by a threshold LUT so only bright
 * pixels remain. Each streak is directionally blurred into its own channel of that working image.
 * A color LUT is built by sweeping hue in Lch space, and every streak channel is mapped through it
 * and screen-composited onto a copy of the source or onto an empty transparent canvas. The
 * SimpleMask mode decides whether masking happens before desaturation, after it, or instead of the
 * whole effect.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

using TelveTix.CorePrimitives;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.ParamLibrary;

namespace TelveTix.CoreGraphics.FilterLibrary
{
    public class Glint : StandardFilter
    {
        [DllImport("CoreGraphics.Native.dll", EntryPoint = "ChannelMapEx")]
        static extern bool ChannelMapExNative(
	        IntPtr ptrDst,
	        int cbScanDst,
	        IntPtr ptr,
	        int cbScan,
            int channel,
	        int width,
	        int height,
            ARGBPACKED[] lut
            );

        [DllImport("CoreGraphics.Native.dll", EntryPoint = "ChannelMergeLut")]
        static extern bool ChannelMergeLutNative(
	        IntPtr ptr,
	        int cbScan,
            int channels,
	        int width,
	        int height,
            ARGBPACKED[] lut
            );

        [DllImport("CoreGraphics.Native.dll", EntryPoint = "Lut")]
        static extern bool LutNative(
	        IntPtr ptr,
	        int cbScan,
	        int width,
	        int height,
            ARGBPACKED[] lut
            );

        [DllImport("CoreGraphics.Native.dll", EntryPoint = "Blur3x3")]
        static extern bool Blur3x3Native(
            IntPtr ptrDst,
            int cbScanDst,
            IntPtr ptr, 
            int cbScan,
            int width,
            int height
            );

        // Parameters
        private double threshold = 0.75;
                
        [Display("Threshold", 0, Category = "Effect")]
        [Number(0, 1, 0.75, 0, 100)]
        public double Threshold
        {
            get { return threshold; }
            set { threshold = value; }
        }

        private double boost = 0;
        
        [Display("Boost", 0, Category = "Effect")]
        [Number(-1, 1, 0, 0, 100, NumberAttribute.NumericCategory.Generic)]
        public double Boost
        {
            get { return boost; }
            set { boost = value; }
        }

        /// <summary>
        /// Asymmetric gain for Boost: positive values are doubled and negative ones used as is.
        /// Boost 0.5 gives a blur scale of 2.0, while Boost -0.5 gives 0.5.
        /// </summary>
        private double boostUpperScale = 2;
        private double boostLowerScale = 1;

        private double dxRadius=0.25;
        
        [Display("Horizontal radius", 1, Category = "Effect")]
        [Number(0, 1, 0.25, 0, 100)]
        public double HorizontalRadius
        {
            get { return dxRadius; }
            set { dxRadius = value; }
        }

        private double dyRadius=0.25;
        
        [Number(0, 1, 0.25, 0, 100)]
        [Display("Vertical radius", 2, Category = "Effect")]
        public double VerticalRadius
        {
            get { return dyRadius; }
            set { dyRadius = value; }
        }

        /// <summary>
        /// Rounded to a whole number of beams in Glint_ProcessCore, and the beams are spread evenly
        /// over 180 degrees.
        /// </summary>
        private double streaks=3;

        [Display("Hue", 3, Category = "Effect")]
        [Number(0, 360, 0, 0, 1, NumberAttribute.NumericCategory.Angle)]
        public double Hue
        {
            get { return hue; }
            set { hue = value; }
        }

        private double hue = 45;
        private double hueSweep = 180;

        [Number(-240,240,0,0,1,NumberAttribute.NumericCategory.Generic)]
        [Display("Hue sweep",4,Category="Effect")]
        public double HueSweep
        {
            get { return hueSweep; }
            set { hueSweep = value; }
        }
        
        private double saturation=0.6;
        
        [Display("Saturation", 5, Category = "Effect")]
        [Number(0, 1, 0.6, 0, 100)]
        public double Saturation
        {
            get { return saturation; }
            set { saturation = value; }
        }

        private double rotation = 0;

        [Display("Orientation", 6, Category = "Effect")]
        [Number(0, 360, 0, 0, 1)]
        public double Rotation
        {
            get { return rotation; }
            set { rotation = value; }
        }

        [Number(0,4,2,1,1,DecimalDigits=0)]
        [Display("Streaks",7,Category="Effect")]
        public double Streaks
        {
            get { return streaks; }
            set { streaks = value; }
        }
        
        private bool effectOnly = false;

        [Display("Reduce flicker", 9, Category = "Effect")]
        public bool ReduceFlicker
        {
            get { return reduceFlicker; }
            set { reduceFlicker = value; }
        }

        private bool reduceFlicker = false;

        [Display("Effect Only", 8, Category = "Effect")]
        public bool EffectOnly
        {
            get { return effectOnly; }
            set { effectOnly = value; }
        }

        private SimpleMask mask = new SimpleMask();

        [Display("", 9, Category = "Mask")]
        public SimpleMask Mask
        {
            get { return mask; }
            set { mask = value; }
        }

        public Glint()
        {
            this.ProcessCore += new StandardFilter.ProcessCallback(Glint_ProcessCore);
        }

        public override string ToString()
        {
            return "Glint";
        }

        private ImageLock Glint_ProcessCore(ImageLock imageSrc, double pixelAspect)
        {
            ImageLock view = null;

            // MaskOnly returns the masked source directly and skips the whole effect.
            if (this.mask.Mode == SimpleMask.MaskMode.MaskOnly)
            {
                imageSrc = this.mask.Process(imageSrc, pixelAspect);
                return imageSrc;
            }

            if (this.mask.Mode == SimpleMask.MaskMode.Source)
            {
                imageSrc = this.mask.Process(imageSrc, pixelAspect);
            }
            
            // This is the canvas that receives the screened streaks: an empty transparent image
            // when only the effect is wanted, otherwise a clone of the possibly masked source.
            if (effectOnly)
            {
                view = ImageManager.Instance.GetImageLock(imageSrc.Width, imageSrc.Height, imageSrc.PixelFormat);
                Composite.Fill(view, System.Drawing.Color.FromArgb(0, 0, 0, 0));
            }
            else
            {
                view = ImageManager.Instance.Clone(imageSrc);
            }

            // Blur down the bright areas along each streak direction
            DirectionalBlur dirBlur = new DirectionalBlur();
            Desaturate desaturate = new Desaturate();

            // Rounds half up: 2.5 streaks gives (int)3.0 = 3 beams, and 2.4 gives 2.
            int beamCount = (int)(this.streaks+0.5);
            desaturate.GenerateLumaMask = true;

            // From here imageSrc holds the luma image the streaks are cut from; view was taken
            // before this step.
            imageSrc = desaturate.Process(imageSrc, pixelAspect);
            
            // Effect mode masks the luma image, so the mask limits where glints start without
            // masking the canvas taken above.
            if (this.mask.Mode == SimpleMask.MaskMode.Effect)
            {
                imageSrc = this.mask.Process(imageSrc, pixelAspect);
            }

            // Swaps in a 3x3-blurred copy and disposes the unblurred one before thresholding.
            if (reduceFlicker)
            {
                ImageLock blur = ImageManager.Instance.GetImageLock(imageSrc.Width, imageSrc.Height, imageSrc.PixelFormat);
                Blur3x3Native(blur.Scan0, blur.Stride, imageSrc.Scan0, imageSrc.Stride, imageSrc.Width, imageSrc.Height);
                imageSrc.Dispose();
                imageSrc = blur;
            }
            
            Gradient gradAlpha = new Gradient();
            // Threshold LUT: a 0.05-wide ramp from transparent at threshold - 0.05 to opaque white
            // at threshold, so areas at or above Threshold come out opaque white.
            gradAlpha.AddGradientPoint(threshold - 0.05, XmlColorFloat.FromArgb(0, 0, 0, 0));
            gradAlpha.AddGradientPoint(threshold, XmlColorFloat.FromArgb(255, 255, 255, 255));
            ARGBPACKED[] lutAlpha = gradAlpha.GetLUT(256);
            LutNative(imageSrc.Scan0, imageSrc.Stride, imageSrc.Width, imageSrc.Height, lutAlpha);
            
            Matrix2D matrix = new Matrix2D();
            // This local shadows the field. ChannelBlurScale, 1 + boost, runs from 0 at Boost -1
            // to 3 at Boost 1.
            double boost = this.boost > 0 ? this.boost * this.boostUpperScale : this.boost * this.boostLowerScale;

            dirBlur.ChannelBlurScale = (1 + boost);

            for (int beam = 0; beam < beamCount; beam++)
            {
                // With 3 beams the angles are 0, 60 and 120 degrees, before Rotation is added.
                double angle = beam * (180.0 / beamCount);
                dirBlur.Angle = angle + this.rotation;

                // The blur length is the length of the unit vector (0, 1) after scaling by the two
                // radii and rotating by the beam angle, so unequal radii give beams of different
                // lengths. Rotation is not part of this matrix, so it turns the streaks without
                // changing their lengths.
                matrix.Reset();
                matrix.Scale((float)this.dxRadius, (float)this.dyRadius);
                matrix.Rotate((float)angle);

                PointF[] points = new PointF[1];
                points[0] = new PointF(0, 1);

                matrix.TransformPoints(points);

                dirBlur.Blur = Math.Sqrt(points[0].X * points[0].X + points[0].Y * points[0].Y);
                // The beam index is used as the channel index, so each beam blurs into its own
                // channel of imageSrc; the colorize loop reads them back with the same index.
                dirBlur.Channel = (ColorChannel)beam;
                dirBlur.Process(imageSrc, pixelAspect);
            }

            Gradient gradColor = new Gradient();
            ColorSpaceConverter converter = new ColorSpaceConverter(ColorSpaceConverter.ColorSpace.Lch, ColorSpaceConverter.ColorSpace.sRGBPrime);

            // One gradient stop per 2.5 degrees of sweep: the default 180 gives 72 + 1 = 73 stops,
            // and a sweep of 0 gives 1.
            int steps = (int)(Math.Abs(hueSweep)/2.5)+1;

            TelveTix.CoreGraphics.ParamLibrary.Curve weight = new Curve();
            
            // Weight curve that redistributes the stop locations along the LUT before they are
            // clamped to 0..1.
            weight.AddValue(0, new BezierValue(0,0,0));
            weight.AddValue(0.2, new BezierValue(0.4,-0.15,0.24));
            weight.AddValue(0.6, new BezierValue(0.9,-0.05,0.05));
            weight.AddValue(1, new BezierValue(1,0,0));

            // The LUT starts fully transparent at 0, so the darkest streak values contribute
            // nothing.
            gradColor.AddGradientPoint(0, XmlColorFloat.FromArgb(0, 0, 0, 0));

            double hueOffset = 0.3;

            // Positive Boost shrinks the hue offset: Boost 1 gives 0.3 - 0.3 * 1 / 2 = 0.15.
            if (this.boost > 0) hueOffset -= hueOffset * this.boost / this.boostUpperScale;

            // With the defaults (Hue 45, sweep 180, offset 0.3) the center is 45 + 126 = 171, and
            // hueAngle falls toward 171 - 180 = -9 as stepLoc reaches 1.
            double hueCenter = hue + hueSweep * (1 - hueOffset);

            float lightness, chroma, hueAngle, r, g, b;

            for (int step = 0; step < steps; step++)
            {
                double stepLoc = (step + 1) / (double)steps;

                stepLoc = weight.Evaluate(stepLoc);
                stepLoc = Macro.bound(stepLoc, 0, 1);

                // Lightness runs from 93 at location 0 to 100 at location 1. Chroma is Saturation
                // scaled to 46.4, which is 27.84 at the default 0.6.
                lightness = (float)(100 - 7 * (1-stepLoc));
                chroma = (float)(saturation * 46.4);
                hueAngle = (float)(hueCenter - hueSweep * (stepLoc) );
                
                converter.Convert(lightness, chroma, hueAngle, out r, out g, out b);
                                
                // Alpha and each color component are multiplied by the location, so stops fade
                // toward nothing near the start of the LUT.
                gradColor.AddGradientPoint(stepLoc, XmlColorFloat.FromArgb((float)stepLoc, r * (float)stepLoc, g * (float)stepLoc, b * (float)stepLoc));
            }

            ARGBPACKED[] lut = gradColor.GetLUT(256);

            // A single scratch image is reused for every beam; each ChannelMapEx call overwrites
            // it before it is screened onto view.
            ImageLock blurMap = ImageManager.Instance.GetImageLock(imageSrc.Width, imageSrc.Height, imageSrc.PixelFormat);

            // colorize the blur beams and screen them together
            for (int beam = 0; beam < beamCount; beam++)
            {
                ChannelMapExNative(blurMap.Scan0, blurMap.Stride, imageSrc.Scan0, imageSrc.Stride, beam, imageSrc.Width, imageSrc.Height, lut);                
                                
                Composite.CompositeOp(view, blurMap, Composite.CompositeMode.Screen, 1);
            }

            // view is the image returned; the scratch map and the working luma image are released
            // here.
            blurMap.Dispose();
            imageSrc.Dispose();

            return view;
        }

    }
}
