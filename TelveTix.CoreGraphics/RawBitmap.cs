/*
 * Allocates an unmanaged pixel buffer whose bytes per pixel depend on the format: 1 for Mask8bpp,
 * 16 for PArgbFloat and 4 for any other format. ImageLock reads Scan0 and Stride to address rows.
 * Dispose or the finalizer frees the memory.
 */
using System;
using TelveTix.CorePrimitives;
using System.Runtime.InteropServices;

namespace TelveTix.CoreGraphics
{
	/// <summary>
	/// A bitmap in unmanaged memory, for the pixel formats GDI+ has no bitmap for.
	/// </summary>
	public class RawBitmap : IDisposable
	{
		private IntPtr scan0;
		private int stride;
		private int width;
		private int height;
		private PixelFormat pixelFormat;

		public RawBitmap(int cx, int cy, PixelFormat pxlFmt)
		{
			int cbPixel;

			switch (pxlFmt)
			{
				case PixelFormat.Mask8bpp:
					cbPixel = 1;
					break;
				case PixelFormat.PArgbFloat:
					cbPixel = 4 * sizeof(float);
					break;
				default:
					cbPixel = 4;
					break;
			}

			width = cx;
			height = cy;
			pixelFormat = pxlFmt;
			// rows start on 16 byte boundaries
			stride = Macro.alignPow2(cx * cbPixel, 16);
			// The long product keeps large images from overflowing int; AllocHGlobal does not
			// clear the memory.
			scan0 = Marshal.AllocHGlobal(new IntPtr((long)stride * cy));
		}

		~RawBitmap()
		{
			Free();
		}

		public int Width { get { return width; } }

		public int Height { get { return height; } }

		public PixelFormat PixelFormat { get { return pixelFormat; } }

		internal IntPtr Scan0 { get { return scan0; } }

		internal int Stride { get { return stride; } }

		public void Dispose()
		{
			Free();
			// The memory is already freed, so the finalizer has nothing left to do.
			GC.SuppressFinalize(this);
		}

		private void Free()
		{
			// Zeroing the pointer makes a second Free do nothing.
			if (scan0 != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(scan0);
				scan0 = IntPtr.Zero;
			}
		}
	}
}
