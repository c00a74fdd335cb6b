/*
 * Holds two image filters derived from StandardFilter, and each one registers a private routine as
 * its ProcessCore handler in its constructor. SelectiveBlur makes a Gaussian-blurred copy and an
 * edge mask of the input (EdgeDetect followed by MaskGenerator), then mixes the untouched pixels
 * with the blurred ones in native code, weighted by the mask through an inverting table. Rays
 * turns the bright parts of the image into a grey ray source through a threshold gradient and
 * smears it outward from a chosen centre, using either a cascade of float-mask scaling passes or a
 * single native radial blur. It then colours the rays along an Lch hue ramp and screens them over
 * either a copy of the input or transparent black. Intermediate images taken from ImageManager are
 * disposed inside the routines once they have been read, so only the returned image is left alive.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using TelveTix.CorePrimitives;
using TelveTix.CoreGraphics.ParamLibrary;

namespace TelveTix.CoreGraphics.FilterLibrary
{
    /// <summary>
    /// Smooths the picture while keeping detected edges sharp, by blending the original and a
    /// blurred copy according to an edge mask.
    /// </summary>
    public class SelectiveBlur : StandardFilter
    {
        /// <summary>
        /// Chooses which stage ProcessCore returns: Blurred gives only the Gaussian blur, Mask
        /// gives the generated edge mask, and Final gives the blended result.
        /// </summary>
        public enum DebugShowState
        {
            Blurred,
            Mask,
            Final
        };

        /// <summary>
        /// Takes three images with their strides, one shared width and height, and a 256-entry
        /// colour table; ProcessCore passes the returned clone first, the mask second and the
        /// blurred image third.
        /// </summary>
        [DllImport("CoreGraphics.Native.dll", EntryPoint = "MaskedBlend")]
        private static extern bool MaskedBlendNative(IntPtr ptr0, int cbScan0, IntPtr maskPtr, int cbScanMask, IntPtr ptr1, int cbScan1, int width, int height, ARGBPACKED[] masklut);

        //=======================================================
        //
        //=======================================================
        double blurRadius = 3.0 / 1024.0;
        double edgeRadius = 3.0 / 1024.0;
        double edgeEnhance = 0.5;
        /// <summary>
        /// Feeds MaskGenerator.Start directly and StartRamp divided by five, so the default 0.05
        /// gives a start of 0.05 and a ramp of 0.01.
        /// </summary>
        double sensitivity = 0.05;
        DebugShowState showState = DebugShowState.Final;

        //=======================================================
        //
        //=======================================================
        [Number(0.0, 0.050, 3.0 / 1024.0, 0, 2000)]
        [Display("Blur Radius", 1)]
        public double BlurRadius
        {
            get { return blurRadius; }
            set { blurRadius = value; }
        }

        [Display("Edge Radius", 2)]
        [Number(0.0, 0.050, 3.0 / 1024.0, 0, 2000)]
        public double EdgeRadius
        {
            get { return edgeRadius; }
            set { edgeRadius = value; }
        }

        [Number(0.0, 0.20, 0.05, 0, 500, NumberAttribute.NumericCategory.Generic)]
        [Display("Edge Threshold", 3)]
        public double Sensitivity
        {
            get { return sensitivity; }
            set { sensitivity = value; }
        }

        [Number(0.0, 1.0, 0.5, 0, 100)]
        [Display("Edge Enhance", 3)]
        public double EdgeEnhance
        {
            get { return edgeEnhance; }
            set { edgeEnhance = value; }
        }

        [Display("Show", 4)]
        public DebugShowState ShowOption
        {
            get { return showState; }
            set { showState = value; }
        }

        //=======================================================
        //
        //=======================================================
        public override string ToString()
        {
            return "Selective Blur";
        }
                
        //=======================================================
        //
        //=======================================================
        public SelectiveBlur()
        {
            // Registers the filter's own routine as the ProcessCore handler.
            ProcessCore += new ProcessCallback(SelectiveBlur_ProcessCore);
        }

        //=======================================================
        //
        //=======================================================
        ImageLock SelectiveBlur_ProcessCore(ImageLock imageSrc, double pixelAspect)
        {
            // Uses blurRadius for both axes and all colour channels, and the same blur object
            // serves both the debug path and the full path.
            GaussianBlur blur = new GaussianBlur(blurRadius, blurRadius, ColorChannel.All);
            
            // The Blurred debug view returns before any clones are made, so no other images need
            // to be disposed.
            if (showState == DebugShowState.Blurred)
            {
                imageSrc = blur.Process(imageSrc, pixelAspect);
                return imageSrc;
            }

            //
            // we need an image that will end up being the result.  We clone it off of the source image.
            // this will be the image we actually return.
            // 

            ImageLock imageSrcClone = ImageManager.Instance.Clone(imageSrc);
            // Both clones are taken before imageSrc is reassigned to the blurred result, so they
            // hold the unblurred pixels: one becomes the output and the other the edge-detection
            // input.
            ImageLock imageMaskClone = ImageManager.Instance.Clone(imageSrc);

            //
            // Blur the src
            // 

            imageSrc = blur.Process(imageSrc, pixelAspect);

            //
            // We now have masks that define the edges, as well as a blurred version
            // of our original source. The Composite-o-rama time.
            //



            EdgeDetect edgeDetect = new EdgeDetect();
            
            // Edge detection runs with a zero threshold, and the user's Edge Threshold value is
            // applied later through MaskGenerator.Start.
            edgeDetect.Mask = true;
            edgeDetect.Threshold = 0.0;
            imageMaskClone = edgeDetect.Process(imageMaskClone, pixelAspect);



            // Each entry i maps to 255 - min(i*boost, 255) in blue, green and red, with opaque
            // alpha; with boost 1.0 this is a straight inversion (0→255, 200→55, 255→0), and min
            // never clips because i stays at or below 255.
            ARGBPACKED[] lut = new ARGBPACKED[256];

            const double boost = 1.0;

            for (int i = 0; i < 256; i++)
            {
                lut[i].b = (byte)(255 - Macro.min(i*boost, 255));
                lut[i].g = (byte)(255 - Macro.min(i*boost, 255));
                lut[i].r = (byte)(255 - Macro.min(i*boost, 255));
                lut[i].a = (byte)255;
            }

            MaskGenerator genMask = new MaskGenerator();

            genMask.Blur = edgeRadius;
            genMask.Start = sensitivity;
            genMask.StartRamp = sensitivity / 5.0;
            genMask.End = 1.0;
            // Edge Enhance ranges from 0 to 1, giving a scale of 1 to 11; the default 0.5 gives
            // 6.0.
            genMask.Scale = (1.0 + edgeEnhance*10.0);

            imageMaskClone = genMask.Process(imageMaskClone, pixelAspect);

            // In the Mask view the source clone and the blurred image are released, and the mask
            // is returned in place of the clone.
            if (showState == DebugShowState.Mask)
            {
                imageSrcClone.Dispose();
                imageSrc.Dispose();
                imageSrcClone = imageMaskClone;
            }
            else
            {
                // imageSrcClone is the image this method returns, and the mask and blurred images
                // are disposed straight after the call, so the clone is the only image still
                // alive.
                MaskedBlendNative(imageSrcClone.Scan0, imageSrcClone.Stride, imageMaskClone.Scan0, imageMaskClone.Stride,
                                            imageSrc.Scan0, imageSrc.Stride, imageSrc.Width, imageSrc.Height, lut);
        
                imageMaskClone.Dispose();
                imageSrc.Dispose();
            }
            
            return imageSrcClone;
        }
     }

    /// <summary>
    /// Creates light rays from the bright areas of an image, streaking outward from a movable
    /// centre, then tints them and screens them onto the picture.
    /// </summary>
    public class Rays : StandardFilter
    {

        public enum RaysCompositeOp
        {
            Normal = 1,
            Add = 3,
            Screen = 6,
        };

        [DllImport("CoreGraphics.Native.dll", EntryPoint = "ChannelMapEx")]
        private static extern bool ChannelMapExNative(IntPtr ptrDst, int cbScanDst, IntPtr ptr, int cbScan, int channel, int width, int height, ARGBPACKED[] lut);

        [DllImport("CoreGraphics.Native.dll", EntryPoint = "ChannelMergeLut")]
        private static extern bool ChannelMergeLutNative(IntPtr ptr, int cbScan, int channels, int width, int height, ARGBPACKED[] lut);

        [DllImport("CoreGraphics.Native.dll", EntryPoint = "Lut")]
        private static extern bool LutNative(IntPtr ptr, int cbScan, int width, int height, ARGBPACKED[] lut);

        [DllImport("CoreGraphics.Native.dll", EntryPoint = "RadialBlurMask")]
        private static extern bool RadialBlurMaskNative(IntPtr ptrDst, int cbScanDst, int cbPixelDst, IntPtr ptr, int cbScan, int cbPixel, int width, int height, double dxCenter, double dyCenter, double dxZoom, double dyZoom, double dScale, double dOffset);

        [DllImport("CoreGraphics.Native.dll", EntryPoint = "ScaleMask")]
        private static extern bool ScaleMaskNative(IntPtr ptrDst, int cbScanDst, int widthDst, int heightDst, RECTFLOAT rectDst, IntPtr ptrSrc, int cbScanSrc, int widthSrc, int heightSrc, RECTFLOAT rectSrc, int mode, float param);

        /// <summary>
        /// ixChannel selects the byte that is read (ProcessCore passes 3 when keying alpha and 0
        /// otherwise), and the 256-entry float table maps each byte value to a mask value.
        /// </summary>
        [DllImport("CoreGraphics.Native.dll", EntryPoint = "ConvertChannelToFloatMask")]
        private static extern bool ConvertChannelToFloatMask(IntPtr pmask, int cbScanMask, IntPtr pargbSrc, int cbScanSrc, int ixChannel, int width, int height, float[] lut);

        [DllImport("CoreGraphics.Native.dll", EntryPoint = "ConvertFloatMaskToARGB")]
        private static extern bool ConvertFloatMaskToARGB(IntPtr pargbDst, int cbScanDst, IntPtr pmask, int cbScanMask, int width, int height);

        /// <summary>
        /// Fills a float mask with values between low and high from the given seed.
        /// </summary>
        [DllImport("CoreGraphics.Native.dll", EntryPoint = "GenerateNoiseMask")]
        private static extern bool GenerateNoiseMask(IntPtr pmask, int cbScanMask, int width, int height, float low, float high, int seed);

        [DllImport("CoreGraphics.Native.dll", EntryPoint = "MultiplyMasks")]
        private static extern bool MultiplyMasks(IntPtr pmaskDst, int cbScanMaskDst, IntPtr pmaskSrc, int cbScanMaskSrc, int width, int height);

        [DllImport("CoreGraphics.Native.dll", EntryPoint = "Blur3x3")]
        private static extern bool Blur3x3Native(IntPtr ptrDst, int cbScanDst, IntPtr ptr, int cbScan, int width, int height);

        //=======================================================
        //
        //=======================================================
        private bool alpha = false;
        private double threshold = 0.8;
        private double amount = 0.25;
        /// <summary>
        /// Boost raises the threshold cut-off level and, in both blur paths, the gain of the rays.
        /// </summary>
        private double boost = 0;
        /// <summary>
        /// Peak is read only by the fast path, where it lifts the top of the ray gradient above
        /// 255.
        /// </summary>
        private double peak = 1.0;
        private double noise = 0.0;
        private double blend;
        /// <summary>
        /// Aspect multiplies only the horizontal stretch of the radial blur, in both paths.
        /// </summary>
        private double aspect = 1.0;
        private double centerX = 0.5;
        private double centerY = 0.5;
        private double hue = 45;
        private double hueSweep = 180;
        private double saturation = 0.6;
        private bool useFastMethod = true;
        private bool reduceFlicker = false;
        private bool effectOnly = false;
        /// <summary>
        /// Quality sets the scale base of the cascade in Rays_RadialBlurMask: 1.0 gives 1.45 and
        /// 0.0 gives 1.70.
        /// </summary>
        private double quality = 0.5;
        /// <summary>
        /// Steps caps the number of cascade passes.
        /// </summary>
        private double steps = 25.0;
        private SimpleMask mask = new SimpleMask();

        //=======================================================
        //
        //=======================================================
        public Rays()
        {
            // Registers the ray routine as the ProcessCore handler.
            ProcessCore += new ProcessCallback(Rays_ProcessCore);
        }

        //=======================================================
        //
        //=======================================================
        [Display("Key alpha channel", 0, Category = "Effect")]
        public bool Alpha
        {
            get { return alpha; }
            set { alpha = value; }
        }

        [Number(0.25, 1.0, 0.8, 0, 100)]
        [Display("Threshold", 0, Category = "Effect")]
        public double Threshold
        {
            get { return threshold; }
            set { threshold = value; }
        }

        [Number(0.0, 1.0, 0.25, 0, 100)]
        [Display("Amount", 1, Category = "Effect")]
        public double Amount
        {
            get { return amount; }
            set { amount = value; }
        }

        [Display("X position", 1, Category = "Effect")]
        [Number(0.0, 1.0, 0.5, 0, 100)]
        public double CenterX
        {
            get { return centerX; }
            set { centerX = value; }
        }

        [Number(0.0, 1.0, 0.5, 0, 100)]
        [Display("Y position", 1, Category = "Effect")]
        public double CenterY
        {
            get { return centerY; }
            set { centerY = value; }
        }

        [Display("Aspect", 1, Category = "Effect")]
        [Number(0.5, 2.0, 1.0, 0, 1)]
        public double Aspect
        {
            get { return aspect; }
            set { aspect = value; }
        }


        [Display("Boost", 0, Category = "Effect")]
        [Number(-1.0, 1.0, 0, 0, 100, NumberAttribute.NumericCategory.Generic)]
        public double Boost
        {
            get { return boost; }
            set { boost = value; }
        }




        [Number(1.0, 5.0, 0, 0, 100)]
        [Display("Peak", 0, Category = "Effect")]
        public double Peak
        {
            get { return peak; }
            set { peak = value; }
        }

        [Number(0.0, 1.0, 0, 0, 100)]
        [Display("Noise", 0, Category = "Effect")]
        public double Noise
        {
            get { return noise; }
            set { noise = value; }
        }
        #region "Coloring"
        
        [Display("Hue", 3, Category = "Effect")]
        [Number(0, 360, 45, 0, 1, NumberAttribute.NumericCategory.Angle)]
        public double Hue
        {
            get { return hue; }
            set { hue = value; }
        }

        [Number(-180, 180, 0, 0, 1, NumberAttribute.NumericCategory.Generic)]
        [Display("Hue sweep", 4, Category = "Effect")]
        public double HueSweep
        {
            get { return hueSweep; }
            set { hueSweep = value; }
        }

        [Number(0, 0.8, 0.6, 0, 100)]
        [Display("Saturation", 5, Category = "Effect")]
        public double Saturation
        {
            get { return saturation; }
            set { saturation = value; }
        }


        #endregion

        [Display("Quality", 9, Category = "Effect")]
        [Number(0.0, 1.0, 1.0, 0, 100)]
        public double Quality
        {
            get { return quality; }
            set { quality = value; }
        }

        [Display("Reduce flicker", 8, Category = "Effect")]
        public bool ReduceFlicker
        {
            get { return reduceFlicker; }
            set { reduceFlicker = value; }
        }


        [Display("Effect only", 8, Category = "Effect")]
        public bool EffectOnly
        {
            get { return effectOnly; }
            set { effectOnly = value; }
        }

        [Display("Use Fast Blur", 9, Tags="Debug", Category = "Effect")]
        public bool UseFastMethod
        {
            get { return useFastMethod; }
            set { useFastMethod = value; }
        }

        [Number(0.0, 1.0, 0.25, 0, 100)]
        public double Blend
        {
            get { return blend; }
            set { blend = value; }
        }

        [Display("Max Steps", 9, Tags = "Debug", Category = "Effect")]
        [Number(1.0, 25, 20.0, 0, 1)]
        public double Steps
        {
            get { return steps; }
            set { steps = value; }
        }

        [Display("", 9, Category = "Mask")]
        public SimpleMask Mask
        {
            get { return mask; }
            set { mask = value; }
        }

        //=======================================================
        //
        //=======================================================
        public override string ToString()
        {
            return "Rays";
        }

        /// <summary>
        /// Smears a float mask outward from (centerX, centerY) by repeatedly resampling it into
        /// slightly enlarged copies of itself; any other pixel format throws, and ProcessCore calls
        /// it only when amount &gt; 0.
        /// </summary>
        void Rays_RadialBlurMask(ImageLock imageMask, double pixelAspect)
        {
            if (imageMask.PixelFormat != PixelFormat.MaskFloat)
            {
                throw new NotImplementedException("Unsupported pixelFormat: " + imageMask.PixelFormat.ToString());
            }

            RectangleF imageBounds = new RectangleF(0, 0, imageMask.Width, imageMask.Height);

            // The centre is given as a fraction of the image and is converted here into pixel
            // coordinates.
            float cx = (float)(centerX * imageMask.Width);
            float cy = (float)(centerY * imageMask.Height);

            /*

            The structure of the algorithm is to figure out the maximum distance
            a vector would need to travel under the reasonable assumption that no vector will travel further
            than the width or height of the source in either axis, when using amount=100%.

            This algorithm hinges on a cascade approach: Apply iterative radial scaling with a fixed base, for
            a number of iterations drawn from the rounding of the lg(maxRadius)/lg(ScaleBase).

            */
            
            double scaleBase = 1.45 + (1.0 - quality) * 0.25;

            // Worked example with quality 0.5 (scaleBase 1.5125), a 1000x800 mask and amount 0.25:
            // distance = 1000*0.25*4*√2 ≈ 1414.2, and log base 1.5125 of that ≈ 17.53, which
            // rounds to 18 iterations.
            double maxRadius = Macro.max(imageMask.Width, imageMask.Height);

            double distance = maxRadius * amount * 4 * Math.Sqrt(2.0);

            double div = Math.Log(distance, scaleBase);

            int iterations = (int)Math.Round(div);

            double reducedScale;

            // The starting scale is amount*4 divided by scaleBase^iterations, and each pass
            // multiplies it by scaleBase, so the last of 18 passes in the example stretches by 1 +
            // 1/1.5125 ≈ 1.66.
            reducedScale = amount * 4 / Math.Pow(scaleBase, iterations);
            

            ImageLock imageMaskSrc = ImageManager.Instance.Clone(imageMask);

            // When Steps is smaller than the computed iteration count, the loop stops early, so
            // the largest stretches (the last ones) are the ones dropped.
            int passes = Macro.min(iterations, (int)steps);

            for (int knt = 0; knt < passes; knt++)
            {
                // Translating to the centre, scaling, then translating back makes the enlargement
                // keep (cx, cy) fixed; aspect applies only to the X factor.
                Matrix2D m = new Matrix2D();

                m.Translate(cx, cy);
                m.Scale((float)(1.0 + reducedScale*aspect), (float)(1.0 + reducedScale));
                m.Translate(-cx, -cy);
                PointF[] p;
                RectangleF rectDestF;

                // Mapping the corners (0,0) and (Width,Height) gives the destination rectangle for
                // the whole enlarged mask.
                p = new PointF[2];
                p[0] = new PointF(0, 0);
                p[1] = new PointF(imageBounds.Right, imageBounds.Bottom);

                m.TransformPoints(p);

                rectDestF = new RectangleF(p[0].X, p[0].Y, p[1].X - p[0].X, p[1].Y - p[0].Y);

                // Each pass resamples the previous result held in imageMaskSrc over the full
                // bounds into the enlarged rectangle of imageMask.
                ScaleMaskNative(imageMask.Scan0, imageMask.Stride, imageMask.Width, imageMask.Height, RECTFLOAT.FromRectangleF(rectDestF), imageMaskSrc.Scan0, imageMaskSrc.Stride,
                                        imageMaskSrc.Width, imageMaskSrc.Height, RECTFLOAT.FromRectangleF(imageBounds), 1, 0.35f);


                // The output is copied back so the next pass builds on it; after the last pass
                // nothing reads imageMaskSrc again.
                if (knt != passes-1)
                {
                    // avoid having to do the step for the last flash.
                    imageMaskSrc.Copy(imageMask);
                }

                reducedScale *= scaleBase;
            }



            imageMaskSrc.Dispose();
        }

        /// <summary>
        /// Builds a grey ray source, thresholds it, radially blurs it, tints it, and screens it
        /// onto imageResult, which is returned.
        /// </summary>
        private ImageLock Rays_ProcessCore(ImageLock imageSrc, double pixelAspect)
        {
            ImageLock imageResult = null;

            // MaskOnly returns the mask output straight away, and Source masks the input before
            // the result image is made, so both the result and the rays see it.
            if (mask.Mode == SimpleMask.MaskMode.MaskOnly)
            {
                imageSrc = mask.Process(imageSrc, pixelAspect);
                return imageSrc;
            }
            else if (mask.Mode == SimpleMask.MaskMode.Source)
            {
                imageSrc = mask.Process(imageSrc, pixelAspect);
            }

            //
            // If we are ONLY outputting rays, than set the image to allow additions on top of black. 
            //

            if (effectOnly)
            {
                // For effect-only output the rays are screened onto a fully transparent black
                // image rather than onto a copy of the source.
                imageResult = ImageManager.Instance.GetImageLock(imageSrc.Width, imageSrc.Height, imageSrc.PixelFormat);
                Composite.Fill(imageResult, Color.FromArgb(0, 0, 0, 0));
            }
            else
            {
                // The result copy is made before desaturation, so it keeps the source colours.
                imageResult = ImageManager.Instance.Clone(imageSrc);
            }




            //
            // If we are doing alpha, break it down to grayscale, then threshold onto the clone
            //

            if (!alpha)
            {
                // Unless alpha is keyed, the source is turned grey, and channel 0 (red) is read
                // later as the ray strength.
                Desaturate desat = new Desaturate(true);
                imageSrc = desat.Process(imageSrc, pixelAspect);
            }

            // Effect mode masks only the ray source, after desaturation, and leaves the result
            // image unmasked.
            if (mask.Mode == SimpleMask.MaskMode.Effect)
            {
                imageSrc = mask.Process(imageSrc, pixelAspect);
            }

            //
            // reduce flicker before the LUT operation so that we're effectively.
            // but after the Composite.Fill so that the result is the right alpha. 
            //

            if (reduceFlicker)
            {
                // The 3x3 blur writes into a new image because it reads and writes separate
                // buffers, and the pre-blur source is then disposed.
                ImageLock imageRet = ImageManager.Instance.GetImageLock(imageSrc.Width, imageSrc.Height, imageSrc.PixelFormat);

                Blur3x3Native(imageRet.Scan0, imageRet.Stride, imageSrc.Scan0, imageSrc.Stride, imageSrc.Width, imageSrc.Height);

                imageSrc.Dispose();
                imageSrc = imageRet;

            }




            //
            // Threshold and boost according to the user controlls. 
            //

            double constrainedThreshold = Math.Min(threshold, 254.0 / 255.0);

            Gradient grad = new Gradient();

            // A zero point 0.05 below the threshold makes a short ramp rather than a hard step;
            // with threshold 0.8 the ramp runs from 0.75 (zero) to 0.8 (204 when boost is 0).
            double thresholdDiff = Macro.max(constrainedThreshold - 0.05, 0);

            if (thresholdDiff < constrainedThreshold)
                grad.AddGradientPoint(thresholdDiff, XmlColorFloat.FromArgb(0, 0, 0, 0));

            // The cut-off level is (threshold + boost)*255, so a negative boost dims the rays just
            // above the threshold.
            float cutOff = (float)(constrainedThreshold + boost) * 255.0f;

            grad.AddGradientPoint(constrainedThreshold, XmlColorFloat.FromArgb(cutOff, cutOff, cutOff, cutOff));





            //
            // Perform radial blurring on the current base image, using either the fast mode or the slower one. 
            //
            // The fast mode renders to an intermediate float buffer, performing the noise map generation as an earlier step.
            //

            if (useFastMethod)
            {

                // The float path allows the top of the ramp to go past 255: the defaults boost 0
                // and peak 1 give 510.
                float m = (float)(255.0) * (float)(1.0 + boost + peak);
                grad.AddGradientPoint(1.0, XmlColorFloat.FromArgb(m, m, m, m));

                //  convert the ARGB channel from us into a float atrix that we can work upon. 

                float[] rayLut = grad.GetFloatChannelLUT(256, alpha ? ColorChannel.Alpha : ColorChannel.Red);




                using (ImageLock imageMaskFloat = ImageManager.Instance.GetImageLock(imageSrc.Width, imageSrc.Height, PixelFormat.MaskFloat))
                {
                    ConvertChannelToFloatMask(imageMaskFloat.Scan0, imageMaskFloat.Stride,
                                                            imageSrc.Scan0, imageSrc.Stride, alpha ? 3 : 0, imageSrc.Width, imageSrc.Height, rayLut);

                    if (noise > 0)
                    {
                        // The noise range is centred on 1 and widens with noise (0.25 gives 0.5 to
                        // 1.5); the fixed seed produces the same pattern on every call.
                        float floor = 1.0f - (float)(noise * 2.0), ceiling = 1.0f + (float)(noise * 2.0);
                        int seed = 12335;

                        const int radialRes = 512;

                        using (ImageLock noiseMask = ImageManager.Instance.GetImageLock(radialRes, radialRes, PixelFormat.MaskFloat))
                        {

                            GenerateNoiseMask(noiseMask.Scan0, noiseMask.Stride, noiseMask.Width, noiseMask.Height,
                                                            floor, ceiling, seed);


                            // Scaling the 512x512 noise by the larger of the two ratios makes it
                            // cover the larger image dimension (1920x1080 gives 3.75, so the noise
                            // spans 1920x1920).
                            float scaleFactor = Math.Max((float)imageMaskFloat.Width / (float)radialRes,
                                                              (float)imageMaskFloat.Height / (float)radialRes);
                            RectangleF imgClient = new RectangleF(0, 0, noiseMask.Width, noiseMask.Height);
                            RectangleF imgBounds = new RectangleF(0, 0, noiseMask.Width * scaleFactor, noiseMask.Height * scaleFactor);

                            ScaleMaskNative(
                                imageMaskFloat.Scan0, imageMaskFloat.Stride, imageMaskFloat.Width, imageMaskFloat.Height, RECTFLOAT.FromRectangleF(imgBounds),
                                noiseMask.Scan0, noiseMask.Stride, noiseMask.Width, noiseMask.Height, RECTFLOAT.FromRectangleF(imgClient),
                                2, 0);
                        }
                    }

                    if (amount > 0)
                        Rays_RadialBlurMask(imageMaskFloat, pixelAspect);


                    // The blurred float mask is written back into imageSrc, which then feeds the
                    // colouring step shared with the slow path.
                    ConvertFloatMaskToARGB(imageSrc.Scan0, imageSrc.Stride, imageMaskFloat.Scan0, imageMaskFloat.Stride, imageMaskFloat.Width, imageMaskFloat.Height);
                }


            }
            else
            {
                // The slow path tops the gradient at 255, so the threshold table stays within 8
                // bits.
                grad.AddGradientPoint(1.0, XmlColorFloat.FromArgb(255, 255, 255, 255));

                ARGBPACKED[] lut = grad.GetLUT(256);
                LutNative(imageSrc.Scan0, imageSrc.Stride, imageSrc.Width, imageSrc.Height, lut);


                double centerXDouble = (centerX)*imageSrc.Width;
                double centerYDouble = (centerY)*imageSrc.Height;

                // The native blur takes zoom factors rather than a scale; amount 0.25 at aspect 1
                // gives 3.0 on both axes.
                double amtX = (1.0 + (amount*8*aspect));
                double amtY = (1.0 + (amount*8));


                // Source and destination are the same image; the source pointer is moved forward
                // one byte with a 4-byte pixel step, so the blur reads the second byte of each
                // pixel. Boost adds to the scale.
                RadialBlurMaskNative(imageSrc.Scan0, imageSrc.Stride, 4, imageSrc.Scan0 + 1, imageSrc.Stride, 4, imageSrc.Width, imageSrc.Height,
                                             centerXDouble, centerYDouble, amtX, amtY,
                                             1 + boost, 0);
            }

            //
            // Colorize the ray-cast image.
            //

            Gradient gradColor = new Gradient();
            ColorSpaceConverter conv = new ColorSpaceConverter(ColorSpaceConverter.ColorSpace.Lch,
                                                               ColorSpaceConverter.ColorSpace.sRGBPrime);

            // One colour stop for every 2.5 degrees of sweep, plus one: a sweep of 180 gives 73
            // stops, and 0 gives a single stop.
            int colorSteps = (int)(Math.Abs(hueSweep) / 2.5) + 1;

            Curve curve = new Curve();

            // The Bezier curve reshapes the evenly spaced stop positions before they are clamped
            // to 0..1.
            curve.AddValue(0.0, new BezierValue(0, 0, 0));
            curve.AddValue(0.2, new BezierValue(0.4, -0.15, 0.24));
            curve.AddValue(0.6, new BezierValue(0.9, -0.05, 0.05));
            curve.AddValue(1.0, new BezierValue(1, 0, 0));


            gradColor.AddGradientPoint(0, XmlColorFloat.FromArgb(0, 0, 0, 0));

            // Hue runs from hue + hueSweep at the dim end towards the base hue at func = 1, where
            // h = startHue - hueSweep.
            double startHue = (this.hue + hueSweep);

            for (int c = 0; c < colorSteps; c++)
            {
                double func = (c + 1) / (double)colorSteps;


                func = curve.Evaluate(func);
                func = Macro.bound(func, 0.0, 1.0);

                // Lightness goes from 97.7 at func 0 to 109.3 at func 1, and chroma is
                // saturation*46.4 (27.84 at the default 0.6).
                float l = (float)(109.3 - (1 - func) * 11.6);
                float s = (float)(saturation) * 46.4f;
                float h = (float)(startHue - hueSweep * func);

                float outR, outG, outB;

                conv.Convert(l, s, h, out outR, out outG, out outB);

                //
                // apply the remnants of our desaturation as an alpha channel
                //
                float alphaLinear = (float)(func);

                // The colour is stored premultiplied: its RGB is scaled by the same alpha, which
                // rises with func, so weak rays fade out as well as darken.
                gradColor.AddGradientPoint(func, XmlColorFloat.FromArgb(alphaLinear, outR * alphaLinear, outG * alphaLinear, outB * alphaLinear));
            }



            ARGBPACKED[] lutColor = gradColor.GetLUT(256);

            //
            // polish off the process by mapping the ray caster into the finished hues.
            ChannelMapExNative(imageSrc.Scan0, imageSrc.Stride, imageSrc.Scan0, imageSrc.Stride, 0, imageSrc.Width, imageSrc.Height,
                                     lutColor);


            // Screens the coloured rays onto imageResult, which is either the source copy or
            // transparent black.
            Composite.CompositeOp(imageResult, imageSrc, Composite.CompositeMode.Screen, 1.0);

            // Only imageResult remains alive after this; the ray image is released here.
            imageSrc.Dispose();

            return imageResult;
        }
     }
}
