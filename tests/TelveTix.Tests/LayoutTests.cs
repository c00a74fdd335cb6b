/*
 * Exercises the layout engine on small canvas trees. Each test builds a parent CanvasNode with
 * sized children and runs a layout pass with UpdateLayout or Resize. It then checks where each
 * child landed and how big the parent and child became. Px, Block and Offset are the shared
 * builders. Offset reads positions from each node's LayoutTransform, so an asserted position is
 * the layout's translation, not the node's own Transform.
 */
using System.Drawing;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.Layout;
using TelveTix.CoreGraphics.NodeLibrary;
using Xunit;

namespace TelveTix.Tests
{
	public class LayoutTests
	{
		/// <summary>
		/// Wraps a number as a pixel LayoutValue, so test sizes read as Px(40).
		/// </summary>
		static LayoutValue Px(double value)
		{
			return new LayoutValue(value, LayoutValue.UnitType.Pixel);
		}

		/// <summary>
		/// Builds a canvas with a fresh content rectangle of the given size. In these tests,
		/// inlined true makes it flow beside its siblings in rows, and false stacks it as a block
		/// of its own.
		/// </summary>
		static CanvasNode Block(string id, LayoutValue width, LayoutValue height, bool inlined)
		{
			CanvasNode canvas = new CanvasNode(id, true);
			canvas.Box.ContentRectangle = new LayoutRectangle();
			canvas.Box.ContentRectangle.Width = width;
			canvas.Box.ContentRectangle.Height = height;
			canvas.Box.Inlined = inlined;
			return canvas;
		}

		static PointF Offset(Node node)
		{
			// The six elements are the affine matrix in System.Drawing order, so indices 4 and 5
			// are the x and y translation.
			float[] e = node.LayoutTransform.StandardMatrix.Elements;
			return new PointF(e[4], e[5]);
		}

		[Fact]
		public void InlineChildrenFlowIntoRowsAndGrowTheParent()
		{
			CanvasNode parent = new CanvasNode("parent", true);
			CanvasNode[] blocks = new CanvasNode[3];
			for (int i = 0; i < blocks.Length; i++)
			{
				blocks[i] = Block("b" + i, Px(40), Px(20), true);
				parent.Add(blocks[i]);
			}
			RectangleNode shape = NodePixels.Shape<RectangleNode>(0, 0, 10, 10, Color.Red);
			parent.Add(shape);
			parent.Dimensions = new SizeF(100, 10);

			parent.UpdateLayout();

			// The row is 100 wide, so two 40-pixel blocks fit in 80 and the third wraps to y = 20.
			// The parent's 10-pixel height then grows to hold two 20-pixel rows, giving 40.
			Assert.Equal(new PointF(0, 0), Offset(blocks[0]));
			Assert.Equal(new PointF(40, 0), Offset(blocks[1]));
			Assert.Equal(new PointF(0, 20), Offset(blocks[2]));
			Assert.Equal(new SizeF(40, 20), blocks[2].Dimensions);
			Assert.Equal(new SizeF(100, 40), parent.Dimensions);
			// other nodes are resized along with the canvas
			Assert.Equal(new RectangleF(0, 0, 10, 40), shape.RectangleF);
		}

		[Fact]
		public void BlocksStackWithCollapsedMarginsAndPadding()
		{
			CanvasNode parent = new CanvasNode("parent", true);
			CanvasNode first = Block("first", Px(40), Px(20), false);
			first.Box.Margin = new LayoutFrame(5, 5, 5, 5, LayoutValue.UnitType.Pixel);
			CanvasNode second = Block("second", Px(40), Px(20), false);
			second.Box.Margin = new LayoutFrame(8, 0, 0, 5, LayoutValue.UnitType.Pixel);
			second.Box.Padding = new LayoutFrame(3, 3, 3, 3, LayoutValue.UnitType.Pixel);
			parent.Add(first);
			parent.Add(second);

			// The expected numbers read the margin frame as top, right, bottom, left, giving the
			// second block a top margin of 8 and a left margin of 5. So x = 5 + 3 padding = 8, y =
			// 5 + 20 + max(5, 8) + 3 = 36, and the parent ends at 36 + 20 + 3 = 59.
			parent.Resize(100, 10);

			Assert.Equal(new PointF(5, 5), Offset(first));
			// 8px between the blocks (the larger margin), then 3px of padding
			Assert.Equal(new PointF(8, 36), Offset(second));
			// Padding widens the node's own rectangle around its 40 x 20 content by 3 on each
			// side, so it starts at -3 and measures 46 x 26.
			Assert.Equal(new RectangleF(-3, -3, 46, 26), second.RectangleF);
			Assert.Equal(new SizeF(100, 59), parent.Dimensions);
		}

		[Theory]
		[InlineData("2em", "30%", 20, 15)]
		[InlineData("50%", "1.5em", 50, 15)]
		[InlineData("25px", "10px", 25, 10)]
		public void SizesResolvePixelsEmsAndPercentages(string width, string height, float w, float h)
		{
			// Sizes go in as strings through _valuestring, so each case also tests the parser for
			// one unit. With the parent at 100 x 50, the expected values put one em at 10 pixels.
			// A percentage is taken of the parent's width or height: "50%" gives 50 and "30%"
			// gives 15.
			LayoutValue lvWidth = new LayoutValue();
			lvWidth._valuestring = width;
			LayoutValue lvHeight = new LayoutValue();
			lvHeight._valuestring = height;
			CanvasNode parent = new CanvasNode("parent", true);
			CanvasNode child = Block("child", lvWidth, lvHeight, false);
			child.Box.Margin = new LayoutFrame(0, 0, 0, 0, LayoutValue.UnitType.Pixel);
			// A Percent-unit LayoutValue holds a fraction, so 0.1 is 10 of the parent's 100
			// pixels, the x offset checked below.
			child.Box.Margin.Left = new LayoutValue(0.1, LayoutValue.UnitType.Percent);
			parent.Add(child);

			parent.Resize(100, 50);

			Assert.Equal(new SizeF(w, h), child.Dimensions);
			Assert.Equal(new PointF(10, 0), Offset(child));
			// Resolving the value must leave the string it was parsed from unchanged.
			Assert.Equal(width, lvWidth._valuestring);
		}

		[Theory]
		[InlineData("10px", "5px", null, null, 10, 5)]
		[InlineData(null, null, "100%", "100%", 70, 30)]
		[InlineData(null, "0px", null, null, 35, 0)]
		public void ExplicitPositionsPlaceChildrenOutsideTheFlow(string left, string top, string right, string bottom, float x, float y)
		{
			CanvasNode parent = new CanvasNode("parent", true);
			// The 100 x 10 flow block takes the top row, while the child is placed by its edge
			// values instead. So the expected offsets ignore the flow block, and the parent keeps
			// its 100 x 50 size.
			parent.Add(Block("flow", Px(100), Px(10), false));
			CanvasNode child = Block("child", Px(30), Px(20), false);
			LayoutRectangle content = child.Box.ContentRectangle;
			string[] edges = { left, top, right, bottom };
			LayoutValue[] values = new LayoutValue[4];
			// A null edge stays unset. With right and bottom at 100%, the child's far corner meets
			// the parent's: 100 - 30 = 70 and 50 - 20 = 30. With only a top given, x = (100 - 30)
			// / 2 = 35 centres it.
			for (int i = 0; i < 4; i++)
			{
				if (edges[i] != null)
				{
					values[i] = new LayoutValue();
					values[i]._valuestring = edges[i];
				}
			}
			content.Left = values[0];
			content.Top = values[1];
			content.Right = values[2];
			content.Bottom = values[3];
			parent.Add(child);

			parent.Resize(100, 50);

			Assert.Equal(new PointF(x, y), Offset(child));
			Assert.Equal(new SizeF(30, 20), child.Dimensions);
			Assert.Equal(new SizeF(100, 50), parent.Dimensions);
		}

		[Fact]
		public void PinKeepsAChildWhereItWasPut()
		{
			CanvasNode parent = new CanvasNode("parent", true);
			CanvasNode child = Block("child", Px(30), Px(20), true);
			parent.Add(Block("flow", Px(40), Px(20), true));
			parent.Add(child);
			parent.Dimensions = new SizeF(100, 50);

			// Pin places the child at once, before any layout pass, and the pass that follows must
			// not move it.
			child.Pin(15, 25);
			Assert.Equal(new PointF(15, 25), Offset(child));
			parent.UpdateLayout();

			Assert.Equal(new PointF(15, 25), Offset(child));
		}

		[Fact]
		public void MinimumSizeWinsOverASmallerRequest()
		{
			CanvasNode canvas = new CanvasNode("canvas", true);
			// The minimum width of 60 beats the requested 40, while the height of 30 already
			// exceeds 2em. After Resize(80, 10), the width of 80 passes, but the height rises to
			// 2em, which is 20 pixels at the 10-pixel em seen in the other tests.
			canvas.Box.Min = new LayoutSize();
			canvas.Box.Min.Width = Px(60);
			canvas.Box.Min.Height = new LayoutValue(2, LayoutValue.UnitType.Em);
			canvas.Dimensions = new SizeF(40, 30);

			canvas.UpdateLayout();
			Assert.Equal(new SizeF(60, 30), canvas.Dimensions);

			canvas.Resize(80, 10);
			Assert.Equal(new SizeF(80, 20), canvas.Dimensions);
		}
	}
}
