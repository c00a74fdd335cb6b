/*
 * Sharpens by blending the image against a blurred copy of itself. When strength is positive, it
 * clones the source as the output. It then blurs the source and lets a native blend, driven by
 * strength + 1, combine the two into the clone. Finally it disposes the blurred image. A strength
 * of zero or less returns the very same lock that came in.
 */
using System;
using System.Runtime.InteropServices;

using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics.FilterLibrary
{
    public class UnsharpMask : StandardFilter
    {
        #region LINKED LIBRARY IMPORTS

        [DllImport("CoreGraphics.Native.dll", EntryPoint = "Blend")]
        unsafe static extern bool BlendNative(IntPtr ptr0, int cbScan0, IntPtr ptr1, int cbScan1,
                                                    int width, int height, double alpha);

        #endregion

        /// <summary>
        /// With the default, a 1024-wide image gets a blur of about three pixels.
        /// </summary>
        private double radius = 3.0 / 1024; // fraction of image width
        private double strength = 0.50;

        public UnsharpMask()
        {
            ProcessCore += new ProcessCallback(UnsharpMask_ProcessCore);
        }

        #region PUBLIC PROPERTIES

        [DisplayAttribute("Strength", 0)]
        [NumberAttribute(0.0, 1.0, 0.5, 0.0, 100.0)]
        public double Strength
        {
            get { return strength; }
            set { strength = value; }
         }

        [NumberAttribute(0.0, 1.0, 3.0 / 1024, 0.0, 100.0)]
        [DisplayAttribute("Blur Radius", 1)]
        public double Radius
        {
            get { return radius; }
            set { radius = value; }
        }

        #endregion

        #region PUBLIC METHODS

        public override string ToString()
        {
            return "Unsharp Mask";
        }

        #endregion

        #region CORE FUNCTIONS

        private ImageLock UnsharpMask_ProcessCore(ImageLock imageSrc, double pixelAspect)
        {
            ImageLock imageOut = imageSrc;
            if (strength > 0.0)
            {
                // The clone is the blend target, so the caller's lock is never written.
                imageOut = ImageManager.Instance.Clone(imageSrc);
                GaussianBlur gaussianBlur = new GaussianBlur(radius, radius, ColorChannel.All);
                imageSrc = gaussianBlur.Process(imageSrc, pixelAspect);
                // Alpha is strength + 1, so the default of 0.5 passes 1.5.
                BlendNative(imageOut.Scan0, imageOut.Stride, imageSrc.Scan0, imageSrc.Stride, 
                                                imageOut.Width, imageOut.Height, strength + 1.0);
                // This disposes the blurred copy, since imageSrc was reassigned to the blur
                // result.
                imageSrc.Dispose();
            }
            return imageOut;
        }

        #endregion

    }
}
