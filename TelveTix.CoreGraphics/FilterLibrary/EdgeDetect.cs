/*
 * Edge detection filter whose pixel work is done by a native routine. The constructor hooks
 * EdgeDetect_ProcessCore into the base filter's ProcessCore event. When it runs, it allocates an
 * output image the size and format of the source. With Mask set, it first replaces the source with
 * a desaturated copy. It then passes both buffers, the mask flag and the threshold to the native
 * call.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics.FilterLibrary
{
    public class EdgeDetect : StandardFilter
    {
        #region LINKED LIBRARY IMPORTS

        [DllImport("CoreGraphics.Native.dll", EntryPoint = "EdgeDetect")]
        unsafe static extern bool EdgeDetectNative(IntPtr ptr, int cbScan, IntPtr src, int cbScanSrc,
                                                    int width, int height, bool lumaSource, double threshold);

        #endregion

        /// <summary>
        /// Defaults to true, so the source is desaturated before detection unless the caller turns
        /// this off.
        /// </summary>
        private bool mask = true;
        private double threshold = 0.1;

        public EdgeDetect()
        {
            ProcessCore += new ProcessCallback(EdgeDetect_ProcessCore);
        }

        #region PUBLIC PROPERTIES

        [DisplayAttribute("Grayscale Mask", 0)]
        public bool Mask
        {
            get { return mask; }
            set { mask = value; }
        }

        [DisplayAttribute("Threshold", 0)]
        public double Threshold
        {
            get { return threshold; }
            set { threshold = value; }
        }

        #endregion

        #region PUBLIC METHODS

        public override string ToString()
        {
            return "Edge Detect";
        }

        #endregion

        #region CORE FUNCTIONS

        private ImageLock EdgeDetect_ProcessCore(ImageLock imageSrc, double pixelAspect)
        {
            ImageLock dst = ImageManager.Instance.GetImageLock(imageSrc.Width, imageSrc.Height, imageSrc.PixelFormat);
            if (mask)
            {
                // decompose to luminance and chroma
                Desaturate lumaChromaTransform = new Desaturate();
                imageSrc = lumaChromaTransform.Process(imageSrc, pixelAspect);
            }

            // The mask flag is passed as lumaSource, so the native routine is told whether its
            // source holds the desaturated image.
            EdgeDetectNative(dst.Scan0, dst.Stride, imageSrc.Scan0, imageSrc.Stride, dst.Width, dst.Height, mask, threshold);

            // With mask set this disposes the desaturated copy rather than the caller's image,
            // because imageSrc was reassigned above.
            imageSrc.Dispose();

            return dst;
        }

        #endregion

    }
}
