/*
 * Focus filter that converts the source to premultiplied float ARGB and lets a native routine
 * remap it in place. The remap uses the highlight cutoff and strength plus the lower pair. The
 * result is optionally blurred and converted back to 32-bit premultiplied ARGB. The constructor
 * registers Focus_ProcessCore on the base class's ProcessCore event, and the properties are read
 * on every call, so changes take effect on the next Process.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

using TelveTix.CoreGraphics.ParamLibrary;
using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics.FilterLibrary
{
    public class Focus : StandardFilter
    {
        #region LINKED LIBRARY IMPORTS

        [DllImport("CoreGraphics.Native.dll", EntryPoint = "FocusPrep")]
        unsafe static extern bool FocusPrepNative(IntPtr ptr, int cbScan, int width, int height, 
                                                    double dUpper, double dUpperLimit, 
                                                    double dLower, double dLowerLimit);

        #endregion

        /// <summary>
        /// Defaults of 1, 1, 0 and 0 reach FocusPrep in the order upper, upperLimit, lower,
        /// lowerLimit.
        /// </summary>
        private double upper = 1.0;
        private double upperLimit = 1.0;
        private double lower = 0.0;
        private double lowerLimit = 0.0;
        private double scale = 1.0;
        private double offset = 0.0;
        /// <summary>
        /// Zero means the Gaussian step is skipped entirely.
        /// </summary>
        private double blur = 0.0;

        public Focus()
        {
            ProcessCore += new ProcessCallback(Focus_ProcessCore);
        }

        #region PUBLIC PROPERTIES

        [NumberAttribute(0.8, 1.0, 1.0, 0.0, 100.0)]
        [DisplayAttribute("Highlight Cutoff", 1)]
        public double Upper
        {
            get { return upper; }
            set { upper = value; }
        }

        [NumberAttribute(1.0, 20.0, 0.0, 0.0, 1.0)]
        [DisplayAttribute("Highlight Strength", 2)]
        public double UpperLimit
        {
            get { return upperLimit; }
            set { upperLimit = value; }
        }

        public double Lower
        {
            get { return lower; }
            set { lower = value; }
        }

        public double LowerLimit
        {
            get { return lowerLimit; }
            set { lowerLimit = value; }
        }

        public double Scale
        {
            get { return scale; }
            set { scale = value; }
        }

        public double Offset
        {
            get { return offset; }
            set { offset = value; }
        }

        [DisplayAttribute("Defocus Amount", 0)]
        [NumberAttribute(0.0, 1.0, 0.0, 0.0, 100.0)]
        public double Blur
        {
            get { return blur; }
            set { blur = value; }
        }

        #endregion

        #region PUBLIC METHODS

        public override string ToString()
        {
            return "Focus";
        }

        #endregion

        #region CORE FUNCTIONS

        private ImageLock Focus_ProcessCore(ImageLock imageSrc, double pixelAspect)
        {
            // The native routine edits imageDst in place, so it gets the float-converted image,
            // never the source lock.
            ImageLock imageDst = ImageManager.Instance.Convert(imageSrc, PixelFormat.PArgbFloat);
            FocusPrepNative(imageDst.Scan0, imageDst.Stride, imageDst.Width, imageDst.Height,
                                                          upper, upperLimit, lower, lowerLimit);
            // Any positive blur uses the same radius on both axes and on all channels; zero or
            // negative leaves the prepared image unblurred.
            if (blur > 0.0)
            {
                GaussianBlur gBlur = new GaussianBlur(blur, blur, ColorChannel.All);
                imageDst = gBlur.Process(imageDst, pixelAspect);
            }

            // The output is always PArgb32bpp whatever format the source had, because the float
            // working copy is converted back here.
            return ImageManager.Instance.Convert(imageDst, PixelFormat.PArgb32bpp);
        }

        #endregion

    }
}
