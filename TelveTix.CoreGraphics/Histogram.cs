/*
 * Counts how often each 0–255 level occurs in a bitmap. The pixels are locked as 32bpp
 * premultiplied ARGB, and the raw buffer goes to a native routine that fills the red, green, blue
 * and luma arrays and returns the value kept in Max.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics {
	public class Histogram {
		public readonly int Max = 0;
		public readonly int Samples = 0;
		public readonly int[] Red = new int[256];
		public readonly int[] Green = new int[256];
		public readonly int[] Blue = new int[256];
		public readonly int[] Alpha = new int[256];
		public readonly int[] Luma = new int[256];

		public Histogram ()
		{
		}

		public Histogram (Image image)
		{
			try {
				if (image != null) {
					Bitmap bmp = (Bitmap)image;
					Rectangle r = new Rectangle (0, 0, bmp.Width, bmp.Height);

					// Asking for one fixed pixel format gives the native code the same 4-byte
					// layout whatever format the source uses; the finally block unlocks the bits
					// even if the native call throws.
					BitmapData data = bmp.LockBits (r, ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
					try {
						Max = HistogramNative (data.Scan0, data.Stride, data.Width, data.Height, Red, Green, Blue, Luma);
					} finally {
						bmp.UnlockBits (data);
					}

					// For example, a 640x480 image gives 307200. Any exception, including a failed
					// Bitmap cast, is swallowed and leaves every field at zero.
					Samples = (image.Width * image.Height);
				}
			} catch (Exception) {
			}
		}

		[DllImport ("CoreGraphics.Native.dll", EntryPoint = "Histogram")]
		static extern int HistogramNative (System.IntPtr ptr, int cbScan, int width, int height, int[] red, int[] green, int[] blue, int[] luma);
	}
}
