/*
 * Wraps one native routine as an in-place filter. Both constructors register a callback with the
 * StandardFilter base, and that callback hands the locked image's buffer, stride and size, plus
 * the GenerateLumaMask flag, to the native Desaturate entry point.
 */
using System;
using System.Runtime.InteropServices;
using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics.FilterLibrary
{
    public class Desaturate:StandardFilter
    {
        [DllImport("CoreGraphics.Native.dll", EntryPoint = "Desaturate")]
        static extern bool DesaturateNative(
            IntPtr ptrDst,
            int cbScanDst,
            int width,
            int height,
            bool convertToMask);

        /// <summary>
        /// Passed to the native call as convertToMask; Glint sets it through GenerateLumaMask
        /// before processing.
        /// </summary>
        private bool lumaMask = false;

        public Desaturate(bool lumaMask)
        {
            this.GenerateLumaMask = lumaMask;
            this.InplaceProcessCore += new StandardFilter.InplaceProcessCallback(Desaturate_InplaceProcessCore);
        }

        public Desaturate()
        {
            // Leaves lumaMask at its default of false.
            this.InplaceProcessCore += new StandardFilter.InplaceProcessCallback(Desaturate_InplaceProcessCore);
        }

        public bool GenerateLumaMask
        {
            get { return lumaMask; }
            set { lumaMask = value; }
        }

        public override string ToString()
        {
            return "Desaturate";
        }

        private void Desaturate_InplaceProcessCore(ImageLock image, double pixelAspect) 
        {
            DesaturateNative(image.Scan0, image.Stride, image.Width, image.Height, lumaMask);
        }
    }
}
