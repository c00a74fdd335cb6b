/*
 * Renders nodes into images taken from the shared ImageManager pool and checks individual pixels.
 * It also tests the pool itself, Matrix2D's parsing of SVG transform strings, and GraphicsState's
 * stacks. In NodePixels, Draw fills a pooled image with white, has the node draw into it, and
 * copies the result into an ordinary Bitmap before the pooled image is released. Is and CountDark
 * then judge pixels with a tolerance, since antialiasing blurs edges. ImagePoolTests sit in their
 * own collection, which has parallelization disabled.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.NodeLibrary;
using GraphicsState = TelveTix.CoreGraphics.GraphicsState;
using Xunit;

namespace TelveTix.Tests
{
	/// <summary>
	/// Draws nodes onto pooled images and reads the pixels back.
	/// </summary>
	internal static class NodePixels
	{
		public static Bitmap Draw(Node node, int width, int height)
		{
			// The lock is disposed when the using block ends, so the copy must be taken inside it.
			using (ImageLock image = ImageManager.Instance.GetFilledImageLock(width, height, TelveTix.CoreGraphics.PixelFormat.PArgb32bpp, Color.White))
			{
				node.DrawTo(image, null);
				return Copy(image);
			}
		}

		public static Bitmap Copy(ImageLock image)
		{
			using (Bitmap view = ImageManager.Instance.BitmapFromImageLock(image))
			{
				// new Bitmap(view) copies the pixels into a Bitmap of its own, which outlives the
				// view over the pooled memory.
				return new Bitmap(view);
			}
		}

		public static bool Near(Color c, int r, int g, int b, int tolerance = 48)
		{
			// Each channel may be off by up to 48 of 255, enough for antialiased and blended
			// edges.
			return Math.Abs(c.R - r) <= tolerance && Math.Abs(c.G - g) <= tolerance && Math.Abs(c.B - b) <= tolerance;
		}

		public static void Is(Bitmap bmp, int x, int y, int r, int g, int b)
		{
			Color c = bmp.GetPixel(x, y);
			// The message names the pixel and both colours, so a failed check shows what was
			// drawn.
			Assert.True(Near(c, r, g, b), string.Format("pixel ({0},{1}) is {2}, expected ({3},{4},{5})", x, y, c, r, g, b));
		}

		public static int CountDark(Bitmap bmp, Rectangle area)
		{
			int count = 0;
			// Bounds are half-open, as in Rectangle: Top to Bottom - 1 and Left to Right - 1. A
			// pixel counts as dark below brightness 0.3.
			for (int y = area.Top; y < area.Bottom; y++)
			{
				for (int x = area.Left; x < area.Right; x++)
				{
					if (bmp.GetPixel(x, y).GetBrightness() < 0.3f)
					{
						count++;
					}
				}
			}
			return count;
		}

		public static T Shape<T>(float x, float y, float w, float h, Color fill) where T : ShapeNode, new()
		{
			T node = new T();
			node.Visible = true;
			node.RectangleF = new RectangleF(x, y, w, h);
			// Only the fill is set: the outline is transparent and 0 wide.
			node.Style = new ShapeNodeStyle(fill, Color.Transparent, 0);
			return node;
		}

		public static string QuadrantImage()
		{
			// The file in the test output folder is rewritten on every call.
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "quadrants.png");
			using (Bitmap bmp = new Bitmap(20, 20))
			using (Graphics g = Graphics.FromImage(bmp))
			{
				// Red goes top left, lime top right and blue bottom left, while the black clear
				// colour is left in the bottom right.
				g.Clear(Color.Black);
				g.FillRectangle(Brushes.Red, 0, 0, 10, 10);
				g.FillRectangle(Brushes.Lime, 10, 0, 10, 10);
				g.FillRectangle(Brushes.Blue, 0, 10, 10, 10);
				bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
			}
			return path;
		}
	}

	public class RenderingTests
	{
		[Fact]
		public void DrawToPaintsEveryNodeType()
		{
			CanvasNode canvas = new CanvasNode("scene", true);
			canvas.Dimensions = new SizeF(200, 100);
			// The canvas fill is the light grey expected wherever no child draws.
			canvas.Style = new ShapeNodeStyle(Color.FromArgb(200, 200, 200), Color.Transparent, 0);

			canvas.Add(NodePixels.Shape<RectangleNode>(10, 10, 30, 30, Color.Red));
			EllipseNode ellipse = NodePixels.Shape<EllipseNode>(50, 10, 30, 30, Color.Blue);
			// The ellipse gets a black 4-pixel outline over its blue fill, checked at (65, 11)
			// near its top edge.
			ellipse.Style = new ShapeNodeStyle(Color.Blue, Color.Black, 4);
			canvas.Add(ellipse);

			LineNode line = new LineNode();
			line.Visible = true;
			line.Start = new PointF(90, 10);
			line.End = new PointF(120, 40);
			line.LineThickness = 4;
			line.Style.Fill = XmlColor.FromArgb(255, 0, 160, 0);
			canvas.Add(line);

			PathNode path = NodePixels.Shape<PathNode>(0, 0, 0, 0, Color.Magenta);
			path.SVGFormattedPath = "M 130,10 170,10 130,40 z";
			canvas.Add(path);

			TextNode text = NodePixels.Shape<TextNode>(10, 50, 60, 40, Color.Black);
			text.Text = "HH";
			text.FontDescriptor = "DejaVu Sans, 24px";
			canvas.Add(text);

			ImageNode image = new ImageNode();
			image.Visible = true;
			image.ImagePath = NodePixels.QuadrantImage();
			image.RectfDst = new RectangleF(80, 50, 20, 20);
			image.InterpolationMode = InterpolationMode.NearestNeighbor;
			canvas.Add(image);

			StrokeNode stroke = new StrokeNode();
			stroke.Visible = true;
			stroke.StrokeWidth = 6;
			stroke.Style.Fill = XmlColor.FromArgb(255, 0, 0, 255);
			stroke.AddRawSample(0, new StrokeNode.StylusSample(120, 80, 1));
			stroke.AddRawSample(1, new StrokeNode.StylusSample(150, 84, 1));
			stroke.AddRawSample(2, new StrokeNode.StylusSample(180, 80, 1));
			canvas.Add(stroke);

			RectangleNode hidden = NodePixels.Shape<RectangleNode>(0, 90, 200, 10, Color.Black);
			hidden.Visible = false;
			canvas.Add(hidden);

			using (Bitmap bmp = NodePixels.Draw(canvas, 200, 100))
			{
				// (198, 98) lies inside the hidden bar, so grey there shows that the invisible
				// node was not drawn.
				NodePixels.Is(bmp, 198, 98, 200, 200, 200);
				NodePixels.Is(bmp, 25, 25, 255, 0, 0);
				NodePixels.Is(bmp, 65, 25, 0, 0, 255);
				NodePixels.Is(bmp, 65, 11, 0, 0, 0);
				// (52, 12) is inside the ellipse's bounding box but outside its curve, so it shows
				// background.
				NodePixels.Is(bmp, 52, 12, 200, 200, 200);
				NodePixels.Is(bmp, 105, 25, 0, 160, 0);
				// The line runs from (90, 10) to (120, 40). (105, 25) lies on it, and (112, 18)
				// does not.
				NodePixels.Is(bmp, 112, 18, 200, 200, 200);
				NodePixels.Is(bmp, 140, 15, 255, 0, 255);
				// The triangle's slanted edge passes x = 160 at y = 17.5, so (160, 30) is outside
				// the triangle and (140, 15) inside.
				NodePixels.Is(bmp, 160, 30, 200, 200, 200);
				// Text is judged by how many dark pixels fall in its box, across a wide range, not
				// by exact glyph pixels.
				Assert.InRange(NodePixels.CountDark(bmp, new Rectangle(10, 50, 60, 40)), 40, 1500);
				// The 20 x 20 image is drawn 1:1 at (80, 50), so each probe falls in one quadrant.
				NodePixels.Is(bmp, 85, 55, 255, 0, 0);
				NodePixels.Is(bmp, 95, 55, 0, 255, 0);
				NodePixels.Is(bmp, 85, 65, 0, 0, 255);
				NodePixels.Is(bmp, 95, 65, 0, 0, 0);
				// The stroke runs between y = 80 and 84 with width 6, and (150, 92) lies below it.
				NodePixels.Is(bmp, 150, 83, 0, 0, 255);
				NodePixels.Is(bmp, 150, 92, 200, 200, 200);
			}
		}

		[Theory]
		[InlineData(RectangleNode.CornerType.round, RectangleNode.CornerType.undefined, false, true)]
		[InlineData(RectangleNode.CornerType.round, RectangleNode.CornerType.line, false, false)]
		[InlineData(RectangleNode.CornerType.round, RectangleNode.CornerType.square, true, true)]
		[InlineData(RectangleNode.CornerType.line, RectangleNode.CornerType.undefined, false, false)]
		[InlineData(RectangleNode.CornerType.square, RectangleNode.CornerType.round, false, true)]
		public void RectangleCornersFollowTheirTypes(RectangleNode.CornerType byDefault, RectangleNode.CornerType topLeft, bool cornerFilled, bool nearCornerFilled)
		{
			RectangleNode rect = NodePixels.Shape<RectangleNode>(0, 0, 80, 80, Color.Black);
			rect.XRadius = 20;
			rect.YRadius = 20;
			rect.DefaultCorner = byDefault;
			rect.TopLeftCorner = topLeft;

			using (Bitmap bmp = NodePixels.Draw(rect, 80, 80))
			{
				// The radius is 20. A round corner leaves (1, 1) empty but fills (7, 7), which is
				// 18.4 from the arc centre at (20, 20). A line corner cuts along x + y = 20, so
				// (7, 7), summing to 14, stays empty. A square corner fills both, and an undefined
				// corner takes the default type.
				Assert.Equal(cornerFilled, bmp.GetPixel(1, 1).R < 64);
				Assert.Equal(nearCornerFilled, bmp.GetPixel(7, 7).R < 64);
				// the other corners keep the default type
				Assert.Equal(byDefault == RectangleNode.CornerType.square, bmp.GetPixel(78, 78).R < 64);
				// (40, 1) is on the top edge away from any corner, so it is filled whatever the
				// corner types.
				Assert.True(bmp.GetPixel(40, 1).R < 64);
			}
		}

		[Fact]
		public void GradientFillsAreFoundByUrlAmongTheChildren()
		{
			RectangleNode bar = NodePixels.Shape<RectangleNode>(0, 0, 100, 20, Color.Black);
			// The fill string names a gradient by id, which the test expects to be found among the
			// shape's own children.
			bar.Style._fillString = "url(#ramp)";
			LinearGradientNode ramp = new LinearGradientNode("ramp", 0, 0, 1, 0);
			ramp.Stops.Add(new GradientStop(0, XmlColor.FromArgb(255, 255, 0, 0)));
			ramp.Stops.Add(new GradientStop(1, XmlColor.FromArgb(255, 0, 0, 255)));
			bar.Add(ramp);

			EllipseNode disc = NodePixels.Shape<EllipseNode>(0, 30, 40, 40, Color.Black);
			disc.Style._fillString = "url(#glow)";
			RadialGradientNode glow = new RadialGradientNode("glow", 0.5f, 0.5f, 0.5f, 0.5f, 0.5f);
			glow.Stops.Add(new GradientStop(0, XmlColor.FromArgb(255, 255, 255, 255)));
			glow.Stops.Add(new GradientStop(1, XmlColor.FromArgb(255, 0, 0, 0)));
			disc.Add(glow);

			EllipseNode lost = NodePixels.Shape<EllipseNode>(60, 30, 40, 40, Color.Black);
			lost.Style._fillString = "url(#nowhere)";

			Node scene = new Node();
			scene.Visible = true;
			scene.Add(bar);
			scene.Add(disc);
			scene.Add(lost);

			using (Bitmap bmp = NodePixels.Draw(scene, 100, 70))
			{
				NodePixels.Is(bmp, 2, 10, 255, 0, 0);
				NodePixels.Is(bmp, 97, 10, 0, 0, 255);
				// The linear ramp runs left to right, so the middle is half red and half blue.
				NodePixels.Is(bmp, 50, 10, 128, 0, 128);
				NodePixels.Is(bmp, 20, 50, 255, 255, 255);
				// The radial gradient centres on the disc's centre (20, 50) with radius 20. (30,
				// 50), at half the radius, is mid grey. (20, 34) lies at 16/20 = 0.8 of the
				// radius, giving 0.2 x 255 = 51.
				NodePixels.Is(bmp, 30, 50, 128, 128, 128);
				NodePixels.Is(bmp, 20, 34, 51, 51, 51);
				// An id that matches no gradient leaves the ellipse unfilled, so white shows
				// instead of the black it was built with.
				NodePixels.Is(bmp, 80, 50, 255, 255, 255);
			}
		}

		[Theory]
		[InlineData(StrokeNode.StrokeStyleType.Pen)]
		[InlineData(StrokeNode.StrokeStyleType.Brush)]
		public void StrokesFollowTheirSamples(StrokeNode.StrokeStyleType style)
		{
			StrokeNode stroke = new StrokeNode();
			stroke.Visible = true;
			stroke.StrokeStyle = style;
			stroke.StrokeWidth = 3;
			// The scale doubles both the samples and the width, so the stroke runs (10, 10), (40,
			// 40), (70, 10) and is 6 pixels wide. That leaves (40, 20), inside the V, and (40,
			// 47), 7 below the tip, white.
			stroke.Transform.Scale(2, 2);
			stroke.Style.Fill = XmlColor.FromArgb(255, 0, 0, 0);
			stroke.AddRawSample(0, new StrokeNode.StylusSample(5, 5, 1));
			stroke.AddRawSample(1, new StrokeNode.StylusSample(20, 20, 1));
			stroke.AddRawSample(2, new StrokeNode.StylusSample(35, 5, 1));

			using (Bitmap bmp = NodePixels.Draw(stroke, 80, 50))
			{
				NodePixels.Is(bmp, 40, 40, 0, 0, 0);
				NodePixels.Is(bmp, 20, 20, 0, 0, 0);
				NodePixels.Is(bmp, 40, 20, 255, 255, 255);
				NodePixels.Is(bmp, 40, 47, 255, 255, 255);
			}
		}

		[Fact]
		public void ImageNodeDrawsTheSourceRectangleOnly()
		{
			ImageNode image = new ImageNode();
			image.Visible = true;
			image.Image = Image.FromFile(NodePixels.QuadrantImage());
			// The source rectangle is the top-right lime quadrant, stretched to 20 x 20, so the
			// destination is all lime and (25, 25), outside it, stays white.
			image.RectfSrc = new RectangleF(10, 0, 10, 10);
			image.RectfDst = new RectangleF(0, 0, 20, 20);
			image.InterpolationMode = InterpolationMode.NearestNeighbor;

			using (Bitmap bmp = NodePixels.Draw(image, 30, 30))
			{
				NodePixels.Is(bmp, 3, 3, 0, 255, 0);
				NodePixels.Is(bmp, 16, 16, 0, 255, 0);
				NodePixels.Is(bmp, 25, 25, 255, 255, 255);
			}
		}

		[Fact]
		public void SmartCachedImageNodeDrawsAPaletteImageAndFollowsAResize()
		{
			string gif = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "quadrants.gif");
			using (Image png = Image.FromFile(NodePixels.QuadrantImage()))
			{
				// Saving as GIF gives a palette image for the smart cache to handle.
				png.Save(gif, System.Drawing.Imaging.ImageFormat.Gif);
			}
			ImageNode image = new ImageNode();
			image.Visible = true;
			image.EnableSmartCache = true;
			image.Image = Image.FromFile(gif);

			using (Bitmap bmp = NodePixels.Draw(image, 30, 30))
			{
				// With no destination rectangle set, the test expects nothing drawn at (5, 5).
				NodePixels.Is(bmp, 5, 5, 255, 255, 255);
			}
			image.RectfDst = new RectangleF(0, 0, 20, 20);
			using (Bitmap bmp = NodePixels.Draw(image, 30, 30))
			{
				NodePixels.Is(bmp, 5, 5, 255, 0, 0);
				NodePixels.Is(bmp, 15, 5, 0, 255, 0);
				NodePixels.Is(bmp, 25, 25, 255, 255, 255);
			}
			// Scaling the node by 1.5 makes the 20-pixel drawing 30 wide and moves the quadrant
			// border to x = 15. So the cached image must follow the resize: (12, 5) is red, (25,
			// 5) lime and (35, 35) outside.
			image.Scale(1.5f, 1.5f);
			using (Bitmap bmp = NodePixels.Draw(image, 40, 40))
			{
				NodePixels.Is(bmp, 12, 5, 255, 0, 0);
				NodePixels.Is(bmp, 25, 5, 0, 255, 0);
				NodePixels.Is(bmp, 35, 35, 255, 255, 255);
			}
		}

		[Fact]
		public void DrawToAppliesTheMatrixAndCompositingMode()
		{
			RectangleNode rect = NodePixels.Shape<RectangleNode>(0, 0, 10, 10, Color.FromArgb(128, 255, 0, 0));
			rect.Transform.Translate(0, 10);
			Matrix2D offset = new Matrix2D();
			offset.Translate(20, 0);

			using (ImageLock image = ImageManager.Instance.GetFilledImageLock(40, 30, TelveTix.CoreGraphics.PixelFormat.PArgb32bpp, Color.White))
			{
				// The first pass blends half-transparent red over white at x 20 to 30. The second
				// pass, moved 10 further right, uses SourceCopy, which replaces the pixels, so
				// alpha there stays near 128 while the colour reads back as full red.
				rect.DrawTo(image, offset);
				rect.Transform.Translate(10, 0);
				rect.DrawTo(image, offset, CompositingMode.SourceCopy);
				using (Bitmap bmp = NodePixels.Copy(image))
				{
					// (5, 15) is left of both drawings, so it must be untouched white, showing
					// that the offset matrix moved them.
					Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(5, 15).ToArgb());
					Color over = bmp.GetPixel(25, 15);
					Assert.Equal(255, over.A);
					NodePixels.Is(bmp, 25, 15, 255, 127, 127);
					Color copied = bmp.GetPixel(35, 15);
					Assert.InRange(copied.A, 120, 136);
					NodePixels.Is(bmp, 35, 15, 255, 0, 0);
				}
			}
		}

		[Theory]
		[InlineData("translate(10,20) scale(2)", 3, 4, 16, 28)]
		[InlineData("translate(10,0), rotate(90)", 1, 0, 10, 1)]
		[InlineData("rotate(90 10 10)", 10, 0, 20, 10)]
		[InlineData("skewX(45)", 0, 10, 10, 10)]
		[InlineData("skewY(45)", 10, 0, 10, 10)]
		[InlineData("scale(2, 3)", 1, 1, 2, 3)]
		[InlineData("translate(5)", 0, 0, 5, 0)]
		[InlineData("matrix(1 0 0 1 5 6)", 0, 0, 5, 6)]
		public void MatrixReadsSvgTransformLists(string transform, float x, float y, float ex, float ey)
		{
			Matrix2D mtx = new Matrix2D();
			mtx._matrix = transform;
			// Transform lists apply to the point from right to left, as in SVG: (3, 4) scaled by 2
			// is (6, 8), then + (10, 20) gives (16, 28). rotate(90 10 10) turns about (10, 10),
			// taking (10, 0) to (20, 10). A single translate value leaves y at 0.
			PointF pt = mtx.TransformPoint(new PointF(x, y));
			Assert.Equal(ex, pt.X, 3);
			Assert.Equal(ey, pt.Y, 3);

			Matrix2D copy = new Matrix2D();
			copy._matrix = mtx._matrix;
			// Reading _matrix gives back a string that rebuilds the same six elements.
			Assert.Equal(mtx.StandardMatrix.Elements, copy.StandardMatrix.Elements);
		}

		[Fact]
		public void GraphicsStateStacksRestoreTheGraphics()
		{
			using (Bitmap bmp = new Bitmap(4, 4))
			using (Graphics g = Graphics.FromImage(bmp))
			{
				GraphicsState gs = new GraphicsState(g);
				// Creating the state switches the Graphics to antialiasing, and changes to its
				// Matrix write straight through to the Graphics transform.
				Assert.Equal(SmoothingMode.AntiAlias, g.SmoothingMode);

				gs.Matrix.Translate(5, 0);
				Assert.Equal(5, g.Transform.OffsetX);
				gs.PushMatrix();
				gs.Matrix.Scale(2, 2);
				Assert.Equal(2, g.Transform.Elements[0]);
				gs.PushSmoothingMode(SmoothingMode.None);
				gs.PushCompositingMode(CompositingMode.SourceCopy);
				Assert.Equal(CompositingMode.SourceCopy, g.CompositingMode);

				// Pops run in reverse order of the pushes, and each one restores the value that
				// was in place before its push.
				gs.PopCompositingMode();
				gs.PopSmoothingMode();
				gs.PopMatrix();
				Assert.Equal(new float[] { 1, 0, 0, 1, 5, 0 }, g.Transform.Elements);
				Assert.Equal(CompositingMode.SourceOver, g.CompositingMode);
				Assert.Equal(SmoothingMode.AntiAlias, g.SmoothingMode);
				gs.Matrix.Translate(1, 0);
				Assert.Equal(6, g.Transform.OffsetX);
			}
		}
	}

	/// <summary>
	/// xUnit runs collections in parallel by default; DisableParallelization makes this one run
	/// alone.
	/// </summary>
	[CollectionDefinition("ImageManager pool", DisableParallelization = true)]
	public class ImagePoolCollection
	{
	}

	/// <summary>
	/// The pool is one shared instance, so these run alone.
	/// </summary>
	[Collection("ImageManager pool")]
	public class ImagePoolTests
	{
		[Fact]
		public void PooledImagesAreFilledClonedAndReused()
		{
			ImageManager pool = ImageManager.Instance;
			ImageLock image = pool.GetFilledImageLock(33, 17, TelveTix.CoreGraphics.PixelFormat.PArgb32bpp, Color.FromArgb(255, 10, 20, 30));
			// The fill colour is read at the last pixel, (32, 16), at byte offset row x stride + 4
			// x column. Its bytes B 30, G 20, R 10, A 255 read as a little-endian int give
			// 0xFF0A141E.
			Assert.Equal(unchecked((int)0xFF0A141E), Marshal.ReadInt32(image.Scan0, 16 * image.Stride + 4 * 32));

			using (ImageLock clone = pool.Clone(image))
			{
				Assert.NotEqual(image.Scan0, clone.Scan0);
				Assert.Equal(TelveTix.CoreGraphics.PixelFormat.PArgb32bpp, clone.PixelFormat);
				Assert.Equal(unchecked((int)0xFF0A141E), Marshal.ReadInt32(clone.Scan0, 16 * clone.Stride + 4 * 32));
			}

			// a disposed image goes back to the pool once, however often it is disposed
			image.Dispose();
			// Disposing a second time must not return the buffer to the pool twice.
			image.Dispose();
			// GetImageLock does not clear a reused buffer, so the first request gets the old one,
			// still holding the fill. The second request gets a separate buffer, since writing to
			// it leaves reused untouched.
			using (ImageLock reused = pool.GetImageLock(33, 17, TelveTix.CoreGraphics.PixelFormat.PArgb32bpp))
			using (ImageLock other = pool.GetImageLock(33, 17, TelveTix.CoreGraphics.PixelFormat.PArgb32bpp))
			{
				// Disposing the old lock again while its buffer is handed out must not release
				// that buffer, or the third request could receive the same memory.
				image.Dispose();
				Assert.Equal(unchecked((int)0xFF0A141E), Marshal.ReadInt32(reused.Scan0));
				Marshal.WriteInt32(other.Scan0, 7);
				Assert.Equal(unchecked((int)0xFF0A141E), Marshal.ReadInt32(reused.Scan0));
				using (ImageLock third = pool.GetImageLock(33, 17, TelveTix.CoreGraphics.PixelFormat.PArgb32bpp))
				{
					Assert.NotEqual(reused.Scan0, third.Scan0);
				}
			}
		}

		[Theory]
		[InlineData(TelveTix.CoreGraphics.PixelFormat.PArgbFloat, 16)]
		[InlineData(TelveTix.CoreGraphics.PixelFormat.Mask8bpp, 1)]
		public void RawImagesCloneAndCopyTheirRows(TelveTix.CoreGraphics.PixelFormat format, int bytesPerPixel)
		{
			ImageManager pool = ImageManager.Instance;
			using (ImageLock image = pool.GetImageLock(7, 3, format))
			using (ImageLock target = pool.GetImageLock(7, 3, format))
			{
				// Stride is at least the row's bytes plus up to 16 bytes of padding, which is why
				// rows are written and read at Scan0 + y x Stride.
				Assert.InRange(image.Stride, 7 * bytesPerPixel, 7 * bytesPerPixel + 16);
				byte[] row = new byte[7 * bytesPerPixel];
				for (int y = 0; y < 3; y++)
				{
					for (int i = 0; i < row.Length; i++)
					{
						// Row y holds y x 50 + i, so row 2 starts at 100 and ends at 100 + length
						// - 1, wrapped to a byte.
						row[i] = (byte)(y * 50 + i);
					}
					Marshal.Copy(row, 0, image.Scan0 + y * image.Stride, row.Length);
				}

				// Copy into a second lock and Clone must both reproduce the rows at their own
				// stride.
				target.Copy(image);
				using (ImageLock clone = pool.Clone(image))
				{
					Assert.Equal(format, clone.PixelFormat);
					foreach (ImageLock copy in new ImageLock[] { clone, target })
					{
						Marshal.Copy(copy.Scan0 + 2 * copy.Stride, row, 0, row.Length);
						Assert.Equal((byte)(100 + row.Length - 1), row[row.Length - 1]);
						Assert.Equal((byte)100, row[0]);
					}
				}
			}
		}
	}
}
