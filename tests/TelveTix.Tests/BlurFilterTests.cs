/*
 * Xunit tests that run blur, sharpen and edge filters over small synthetic images and check chosen
 * pixels, alpha values or sums. Px builds an image from a colour function and reads the stored
 * bytes back. Each test makes an input, sends it through StandardFilter.Process at scale 1.0 and
 * asserts on a few positions. Blur amounts are fractions of the image size, so 0.25 on a 64 px
 * wide image blurs across 16 px. The last test draws a node tree into an image instead of calling
 * a filter directly.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.FilterLibrary;
using TelveTix.CoreGraphics.NodeLibrary;
using TelveTix.CoreGraphics.ParamLibrary;
using Xunit;

namespace TelveTix.Tests
{
	/// <summary>
	/// Small PArgb32bpp images made and read pixel by pixel for the filter tests.
	/// </summary>
	internal static class Px
	{
		/// <summary>unnamed, so they compare equal to the colours read back by At</summary>
		public static readonly Color White = Color.FromArgb(255, 255, 255, 255), Black = Color.FromArgb(255, 0, 0, 0);

		public static ImageLock Make(int w, int h, Func<int, int, Color> color)
		{
			return Bgra.Make(w, h, color);
		}

		/// <summary>the stored (premultiplied) bytes of a pixel</summary>
		public static Color At(ImageLock img, int x, int y)
		{
			// Pixels are four bytes apart and rows Stride bytes apart. On little-endian hardware
			// the int read from B, G, R, A bytes is the 0xAARRGGBB value that Color.FromArgb
			// takes.
			return Color.FromArgb(Marshal.ReadInt32(img.Scan0, y * img.Stride + x * 4));
		}

		public static int Sum(Color c)
		{
			return c.R + c.G + c.B;
		}

		/// <summary>a dark opaque image with a white block of size×size whose top left is (bx, by)</summary>
		public static ImageLock Block(int w, int h, int bx, int by, int size)
		{
			// Inside the block the colour is pure white and elsewhere grey 40, so a channel sum
			// near 3 × 40 = 120 means untouched background in the radial tests.
			return Make(w, h, (x, y) => x >= bx && x < bx + size && y >= by && y < by + size ? Color.White : Color.FromArgb(40, 40, 40));
		}

		public static ImageLock Run(StandardFilter filter, ImageLock img)
		{
			return filter.Process(img, 1.0);
		}
	}

	public class BlurFilterTests
	{
		static ImageLock Edge()
		{
			// A hard edge: 32 white columns and then 32 black ones. A blur that keeps the mean
			// leaves a row's blue sum near 32 × 255 = 8160.
			return Px.Make(64, 8, (x, y) => x < 32 ? Color.White : Color.Black);
		}

		[Fact]
		public void GaussianBlurSpreadsAnEdgeAndKeepsTheMean()
		{
			// 0.25 of the 64 px width is a 16 px blur along x only.
			using (ImageLock img = Px.Run(new GaussianBlur(0.25, 0, ColorChannel.All), Edge()))
			{
				// prev starts at 255 so that the first pixel passes the check that blue never
				// rises from left to right.
				int sum = 0, prev = 255;
				for (int x = 0; x < 64; x++)
				{
					Color c = Px.At(img, x, 4);
					Assert.Equal(255, c.A);
					Assert.True(c.B <= prev);
					prev = c.B;
					sum += c.B;
				}
				// Columns 20 and 44 are 12 px from the edge, beyond half of the 16 px blur, so
				// they keep pure white and pure black.
				Assert.Equal(255, Px.At(img, 20, 4).B);
				Assert.InRange(Px.At(img, 30, 4).B, 129, 254);
				Assert.InRange(Px.At(img, 33, 4).B, 1, 126);
				Assert.Equal(0, Px.At(img, 44, 4).B);
				// The sum of the 64 blue bytes may differ from 8160 by at most 8.
				Assert.InRange(sum, 32 * 255 - 8, 32 * 255 + 8);
			}
		}

		[Theory]
		[InlineData(0.4, 0.0)]
		[InlineData(0.0, 0.4)]
		[InlineData(0.4, 0.4)]
		public void GaussianBlurSpreadsOnlyAlongItsAxes(double horz, double vert)
		{
			// One opaque white pixel at (10,10) on transparent ground. 0.4 of 21 px is about 8 px,
			// so a pixel two steps away lies within reach along any blurred axis.
			using (ImageLock img = Px.Run(new GaussianBlur(horz, vert, ColorChannel.All), Px.Make(21, 21, (x, y) => x == 10 && y == 10 ? Color.White : Color.FromArgb(0, 0, 0, 0))))
			{
				Assert.Equal(horz > 0, Px.At(img, 12, 10).A > 0);
				Assert.Equal(vert > 0, Px.At(img, 10, 12).A > 0);
				// (12,12) lies off both axes, so it gains coverage only when both passes run.
				Assert.Equal(horz > 0 && vert > 0, Px.At(img, 12, 12).A > 0);
			}
		}

		[Fact]
		public void GaussianBlurInPixelsMatchesTheSameWidthInPercent()
		{
			// 16 pixels in Pixel units equals 0.25 × 64, so the two results must match byte for
			// byte.
			GaussianBlur pixels = new GaussianBlur(16, 0, ColorChannel.All);
			pixels.DefaultUnitType = StandardFilter.FilterUnit.Pixel;
			using (ImageLock a = Px.Run(pixels, Edge()))
			using (ImageLock b = Px.Run(new GaussianBlur(0.25, 0, ColorChannel.All), Edge()))
			{
				for (int x = 0; x < 64; x++)
					Assert.Equal(Px.At(b, x, 4), Px.At(a, x, 4));
				// This guards against both filters doing nothing: column 31, the last white one,
				// must have been darkened.
				Assert.NotEqual(Px.White, Px.At(a, 31, 4));
			}
		}

		[Fact]
		public void GaussianBlurOfOneChannelScalesItAndKeepsTheOthers()
		{
			// Only blue is blurred, and afterwards it is scaled by 0.5 and shifted by 10. So 200
			// becomes 110 and 0 becomes 10, while red 30 and green 60 stay as they are.
			GaussianBlur blur = new GaussianBlur(0.25, 0, ColorChannel.Blue);
			blur.ChannelBlurScale = 0.5;
			blur.ChannelBlurOffset = 10;
			using (ImageLock img = Px.Run(blur, Px.Make(64, 8, (x, y) => Color.FromArgb(255, 30, 60, x < 32 ? 200 : 0))))
			{
				Assert.Equal(Color.FromArgb(255, 30, 60, 110), Px.At(img, 10, 2));
				Assert.Equal(Color.FromArgb(255, 30, 60, 10), Px.At(img, 54, 2));
				Color edge = Px.At(img, 32, 2);
				Assert.InRange(edge.B, 11, 109);
				Assert.Equal(Color.FromArgb(255, 30, 60), Color.FromArgb(edge.A, edge.R, edge.G));
			}
		}

		[Fact]
		public void GaussianBlurPerRowAmountsBlurOnlyTheRowsThatAskForIt()
		{
			// Amount 0.25 at the top and 0 at half height. Row 12 lies at 0.75 of the 16 rows,
			// past the zero key, so it keeps its hard edge even though the constructor asked for
			// 0.25.
			GradientEvaluator rows = new GradientEvaluator();
			rows.AddValue(0.0, 0.25);
			rows.AddValue(0.5, 0.0);
			GaussianBlur blur = new GaussianBlur(0.25, 0, ColorChannel.All);
			blur.vHorizontalBlur = rows;
			using (ImageLock img = Px.Run(blur, Px.Make(64, 16, (x, y) => x < 32 ? Color.White : Color.Black)))
			{
				Assert.InRange(Px.At(img, 33, 0).B, 1, 126);
				Assert.Equal(0, Px.At(img, 33, 12).B);
				Assert.Equal(255, Px.At(img, 31, 12).B);
			}
		}

		[Fact]
		public void GaussianBlurOfFloatPixelsIsNotClamped()
		{
			// PArgbFloat holds four floats per pixel. Each row is copied to Scan0 + y × Stride.
			ImageLock img = ImageManager.Instance.GetImageLock(32, 4, TelveTix.CoreGraphics.PixelFormat.PArgbFloat);
			float[] row = new float[32 * 4];
			for (int x = 0; x < 32; x++)
				for (int c = 0; c < 4; c++)
					row[x * 4 + c] = x < 16 ? 4f : 0f;
			for (int y = 0; y < 4; y++)
				Marshal.Copy(row, 0, img.Scan0 + y * img.Stride, row.Length);

			using (ImageLock result = Px.Run(new GaussianBlur(0.5, 0, ColorChannel.All), img))
			{
				Marshal.Copy(result.Scan0 + 2 * result.Stride, row, 0, row.Length);
				float sum = 0;
				for (int x = 0; x < 32; x++)
					sum += row[x * 4];
				// Pixel 0 is 16 px from the edge, beyond half of the 0.5 × 32 = 16 px blur.
				Assert.Equal(4f, row[0], 3);
				Assert.InRange(row[15 * 4], 2.01f, 3.99f);
				Assert.InRange(row[16 * 4], 0.01f, 1.99f);
				Assert.Equal(64f, sum, 2);
			}
		}

		[Theory]
		[InlineData(false, 0.25)]
		[InlineData(true, 0.0)]
		public void GaussianBlurLeavesTheImageWhenDisabledOrZero(bool enabled, double amount)
		{
			// Both cases pass the same amount on both axes: one disables the filter, the other
			// gives zero. Either way the edge between columns 31 and 32 stays hard.
			GaussianBlur blur = new GaussianBlur(amount, amount, ColorChannel.All);
			blur.Enabled = enabled;
			using (ImageLock img = Px.Run(blur, Edge()))
			{
				Assert.Equal(Px.White, Px.At(img, 31, 4));
				Assert.Equal(Px.Black, Px.At(img, 32, 4));
			}
		}

		[Fact]
		public void BlurFiltersGrowTheirBoundsByHalfTheBlurAndAMargin()
		{
			RectangleF rect = new RectangleF(0, 0, 64, 32);
			GaussianBlur gauss = new GaussianBlur(0.25, 0.5, ColorChannel.All);
			// For the Gaussian blur, 0.25 of 64 and 0.5 of 32 are both 16 px, so each side grows
			// by half of that, 8, plus the 6 the expected rectangle adds, giving 14.
			Assert.Equal(RectangleF.FromLTRB(-14, -14, 78, 46), gauss.ModifyBoundingRect(rect, 1.0));
			Assert.Equal(RectangleF.FromLTRB(-14, -10, 78, 42), new DirectionalBlur(0.25, 30, ColorChannel.All).ModifyBoundingRect(rect, 1.0));
			// With ExpandBoundingBox off, and likewise for a disabled filter, the rectangle comes
			// back unchanged.
			gauss.ExpandBoundingBox = false;
			Assert.Equal(rect, gauss.ModifyBoundingRect(rect, 1.0));
			DirectionalBlur off = new DirectionalBlur(0.25, 30, ColorChannel.All);
			off.Enabled = false;
			Assert.Equal(rect, off.ModifyBoundingRect(rect, 1.0));
		}

		// a white 3x3 dot in the middle of a transparent image, blurred 24 px along an angle (folded into -90..90);
		// the streak must run along (sin a, -cos a) and not across it
		[Theory]
		[InlineData(0)]
		[InlineData(30)]
		[InlineData(45)]
		[InlineData(60)]
		[InlineData(90)]
		[InlineData(-30)]
		[InlineData(-60)]
		[InlineData(135)]
		public void DirectionalBlurStreaksAlongItsAngle(double angle)
		{
			// 24/41 of the 41 px width is the 24 px streak length.
			DirectionalBlur blur = new DirectionalBlur(24.0 / 41, 0, ColorChannel.All);
			blur.Angle = angle;
			using (ImageLock img = Px.Run(blur, Px.Make(41, 41, (x, y) => Math.Abs(x - 20) <= 1 && Math.Abs(y - 20) <= 1 ? Color.White : Color.FromArgb(0, 0, 0, 0))))
			{
				// blur.Angle is read back instead of the test argument, so 135 is checked at its
				// folded value.
				double a = blur.Angle * Math.PI / 180;
				// at turns a step along the streak and a step across it into pixel coordinates.
				// The streak runs along (sin a, -cos a) and the crossing direction is (cos a, sin
				// a), so at angle 0 the streak runs straight up and down.
				Func<double, double, Color> at = (along, across) => Px.At(img,
					(int)Math.Round(20 + along * Math.Sin(a) + across * Math.Cos(a)),
					(int)Math.Round(20 - along * Math.Cos(a) + across * Math.Sin(a)));
				Assert.True(at(4, 0).A > 20);
				Assert.True(at(-4, 0).A > 20);
				// Four pixels across the streak lie outside the 3×3 dot and must stay nearly
				// empty.
				Assert.True(at(0, 4).A < 3);
				Assert.True(at(0, -4).A < 3);
				Assert.Equal(0, Px.At(img, 2, 2).A);
			}
		}

		[Fact]
		public void DirectionalBlurOfOneChannelLeavesTheOthersInPlace()
		{
			DirectionalBlur blur = new DirectionalBlur(12.0 / 41, 60, ColorChannel.Green);
			using (ImageLock img = Px.Run(blur, Px.Make(41, 41, (x, y) => Math.Abs(x - 20) <= 3 && Math.Abs(y - 20) <= 3 ? Color.White : Color.Black)))
			{
				// (25,17) is 5 px right of and 3 px above the centre, about 6 px along the 60°
				// streak and just outside the 7×7 block.
				Color streak = Px.At(img, 25, 17), middle = Px.At(img, 20, 20);
				Assert.True(streak.G > 20);
				// Red and blue stay at the black background there and at white in the middle, so
				// only green moved.
				Assert.Equal(0, streak.R | streak.B);
				Assert.Equal(255, middle.R & middle.B);
				Assert.Equal(255, Px.At(img, 0, 0).A);
			}
		}

		// a white block right of the centre: a zoom streaks it outward along the radius, a spin clockwise around the centre
		[Theory]
		[InlineData(RadialBlur.BlurType.Zoom, 58, 31, 20, 31)]
		[InlineData(RadialBlur.BlurType.Spin, 42, 40, 58, 31)]
		public void RadialBlurSmearsAlongItsKind(RadialBlur.BlurType type, int litX, int litY, int darkX, int darkY)
		{
			// The centre (0.5, 0.5) of a 64 px image is (32,32). The white block spans x 40–47 and
			// y 28–35, to the right of it.
			using (ImageLock img = Px.Run(new RadialBlur(0.6, 0.5, 0.5, type), Px.Block(64, 64, 40, 28, 8)))
			{
				// Zoom lights (58,31), further out on the radius, and not (20,31), across the
				// centre. Spin lights (42,40) below the block, clockwise on screen with y pointing
				// down, and not (58,31).
				Assert.True(Px.Sum(Px.At(img, litX, litY)) > 3 * 40 + 30);
				Assert.True(Px.Sum(Px.At(img, darkX, darkY)) < 3 * 40 + 10);
				// (44,31) lies inside the block and stays bright for both kinds.
				Assert.True(Px.Sum(Px.At(img, 44, 31)) > 3 * 40 + 30);
			}
		}

		[Fact]
		public void RadialBlurWithoutAmountLeavesTheImage()
		{
			using (ImageLock img = Px.Run(new RadialBlur(0, 0.5, 0.5, RadialBlur.BlurType.Zoom), Px.Block(64, 64, 40, 28, 8)))
			{
				// With amount 0 the block edge stays sharp: (40,28) is white and (48,28), just
				// past the block, is grey.
				Assert.Equal(Px.White, Px.At(img, 40, 28));
				Assert.Equal(Color.FromArgb(40, 40, 40), Px.At(img, 48, 28));
			}
		}

		// left: a fine checkerboard the edge detector cannot see; right: a hard black/white step
		static ImageLock Texture()
		{
			// The checker squares differ by 60 levels.
			return Px.Make(48, 32, (x, y) => x < 24 ? ((x + y) % 2 == 0 ? Color.FromArgb(90, 90, 90) : Color.FromArgb(150, 150, 150)) : (x < 36 ? Color.Black : Color.White));
		}

		[Theory]
		[InlineData(SelectiveBlur.DebugShowState.Final)]
		[InlineData(SelectiveBlur.DebugShowState.Blurred)]
		[InlineData(SelectiveBlur.DebugShowState.Mask)]
		public void SelectiveBlurBlursTheFlatAreasAndKeepsTheEdges(SelectiveBlur.DebugShowState show)
		{
			SelectiveBlur blur = new SelectiveBlur();
			blur.BlurRadius = 0.1;
			// ShowOption chooses the output: the mask, the fully blurred image, or the final mix.
			blur.ShowOption = show;
			using (ImageLock img = Px.Run(blur, Texture()))
			{
				int checker = Math.Abs(Px.At(img, 10, 10).G - Px.At(img, 11, 10).G);
				if (show == SelectiveBlur.DebugShowState.Mask)
				{
					// In the mask the flat checkerboard has zero alpha and the step at column 36
					// is strongly marked.
					Assert.Equal(0, Px.At(img, 10, 10).A);
					Assert.True(Px.At(img, 36, 10).A > 200);
					return;
				}
				// Blurring lowers the checker's 60-level contrast below 30 in both blurred views.
				Assert.True(checker < 30);
				bool edgeKept = Px.At(img, 35, 10) == Px.Black && Px.At(img, 36, 10) == Px.White;
				// Only Final keeps the original edge pixels; the Blurred view softens the step as
				// well.
				Assert.Equal(show == SelectiveBlur.DebugShowState.Final, edgeKept);
			}
		}

		[Theory]
		[InlineData(1.0)]
		[InlineData(0.0)]
		public void UnsharpMaskOvershootsBothSidesOfAnEdge(double strength)
		{
			UnsharpMask sharpen = new UnsharpMask();
			sharpen.Radius = 0.1;
			sharpen.Strength = strength;
			using (ImageLock img = Px.Run(sharpen, Px.Make(48, 8, (x, y) => x < 24 ? Color.FromArgb(64, 64, 64) : Color.FromArgb(192, 192, 192))))
			{
				// With strength 1 the two pixels beside the edge overshoot past 64 and 192. With
				// strength 0 they stay; pixels 16 px away hold 64 and 192 in both cases.
				Assert.Equal(strength > 0, Px.At(img, 23, 4).G < 60);
				Assert.Equal(strength > 0, Px.At(img, 24, 4).G > 196);
				Assert.Equal(64, Px.At(img, 8, 4).G);
				Assert.Equal(192, Px.At(img, 40, 4).G);
				Assert.Equal(255, Px.At(img, 23, 4).A);
			}
		}

		[Theory]
		[InlineData(SelectiveSharpen.ShowState.Final)]
		[InlineData(SelectiveSharpen.ShowState.Sharpened)]
		[InlineData(SelectiveSharpen.ShowState.Mask)]
		public void SelectiveSharpenSharpensOnlyNearEdges(SelectiveSharpen.ShowState show)
		{
			SelectiveSharpen sharpen = new SelectiveSharpen();
			sharpen.SharpenRadius = 0.1;
			sharpen.ShowOption = show;
			// Same layout as Texture, but the step is 64/192 so that an overshoot stays inside
			// 0..255 and can be seen.
			using (ImageLock img = Px.Run(sharpen, Px.Make(48, 32, (x, y) => x < 24 ? ((x + y) % 2 == 0 ? Color.FromArgb(90, 90, 90) : Color.FromArgb(150, 150, 150)) : (x < 36 ? Color.FromArgb(64, 64, 64) : Color.FromArgb(192, 192, 192)))))
			{
				if (show == SelectiveSharpen.ShowState.Mask)
				{
					Assert.Equal(0, Px.At(img, 10, 10).A);
					Assert.True(Px.At(img, 36, 10).A > 200);
					return;
				}
				int checker = Math.Abs(Px.At(img, 10, 10).G - Px.At(img, 11, 10).G);
				// The checker's contrast grows past 60 only in the Sharpened view. Final sharpens
				// just where the mask marks edges, which leaves the checker as it was.
				Assert.Equal(show == SelectiveSharpen.ShowState.Sharpened, checker > 60);
				Assert.True(Px.At(img, 35, 10).G < 60);
				Assert.True(Px.At(img, 36, 10).G > 196);
			}
		}

		[Fact]
		public void EdgeDetectMarksTheEdgeInGrey()
		{
			using (ImageLock img = Px.Run(new EdgeDetect(), Px.Make(32, 16, (x, y) => x < 16 ? Color.FromArgb(50, 50, 50) : Color.FromArgb(200, 200, 200))))
			{
				Color edge = Px.At(img, 16, 8);
				Assert.True(edge.G > 100);
				// In the default mode the edge pixel is opaque grey with all channels equal, and
				// the flat areas on both sides come out opaque black.
				Assert.Equal(Color.FromArgb(255, edge.G, edge.G, edge.G), edge);
				Assert.Equal(Px.Black, Px.At(img, 4, 8));
				Assert.Equal(Px.Black, Px.At(img, 28, 8));
			}
		}

		[Theory]
		[InlineData(0.1, false)]
		[InlineData(0.0, true)]
		public void EdgeDetectDropsEdgesBelowItsThreshold(double threshold, bool seen)
		{
			EdgeDetect detect = new EdgeDetect();
			detect.Threshold = threshold;
			// A step of only 10 levels: threshold 0.1 hides it and 0 lets it through.
			using (ImageLock img = Px.Run(detect, Px.Make(32, 16, (x, y) => x < 16 ? Color.FromArgb(100, 100, 100) : Color.FromArgb(110, 110, 110))))
			{
				Assert.Equal(seen, Px.At(img, 16, 8).G > 0);
			}
		}

		[Fact]
		public void EdgeDetectInColourKeepsEachChannelsEdges()
		{
			EdgeDetect detect = new EdgeDetect();
			// With Mask false the channels stay separate. Only red steps, so only red shows the
			// edge, green and blue are 0 and alpha is 255.
			detect.Mask = false;
			using (ImageLock img = Px.Run(detect, Px.Make(32, 16, (x, y) => Color.FromArgb(x < 16 ? 0 : 200, 80, 80))))
			{
				Color edge = Px.At(img, 16, 8);
				Assert.True(edge.R > 100);
				Assert.Equal(Color.FromArgb(255, 0, 0), Color.FromArgb(edge.A, edge.G, edge.B));
			}
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void FilterNodeDrawsItsChildrenThroughItsFilter(bool enabled)
		{
			RectangleNode box = new RectangleNode();
			// A white filled box that covers x 16–47 and y 12–35 of the 64×48 canvas.
			box.RectangleF = new RectangleF(16, 12, 32, 24);
			box.Style = new ShapeNodeStyle(Color.White, Color.FromArgb(0, 0, 0, 0), 0);
			box.Visible = true;
			FilterNode filter = new FilterNode(new GaussianBlur(0.2, 0.2, ColorChannel.All));
			filter.Filter.Enabled = enabled;
			filter.Visible = true;
			filter.Add(box);
			CanvasNode root = new CanvasNode();
			root.Visible = true;
			root.Add(filter);

			using (ImageLock img = ImageManager.Instance.GetFilledImageLock(64, 48, TelveTix.CoreGraphics.PixelFormat.PArgb32bpp, Color.FromArgb(0, 0, 0, 0)))
			{
				// DrawTo renders the tree in place into the transparent canvas, and the box passes
				// through the filter node's blur.
				root.DrawTo(img, null);
				Assert.Equal(Px.White, Px.At(img, 32, 24));
				// Only with the filter enabled does x 14, just outside the box, gain alpha and x
				// 17, just inside, lose some.
				Assert.Equal(enabled, Px.At(img, 14, 24).A > 0);
				Assert.Equal(enabled, Px.At(img, 17, 24).A < 255);
				Assert.Equal(0, Px.At(img, 2, 2).A);
			}
		}
	}
}
