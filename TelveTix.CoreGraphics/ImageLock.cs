using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace TelveTix.CoreGraphics
{
	/// <summary>
	/// A pixel buffer held locked for the life of the lock: the whole of a GDI+ bitmap, or a raw bitmap.
	/// When an owner is given, disposing the lock hands the buffer back to the owner's pool.
	/// </summary>
	public class ImageLock : IDisposable
	{
		private object buffer;
		private Bitmap bitmap;
		private BitmapData bitmapData;
		private ImageManager owner;
		private bool disposed = false;

		private int width;
		private int height;
		private int stride;
		private IntPtr scan0;
		private PixelFormat pixelFormat;

		public ImageLock(Bitmap bitmap, ImageManager.LockType lockType, ImageManager owner)
		{
			ImageLockMode mode = (lockType == ImageManager.LockType.Read) ? ImageLockMode.ReadOnly : ImageLockMode.ReadWrite;

			this.buffer = bitmap;
			this.bitmap = bitmap;
			this.owner = owner;
			// Always asks for Format32bppPArgb whatever the bitmap's own format, so GDI+ converts
			// where needed and callers can count on PArgb32bpp.
			this.bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), mode, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

			width = bitmapData.Width;
			height = bitmapData.Height;
			stride = bitmapData.Stride;
			scan0 = bitmapData.Scan0;
			pixelFormat = PixelFormat.PArgb32bpp;
		}

		/// <summary>
		/// There is no LockBits here, so bitmapData stays null and Dispose has nothing to unlock.
		/// The lock type has no effect on a raw bitmap.
		/// </summary>
		public ImageLock(RawBitmap rawbitmap, ImageManager.LockType lockType, ImageManager owner)
		{
			this.buffer = rawbitmap;
			this.owner = owner;

			width = rawbitmap.Width;
			height = rawbitmap.Height;
			stride = rawbitmap.Stride;
			scan0 = rawbitmap.Scan0;
			pixelFormat = rawbitmap.PixelFormat;
		}

		public int Width { get { return width; } }

		public int Height { get { return height; } }

		/// <summary>
		/// Bytes from one row to the next.
		/// </summary>
		public int Stride { get { return stride; } }

		public IntPtr Scan0 { get { return scan0; } }

		public PixelFormat PixelFormat { get { return pixelFormat; } }

		/// <summary>
		/// A new lock from the manager, of the same size and format, holding a copy of the pixels.
		/// </summary>
		public static ImageLock Clone(ImageLock imageLock, ImageManager manager)
		{
			ImageLock clone = manager.GetImageLock(imageLock.Width, imageLock.Height, imageLock.PixelFormat);
			clone.Copy(imageLock);
			return clone;
		}

		/// <summary>
		/// Copies the rows of the source, of the same size and format, into this buffer.
		/// </summary>
		public unsafe void Copy(ImageLock src)
		{
			// Copies the smaller stride and the smaller height, so mismatched buffers are cut
			// short rather than overrun. For example, strides of 400 and 320 copy 320 bytes per
			// row.
			int cbRow = Math.Min(stride, src.stride);
			int rows = Math.Min(height, src.height);

			for (int y = 0; y < rows; y++)
			{
				// The long cast keeps the row offset from overflowing int on tall, wide images.
				Buffer.MemoryCopy((byte*)src.scan0 + (long)y * src.stride, (byte*)scan0 + (long)y * stride, cbRow, cbRow);
			}
		}

		public void Dispose()
		{
			// A second Dispose returns at once, so the buffer goes back to the pool only once.
			if (disposed)
			{
				return;
			}
			disposed = true;

			if (bitmapData != null)
			{
				bitmap.UnlockBits(bitmapData);
				bitmapData = null;
			}

			if (owner != null)
			{
				owner.ReturnToPool(buffer);
			}
		}
	}
}
