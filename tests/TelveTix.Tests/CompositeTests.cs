/*
 * Pixel-level checks of the compositing routines on small premultiplied images. Each test builds
 * its target and source with the Bgra helpers, runs one Composite or ImageManager operation, and
 * reads single pixels back to compare them with hand-computed bytes. Byte pixels are four bytes
 * apart and float pixels sixteen, and rows are reached through each image's stride. Most byte
 * comparisons allow one step of rounding per channel, and tests that must be exact pass a
 * tolerance of zero. The last test counts channel and luma values of a System.Drawing bitmap
 * through Histogram.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using TelveTix.CoreGraphics;
using Xunit;
using PixelFormat = TelveTix.CoreGraphics.PixelFormat;

namespace TelveTix.Tests
{
	/// <summary>Small images for the pixel tests: bytes are B,G,R,A, premultiplied.</summary>
	internal static class Bgra
	{
		/// <summary>
		/// Asks the image manager for a premultiplied 32-bit image already filled with c.
		/// </summary>
		public static ImageLock Solid(int w, int h, Color c)
		{
			return ImageManager.Instance.GetFilledImageLock(w, h, PixelFormat.PArgb32bpp, c);
		}

		/// <summary>
		/// Calls f once per pixel, row by row, and premultiplies with integer division, so
		/// Color.FromArgb(128, 255, 0, 0) is stored as 0, 0, 128, 128. Partial products round down:
		/// 200 × 128 / 255 gives 100.
		/// </summary>
		public static ImageLock Make(int w, int h, Func<int, int, Color> f)
		{
			ImageLock img = ImageManager.Instance.GetImageLock(w, h, PixelFormat.PArgb32bpp);
			for (int y = 0; y < h; y++)
			{
				for (int x = 0; x < w; x++)
				{
					Color c = f(x, y);
					Set(img, x, y, c.B * c.A / 255, c.G * c.A / 255, c.R * c.A / 255, c.A);
				}
			}
			return img;
		}

		/// <summary>
		/// Writes raw bytes with no premultiplying, so callers pass values already scaled by alpha,
		/// and each int is cut to a byte.
		/// </summary>
		public static void Set(ImageLock img, int x, int y, int b, int g, int r, int a)
		{
			Marshal.Copy(new byte[] { (byte)b, (byte)g, (byte)r, (byte)a }, 0, Addr(img, x, y, 4), 4);
		}

		public static byte[] At(ImageLock img, int x, int y)
		{
			byte[] px = new byte[4];
			Marshal.Copy(Addr(img, x, y, 4), px, 0, 4);
			return px;
		}

		/// <summary>
		/// Reads the four consecutive floats of a PArgbFloat pixel in B, G, R, A order, which is
		/// why the address step here is 16 bytes.
		/// </summary>
		public static float[] AtF(ImageLock img, int x, int y)
		{
			float[] px = new float[4];
			Marshal.Copy(Addr(img, x, y, 16), px, 0, 4);
			return px;
		}

		/// <summary>
		/// Rows are found through Stride rather than width times pixel size, so any padding at row
		/// ends is skipped. The pointer is widened to long before the offset is added.
		/// </summary>
		static IntPtr Addr(ImageLock img, int x, int y, int cbPixel)
		{
			return new IntPtr((long)img.Scan0 + y * img.Stride + x * cbPixel);
		}

		/// <summary>
		/// Checks all four channels and fails on the first one that is off by more than tolerance,
		/// printing the whole pixel in the message.
		/// </summary>
		public static void Near(int[] expected, byte[] actual, int tolerance = 1)
		{
			for (int c = 0; c < 4; c++)
			{
				Assert.True(Math.Abs(expected[c] - actual[c]) <= tolerance,
					string.Format("channel {0}: expected {1} got {2} ({3})", c, expected[c], actual[c], string.Join(",", actual)));
			}
		}
	}

	public class CompositeTests
	{
		[Fact]
		public void Fill_StoresPremultipliedColourInEveryPixel()
		{
			using (ImageLock img = Bgra.Solid(3, 2, Color.Red))
			{
				// Filling replaces rather than blends over the red already there: 255 × 128 / 255
				// gives 128 in red and alpha, and the first and last pixels both hold it.
				Composite.Fill(img, Color.FromArgb(128, 255, 0, 0));
				Bgra.Near(new[] { 0, 0, 128, 128 }, Bgra.At(img, 0, 0));
				Bgra.Near(new[] { 0, 0, 128, 128 }, Bgra.At(img, 2, 1));
			}
		}

		[Fact]
		public void Multiply_ScalesAllFourChannels()
		{
			using (ImageLock img = Bgra.Make(2, 1, (x, y) => Color.FromArgb(255, 50, 100, 200)))
			{
				// Alpha is scaled along with the colours. Stored bytes 200, 100, 50, 255 halved
				// give 100, 50, 25 and 127.5, which the default tolerance accepts as 128.
				Composite.Multiply(img, 0.5);
				Bgra.Near(new[] { 100, 50, 25, 128 }, Bgra.At(img, 1, 0));
			}
		}

		[Fact]
		public void Copy_ConvertsBytesToFloatsAndBack()
		{
			using (ImageLock src = Bgra.Make(2, 2, (x, y) => Color.FromArgb(255, 10 + x, 20 * y, 255)))
			using (ImageLock flt = ImageManager.Instance.GetImageLock(2, 2, PixelFormat.PArgbFloat))
			using (ImageLock back = ImageManager.Instance.GetImageLock(2, 2, PixelFormat.PArgb32bpp))
			{
				// Overwrites one pixel with raw premultiplied bytes so the float check below has
				// exact fractions to expect.
				Bgra.Set(src, 1, 1, 0, 64, 128, 128);
				Composite.Copy(flt, src);
				float[] f = Bgra.AtF(flt, 1, 1);
				// Byte to float is a plain division by 255 per channel, with no un-premultiplying.
				Assert.Equal(new[] { 0f, 64 / 255f, 128 / 255f, 128 / 255f }, f);

				// Converting back must restore every byte of all four pixels exactly, walked as (i
				// % 2, i / 2).
				Composite.Copy(back, flt);
				for (int i = 0; i < 4; i++)
				{
					Assert.Equal(Bgra.At(src, i % 2, i / 2), Bgra.At(back, i % 2, i / 2));
				}
			}
		}

		[Fact]
		public void Copy_FloatsOutOfRangeClampToAlpha()
		{
			using (ImageLock flt = ImageManager.Instance.GetImageLock(1, 1, PixelFormat.PArgbFloat))
			using (ImageLock dst = ImageManager.Instance.GetImageLock(1, 1, PixelFormat.PArgb32bpp))
			{
				// Writes B = 3, G = 0.4, R = −1 and A = 0.5 straight into the float pixel. Blue is
				// capped at alpha (0.5 gives 128), green becomes 0.4 × 255 = 102, and red below
				// zero becomes 0, so no colour channel ends above alpha.
				Marshal.Copy(new float[] { 3f, 0.4f, -1f, 0.5f }, 0, flt.Scan0, 4);
				Composite.Copy(dst, flt);
				Bgra.Near(new[] { 128, 102, 0, 128 }, Bgra.At(dst, 0, 0));
			}
		}

		[Fact]
		public void Copy_SameFormatReplacesEvenWithTransparentPixels()
		{
			using (ImageLock dst = Bgra.Solid(2, 1, Color.Blue))
			using (ImageLock src = Bgra.Make(2, 1, (x, y) => x == 0 ? Color.FromArgb(0, 0, 0, 0) : Color.Red))
			{
				// A copy between images of the same format does not blend, so the fully
				// transparent source pixel wipes the blue one to all zeros.
				Composite.Copy(dst, src);
				Bgra.Near(new[] { 0, 0, 0, 0 }, Bgra.At(dst, 0, 0), 0);
				Bgra.Near(new[] { 0, 0, 255, 255 }, Bgra.At(dst, 1, 0), 0);
			}
		}

		[Fact]
		public void Copy_RejectsOtherSizesAndUnsupportedFormats()
		{
			using (ImageLock a = Bgra.Solid(2, 2, Color.Red))
			using (ImageLock b = Bgra.Solid(3, 2, Color.Red))
			using (ImageLock mask = ImageManager.Instance.GetImageLock(2, 2, PixelFormat.MaskFloat))
			{
				// 2×2 against 3×2 is an argument error, and a mask-format image on either side is
				// not implemented.
				Assert.Throws<ArgumentException>(() => Composite.Copy(a, b));
				Assert.Throws<NotImplementedException>(() => Composite.Copy(a, mask));
				Assert.Throws<NotImplementedException>(() => Composite.Copy(mask, a));
			}
		}

		[Fact]
		public void Convert_ChangesFormatOrReturnsTheSameLock()
		{
			ImageLock img = Bgra.Solid(2, 2, Color.FromArgb(255, 51, 102, 204));
			// Converting to the format the image already has hands back the same object, not a
			// copy.
			Assert.Same(img, ImageManager.Instance.Convert(img, PixelFormat.PArgb32bpp));

			using (ImageLock flt = ImageManager.Instance.Convert(img, PixelFormat.PArgbFloat))
			{
				Assert.Equal(PixelFormat.PArgbFloat, flt.PixelFormat);
				// Colour 51, 102, 204 at full alpha reads back as B 0.8, G 0.4, R 0.2, A 1.
				Assert.Equal(new[] { 0.8f, 0.4f, 0.2f, 1f }, Bgra.AtF(flt, 1, 1));
			}
		}

		[Fact]
		public void OverAndUnder_PutTheSourceInFrontOrBehind()
		{
			Color halfRed = Color.FromArgb(128, 255, 0, 0);
			using (ImageLock over = Bgra.Solid(2, 2, Color.Blue))
			using (ImageLock under = Bgra.Solid(2, 2, halfRed))
			using (ImageLock blue = Bgra.Solid(2, 2, Color.Blue))
			using (ImageLock red = Bgra.Solid(2, 2, halfRed))
			{
				// Half red over opaque blue is source plus target × (1 − 128/255). That gives blue
				// 255 × 127/255 = 127, red 128 and alpha 128 + 127 = 255. Under with the roles
				// swapped must give the same pixel.
				Composite.Over(over, red);
				Composite.Under(under, blue);
				Bgra.Near(new[] { 127, 0, 128, 255 }, Bgra.At(over, 1, 1), 2);
				Assert.Equal(Bgra.At(over, 1, 1), Bgra.At(under, 1, 1));
			}
		}

		[Fact]
		public void OverAndUnder_WithRectanglesTouchOnlyTheTargetRectangle()
		{
			Func<int, int, Color> redDot = (x, y) => x == 3 && y == 3 ? Color.Red : Color.FromArgb(0, 0, 0, 0);
			using (ImageLock over = Bgra.Make(8, 8, redDot))
			using (ImageLock under = Bgra.Make(8, 8, redDot))
			using (ImageLock src = Bgra.Solid(4, 4, Color.Lime))
			{
				// Only the 4×4 target rectangle at (2, 2) takes the lime source. Over covers the
				// red dot at (3, 3). Under keeps the dot in front and shows lime only where the
				// target was transparent, such as (4, 4). Pixels outside the rectangle keep zero
				// alpha.
				Composite.Over(over, new RectangleF(2, 2, 4, 4), src, new RectangleF(0, 0, 4, 4));
				Composite.Under(under, new RectangleF(2, 2, 4, 4), src, new RectangleF(0, 0, 4, 4));

				Bgra.Near(new[] { 0, 255, 0, 255 }, Bgra.At(over, 3, 3), 0);
				Bgra.Near(new[] { 0, 0, 255, 255 }, Bgra.At(under, 3, 3), 0);
				Bgra.Near(new[] { 0, 255, 0, 255 }, Bgra.At(under, 4, 4), 0);
				Assert.Equal(0, Bgra.At(over, 1, 1)[3]);
				Assert.Equal(0, Bgra.At(under, 6, 6)[3]);
			}
		}

		[Fact]
		public void Draw_PlacesTheSourceThroughTheMatrix()
		{
			using (ImageLock dst = Bgra.Solid(4, 4, Color.Black))
			using (ImageLock src = Bgra.Make(2, 2, (x, y) => x == 0 && y == 0 ? Color.White : Color.FromArgb(0, 0, 0, 0)))
			{
				Matrix2D m = new Matrix2D();
				m.Translate(2, 1);
				// Translating by (2, 1) puts the white source pixel at (2, 1). The other three
				// source pixels are transparent, so with SourceOver the black at (3, 2) stays.
				Composite.Draw(dst, src, new RectangleF(0, 0, 2, 2), m, CompositingMode.SourceOver, InterpolationMode.NearestNeighbor);
				Bgra.Near(new[] { 255, 255, 255, 255 }, Bgra.At(dst, 2, 1), 0);
				Bgra.Near(new[] { 0, 0, 0, 255 }, Bgra.At(dst, 0, 0), 0);
				Bgra.Near(new[] { 0, 0, 0, 255 }, Bgra.At(dst, 3, 2), 0);
			}
		}

		[Fact]
		public void Scale_StretchesTheSourceRectangleOverTheTarget()
		{
			using (ImageLock dst = Bgra.Solid(8, 8, Color.Black))
			using (ImageLock src = Bgra.Make(4, 4, (x, y) => x < 2 ? Color.Red : Color.Blue))
			{
				// Stretching 4 to 8 doubles each source column. Source columns 0–1 (red) fill
				// target 0–3 and columns 2–3 (blue) fill 4–7, so (2, 4) is red and (5, 3) blue.
				Composite.Scale(dst, new RectangleF(0, 0, 8, 8), src, new RectangleF(0, 0, 4, 4));
				Bgra.Near(new[] { 0, 0, 255, 255 }, Bgra.At(dst, 2, 4), 0);
				Bgra.Near(new[] { 255, 0, 0, 255 }, Bgra.At(dst, 5, 3), 0);
			}
		}

		[Fact]
		public void CopyChannel_CopiesOneChannelToTheTargetPosition()
		{
			using (ImageLock dst = Bgra.Solid(3, 3, Color.Black))
			using (ImageLock src = Bgra.Make(2, 2, (x, y) => Color.FromArgb(40 + 100 * x + 10 * y, 0, 0, 0)))
			{
				// Source alpha is 40 + 100x + 10y, giving 40, 140, 50 and 150. Copied into blue at
				// offset (1, 1), source (1, 1) lands at (2, 2) as 150 and source (0, 0) at (1, 1)
				// as 40. Other channels and pixels outside keep their black. ColorChannel.All as
				// the target channel is refused.
				Composite.CopyChannel(dst, ColorChannel.Blue, 1, 1, src, ColorChannel.Alpha, new Rectangle(0, 0, 2, 2));
				Bgra.Near(new[] { 150, 0, 0, 255 }, Bgra.At(dst, 2, 2), 0);
				Bgra.Near(new[] { 40, 0, 0, 255 }, Bgra.At(dst, 1, 1), 0);
				Bgra.Near(new[] { 0, 0, 0, 255 }, Bgra.At(dst, 0, 1), 0);
				Assert.Throws<ArgumentException>(() => Composite.CopyChannel(dst, ColorChannel.All, 0, 0, src, ColorChannel.Alpha, new Rectangle(0, 0, 2, 2)));
			}
		}

		[Fact]
		public void CopyChannel_ClipsToBothImages()
		{
			// red is 10 + 50x + 20y; what is clipped off one side moves the other side's offset too
			using (ImageLock src = Bgra.Make(4, 4, (x, y) => Color.FromArgb(10 + 50 * x + 20 * y, 0, 0)))
			using (ImageLock dst = Bgra.Solid(3, 3, Color.Black))
			using (ImageLock dst2 = Bgra.Solid(3, 3, Color.Black))
			{
				// Offset x = −1 cuts source column 0, so target (tx, ty) takes source (tx + 1, ty
				// − 1). Target (2, 1) gets source (3, 0) = 160, target (0, 2) gets source (1, 1) =
				// 80, and target row 0 stays untouched.
				Composite.CopyChannel(dst, ColorChannel.Green, -1, 1, src, ColorChannel.Red, new Rectangle(0, 0, 4, 4));
				Assert.Equal(160, Bgra.At(dst, 2, 1)[1]);
				Assert.Equal(80, Bgra.At(dst, 0, 2)[1]);
				Assert.Equal(0, Bgra.At(dst, 2, 0)[1]);

				// The rectangle starting at (−1, −1) is cut to start at source (0, 0), and the
				// target offset moves by the same pixel. Target (1, 1) gets 10 and target (2, 2)
				// gets source (1, 1) = 80, while target row 0 and column 0 stay 0.
				Composite.CopyChannel(dst2, ColorChannel.Green, 0, 0, src, ColorChannel.Red, new Rectangle(-1, -1, 9, 9));
				Assert.Equal(10, Bgra.At(dst2, 1, 1)[1]);
				Assert.Equal(80, Bgra.At(dst2, 2, 2)[1]);
				Assert.Equal(0, Bgra.At(dst2, 0, 2)[1]);
				Assert.Equal(0, Bgra.At(dst2, 2, 0)[1]);
			}
		}

		// dst (30,60,100,128) and src (100,40,0,200), bytes B,G,R,A
		[Theory]
		[InlineData(Composite.CompositeMode.Copy, 100, 40, 0, 200)]
		[InlineData(Composite.CompositeMode.Over, 106, 53, 22, 228)]
		[InlineData(Composite.CompositeMode.Under, 80, 80, 100, 228)]
		[InlineData(Composite.CompositeMode.Add, 130, 100, 100, 255)]
		[InlineData(Composite.CompositeMode.Multiply, 12, 9, 0, 100)]
		[InlineData(Composite.CompositeMode.Overlay, 24, 19, 0, 200)]
		[InlineData(Composite.CompositeMode.Screen, 118, 91, 100, 228)]
		[InlineData(Composite.CompositeMode.Average, 65, 50, 50, 164)]
		public void CompositeOp_CombinesPremultipliedChannelsByMode(Composite.CompositeMode mode, int b, int g, int r, int a)
		{
			using (ImageLock dst = ImageManager.Instance.GetImageLock(3, 2, PixelFormat.PArgb32bpp))
			using (ImageLock src = ImageManager.Instance.GetImageLock(3, 2, PixelFormat.PArgb32bpp))
			{
				for (int i = 0; i < 6; i++)
				{
					Bgra.Set(dst, i % 3, i / 3, 30, 60, 100, 128);
					Bgra.Set(src, i % 3, i / 3, 100, 40, 0, 200);
				}
				// Only the last pixel, (2, 1), is checked. Over is src + dst × (1 − 200/255), so
				// blue is 100 + 30 × 0.216 ≈ 106. Add saturates alpha 128 + 200 at 255. Multiply
				// is dst × src / 255, so blue is 30 × 100 / 255 ≈ 12. Average halves each sum, so
				// blue is (30 + 100) / 2 = 65.
				Composite.CompositeOp(dst, src, mode, 1.0);
				Bgra.Near(new[] { b, g, r, a }, Bgra.At(dst, 2, 1));
			}
		}

		[Theory]
		[InlineData(0.5, 80)]
		[InlineData(1.0 / 512, 30)]
		[InlineData(4.0, 130)]
		public void CompositeOp_LevelMovesPartWayAndIsBounded(double level, int blue)
		{
			using (ImageLock dst = ImageManager.Instance.GetImageLock(1, 1, PixelFormat.PArgb32bpp))
			using (ImageLock src = ImageManager.Instance.GetImageLock(1, 1, PixelFormat.PArgb32bpp))
			{
				Bgra.Set(dst, 0, 0, 30, 60, 100, 128);
				Bgra.Set(src, 0, 0, 100, 40, 0, 200);
				// Level moves the target part way toward the full Add result, whose blue goes from
				// 30 to 130. Level 0.5 gives 80, level 1/512 stays at 30 after rounding, and level
				// 4 is held at 130 instead of overshooting.
				Composite.CompositeOp(dst, src, Composite.CompositeMode.Add, level);
				Assert.InRange(Bgra.At(dst, 0, 0)[0], blue - 1, blue + 1);
			}
		}

		[Fact]
		public void CompositeOp_WithRectanglesChangesOnlyTheTarget()
		{
			using (ImageLock dst = Bgra.Solid(4, 4, Color.Black))
			using (ImageLock src = Bgra.Solid(2, 2, Color.FromArgb(255, 100, 100, 100)))
			using (ImageLock dst2 = Bgra.Solid(8, 8, Color.Black))
			{
				// A 2×2 source into a same-sized target rectangle at (1, 2) adds red 100 at (1, 2)
				// and (2, 3) only. The neighbours (0, 2) and (1, 1) stay 0.
				Composite.CompositeOp(dst, new RectangleF(1, 2, 2, 2), src, new RectangleF(0, 0, 2, 2), Composite.CompositeMode.Add, 1.0);
				Assert.Equal(100, Bgra.At(dst, 1, 2)[2]);
				Assert.Equal(100, Bgra.At(dst, 2, 3)[2]);
				Assert.Equal(0, Bgra.At(dst, 0, 2)[2]);
				Assert.Equal(0, Bgra.At(dst, 1, 1)[2]);

				// a scaled source goes through a temporary image first
				Composite.CompositeOp(dst2, new RectangleF(0, 0, 8, 8), src, new RectangleF(0, 0, 2, 2), Composite.CompositeMode.Add, 1.0);
				Assert.InRange(Bgra.At(dst2, 3, 4)[2], 95, 105);
			}

			// a sub-pixel placement reads the scaled rows in place: the next row's green start never shows at the right
			using (ImageLock dst = Bgra.Solid(8, 8, Color.FromArgb(0, 0, 0, 0)))
			using (ImageLock src = Bgra.Make(4, 4, (x, y) => x == 0 ? Color.Lime : Color.Red))
			{
				// Shifted by half a pixel, target column 4 is covered half by source column 3
				// (red) and half by nothing, so its green must be 0 on rows 0–4. Target (2, 2)
				// lies wholly on red source pixels, so it is exact.
				Composite.CompositeOp(dst, new RectangleF(0.5f, 0.5f, 4, 4), src, new RectangleF(0, 0, 4, 4), Composite.CompositeMode.Add, 1.0);
				Assert.Equal(new byte[] { 0, 0, 255, 255 }, Bgra.At(dst, 2, 2));
				for (int y = 0; y < 5; y++)
				{
					Assert.Equal(0, Bgra.At(dst, 4, y)[1]);
				}
			}

			// what clipping cuts off either rectangle comes off the other, scaled: nothing stretches or slides
			using (ImageLock src = Bgra.Make(4, 4, (x, y) => x < 2 ? Color.Lime : Color.Red))
			using (ImageLock dst = Bgra.Solid(4, 4, Color.FromArgb(0, 0, 0, 0)))
			using (ImageLock dst2 = Bgra.Solid(4, 4, Color.FromArgb(0, 0, 0, 0)))
			{
				// Source column −1 does not exist, so target column 0 gets nothing. Target columns
				// 1–3 take source columns 0–2 one to one: lime, lime, red.
				Composite.CompositeOp(dst, new RectangleF(0, 0, 4, 4), src, new RectangleF(-1, 0, 4, 4), Composite.CompositeMode.Add, 1.0);
				Assert.Equal(new byte[] { 0, 0, 0, 0 }, Bgra.At(dst, 0, 1));
				Assert.Equal(new byte[] { 0, 255, 0, 255 }, Bgra.At(dst, 2, 1));
				Assert.Equal(new byte[] { 0, 0, 255, 255 }, Bgra.At(dst, 3, 1));

				// At scale 2, target columns −2 and −1 belong to source column 0. Clipping them
				// leaves target 0–1 for source column 1 (lime) and target 2–3 for source column 2
				// (red).
				Composite.CompositeOp(dst2, new RectangleF(-2, 0, 8, 8), src, new RectangleF(0, 0, 4, 4), Composite.CompositeMode.Add, 1.0);
				Assert.Equal(new byte[] { 0, 255, 0, 255 }, Bgra.At(dst2, 0, 1));
				Assert.Equal(new byte[] { 0, 0, 255, 255 }, Bgra.At(dst2, 3, 1));
			}
		}

		[Fact]
		public void Histogram_CountsEachChannelAndLuma()
		{
			using (Bitmap bmp = new Bitmap(4, 2))
			{
				for (int i = 0; i < 8; i++)
				{
					// Indices 0–4 are red, 5–6 green and 7 blue, laid out row by row over the 4×2
					// bitmap.
					bmp.SetPixel(i % 4, i / 4, i < 5 ? Color.Red : i < 7 ? Color.FromArgb(0, 255, 0) : Color.Blue);
				}
				Histogram h = new Histogram(bmp);

				Assert.Equal(8, h.Samples);
				Assert.Equal(5, h.Red[255]);
				Assert.Equal(3, h.Red[0]);
				Assert.Equal(2, h.Green[255]);
				Assert.Equal(1, h.Blue[255]);
				Assert.Equal(7, h.Blue[0]);
				// Each pure colour's luma bin is its weight times 255: red 0.299 × 255 ≈ 76, green
				// 0.587 × 255 ≈ 150, blue 0.114 × 255 ≈ 29. Max equals 7, the count of the fullest
				// bin here, Blue[0].
				Assert.Equal(5, h.Luma[76]);
				Assert.Equal(2, h.Luma[150]);
				Assert.Equal(1, h.Luma[29]);
				Assert.Equal(7, h.Max);
			}
			// A null bitmap yields an empty histogram rather than an exception.
			Histogram none = new Histogram(null);
			Assert.Equal(0, none.Samples);
			Assert.Equal(0, none.Max);
		}
	}
}
