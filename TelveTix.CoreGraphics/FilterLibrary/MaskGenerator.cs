/*
 * Builds a mask from a luminance band. The source is desaturated into a luma mask, and a gradient
 * lookup table then maps levels from Start to End up to opaque white. Outside the band the table
 * falls back to transparent. Each channel is then blurred in turn with the shared scale and offset
 * settings. The constructor registers MaskGenerator_ProcessCore on the base class's ProcessCore
 * event.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;

using TelveTix.CoreGraphics.ParamLibrary;
using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics.FilterLibrary
{
    public class MaskGenerator : StandardFilter
    {
        #region LINKED LIBRARY IMPORTS

        [DllImport("CoreGraphics.Native.dll", EntryPoint = "Lut")]
        unsafe static extern bool LutNative(IntPtr ptr, int cbScan,
                                            int width, int height, ARGBPACKED[] lut);

        #endregion

        private double start = 0.9;
        private double end = 1.0;
        private double startRamp = 0.1;
        private double endRamp = 0.1;
        private double preBlurOffset = 0.0;
        private double blur = 0.0;
        private double scale = 1.0;
        private double offset = 0.0;
        private bool dither = false;

        public MaskGenerator()
        {
            ProcessCore += new ProcessCallback(MaskGenerator_ProcessCore);
        }

        #region PUBLIC PROPERTIES

        [DisplayAttribute("Start", 0)]
        [NumberAttribute(0.0, 1.0, 0.9, 0.0, 1.0)]
        public double Start
        {
            get { return start; }
            set { start = value; }
        }

        [NumberAttribute(0.0, 1.0, 1.0, 0.0, 1.0, NumberAttribute.NumericCategory.Generic)]
        [DisplayAttribute("End", 1)]
        public double End
        {
            get { return end; }
            set { end = value; }
        }

        [NumberAttribute(0.0, 0.1, 0.1, 0.0, 1.0)]
        [DisplayAttribute("Start Ramp", 0)]
        public double StartRamp
        {
            get { return startRamp; }
            set { startRamp = value; }
        }

        [NumberAttribute(0.0, 0.1, 0.1, 0.0, 1.0)]
        [DisplayAttribute("End Ramp", 1)]
        public double EndRamp
        {
            get { return endRamp; }
            set { endRamp = value; }
        }

        [DisplayAttribute("Pre-Blur Offset", 2)]
        [NumberAttribute(0.0, 1.0, 0.0, 0.0, 1.0)]
        public double PreBlurOffset
        {
            get { return preBlurOffset; }
            set { preBlurOffset = value; }
        }

        [DisplayAttribute("Blur", 3)]
        [NumberAttribute(0.0, 1.0, 0.0, 0.0, 1.0)]
        public double Blur
        {
            get { return blur; }
            set { blur = value; }
        }

        [NumberAttribute(0.0, 10.0, 1.0, 0.0, 1.0)]
        [DisplayAttribute("Scale", 4)]
        public double Scale
        {
            get { return scale; }
            set { scale = value; }
        }

        [DisplayAttribute("Offset", 5)]
        [NumberAttribute(0.0, 10.0, 0.0, 0.0, 1.0)]
        public double Offset
        {
            get { return offset; }
            set { offset = value; }
        }

        [DisplayAttribute("Dither", 6)]
        public bool Dither
        {
            get { return dither; }
            set { dither = value; }
        }

        #endregion

        #region PUBLIC METHODS

        public override string ToString()
        {
            return "Mask Generator";
        }

        #endregion

        #region CORE FUNCTIONS

        private ImageLock MaskGenerator_ProcessCore(ImageLock imageSrc, double pixelAspect)
        {
            // decompose into RGB to YCrCb
            Desaturate desaturate = new Desaturate();
            desaturate.GenerateLumaMask = true;
            imageSrc = desaturate.Process(imageSrc, pixelAspect);

            Gradient gradient = new Gradient();
            // This point is skipped when there is no ramp or start is zero, and it keeps the table
            // transparent from start - startRamp up to start.
            if (startRamp > 0.0 && start > 0.0)
                gradient.AddGradientPoint(start - startRamp, XmlColorFloat.FromArgb(0f, 0f, 0f, 0f));

            // Keeps the rising edge at least 0.0001 wide. With start 0.5 and end 0.3 it gives
            // 0.5001, a near-hard step, and it keeps the gradient points in increasing order.
            double endmin = Macro.max(start + 0.0001, end);

            // With defaults, the points are 0.8 and 0.9 transparent and 1.0 white, so luminance
            // rises to full mask between 0.9 and 1.0.
            gradient.AddGradientPoint(start, XmlColorFloat.FromArgb(0f, 0f, 0f, 0f));
            gradient.AddGradientPoint(endmin, XmlColorFloat.FromArgb(1f, 1f, 1f, 1f));
            // No falloff point is added once the edge already reaches 1.0, as with the defaults,
            // so the top of the range stays white.
            if (endRamp > 0.0 && endmin < 1.0)
                gradient.AddGradientPoint(endmin + endRamp, XmlColorFloat.FromArgb(0f, 0f, 0f, 0f));

            ARGBPACKED[] lut = gradient.GetLUT(256);
            // The table is applied in place to the desaturated image before any blur.
            LutNative(imageSrc.Scan0, imageSrc.Stride, imageSrc.Width, imageSrc.Height, lut);

            // One blur object is reused, and only its Channel changes between passes, so scale and
            // offset apply to all four passes.
            GaussianBlur gBlur = new GaussianBlur(blur, blur, ColorChannel.All);
            gBlur.ChannelBlurScale = scale;
            gBlur.ChannelBlurOffset = offset;
            // Each pass replaces imageSrc with the blurred result, so later channels are blurred
            // on top of earlier output, in the order alpha, blue, green, red.
            gBlur.Channel = ColorChannel.Alpha;
            imageSrc = gBlur.Process(imageSrc, pixelAspect);

            gBlur.Channel = ColorChannel.Blue;
            imageSrc = gBlur.Process(imageSrc, pixelAspect);

            gBlur.Channel = ColorChannel.Green;
            imageSrc = gBlur.Process(imageSrc, pixelAspect);

            gBlur.Channel = ColorChannel.Red;
            imageSrc = gBlur.Process(imageSrc, pixelAspect);

            return imageSrc;
        }

        #endregion

    }
}
