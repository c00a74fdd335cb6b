/*
 * Checks that node graphs survive XML serialization, XML reading, cloning and SVG import. Graph
 * sets a non-default value in each node of the reference graph. The round-trip test reads it back
 * from UTF-8 XML and clones it, then requires both copies to serialize to identical text and keep
 * types, order, parents and sampled values. Other tests read hand-written node XML and import an
 * SVG held as an embedded resource. They draw results with NodePixels at two sizes, import one
 * file from several threads at once, and list and create filter presets.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.FilterLibrary;
using TelveTix.CoreGraphics.Layout;
using TelveTix.CoreGraphics.NodeLibrary;
using Xunit;

namespace TelveTix.Tests
{
	public class XmlTests
	{
		static string Xml(Node node)
		{
			// The XML text is the UTF-8 decoding of what Serialize writes, so comparing two such
			// strings compares whole graphs.
			MemoryStream stream = new MemoryStream();
			node.Serialize(stream);
			return Encoding.UTF8.GetString(stream.ToArray());
		}

		static Node Read(string xml, object resourceSpace, object host)
		{
			return Node.Deserialize(new MemoryStream(Encoding.UTF8.GetBytes(xml)), resourceSpace, true, host);
		}

		static T Child<T>(Node node) where T : Node
		{
			foreach (Node child in node.Children)
			{
				if (child.GetType() == typeof(T))
				{
					return (T)child;
				}
			}
			throw new Exception("no " + typeof(T).Name);
		}

		/// <summary>
		/// The reference graph (one node of each type, a Glow filter) with something set in each.
		/// </summary>
		static Node Graph()
		{
			Node graph = Node.CreateReferenceGraph();
			graph.Id = "graph";
			graph.Visible = true;
			// The transform is given as text; the clone test compares the resulting matrix
			// elements.
			graph.Transform._matrix = "translate(3,4) rotate(30)";

			CanvasNode canvas = Child<CanvasNode>(graph);
			canvas.Dimensions = new SizeF(50, 40);
			canvas.Box.Inlined = true;
			// The fourth value is the left margin, which the round-trip test reads back as "4em".
			canvas.Box.Margin = new LayoutFrame(1, 2, 3, 4, LayoutValue.UnitType.Em);
			canvas.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.Full);

			RectangleNode rect = Child<RectangleNode>(graph);
			rect.RectangleF = new RectangleF(1, 2, 30, 20);
			rect.XRadius = 4;
			rect.YRadius = 5;
			rect.TopLeftCorner = RectangleNode.CornerType.line;
			// A fill with alpha 128 is written as #80FF0000, which the XML test looks for.
			rect.Style = new ShapeNodeStyle(Color.FromArgb(128, 255, 0, 0), Color.Blue, 2.5f);

			// The stroke points at the gradient given the id "ramp" below.
			Child<EllipseNode>(graph).Style._strokeString = "url(#ramp)";
			Child<PathNode>(graph).SVGFormattedPath = "M 0,0 L 10,0 C 10,5 5,10 0,10 z";

			LineNode line = Child<LineNode>(graph);
			line.Start = new PointF(1, 2);
			line.End = new PointF(3, 4);
			line.LineThickness = 6;

			LinearGradientNode ramp = Child<LinearGradientNode>(graph);
			ramp.Id = "ramp";
			ramp.X2 = 0.5f;
			ramp.TileMethod = GradientNode.TileMethodEnum.Reflect;
			ramp.GradientTransform.Rotate(45);
			ramp.Stops.Add(new GradientStop(0, XmlColor.FromArgb(255, 1, 2, 3)));
			ramp.Stops.Add(new GradientStop(1, XmlColor.FromArgb(0, 0, 0, 0)));

			RadialGradientNode radial = Child<RadialGradientNode>(graph);
			radial.Radius = 0.7f;
			radial.CoordinateSpaceUnits = Node.CoordinateSpace.Current;

			// The filter node's standard filter must be a Glow, or the cast throws.
			Glow glow = (Glow)Child<FilterNode>(graph).StandardFilter;
			glow.Amount = 0.125;
			glow.Color = XmlColorFloat.FromArgb(0.5f, 0.25f, 1f, 0f);

			ImageNode image = Child<ImageNode>(graph);
			image.ImagePath = "pictures/a.png";
			image.RectfDst = new RectangleF(5, 6, 7, 8);

			StrokeNode stroke = Child<StrokeNode>(graph);
			stroke.StrokeStyle = StrokeNode.StrokeStyleType.Brush;
			// The last sample argument is read back as Pressure, and the first two as Pos.
			stroke.AddRawSample(0.5, new StrokeNode.StylusSample(0.1, 0.2, 0.75));
			stroke.AddRawSample(1.5, new StrokeNode.StylusSample(0.3, 0.4, 1));

			TextNode text = Child<TextNode>(graph);
			text.Text = "label";
			// The 14px in the descriptor comes back as a Font.Size of 14.
			text.FontDescriptor = "DejaVu Serif, 14px, style=Bold";
			text.HorizontalAlignment = StringAlignment.Far;
			return graph;
		}

		[Fact]
		public void EveryNodeTypeSurvivesSerializeDeserializeAndClone()
		{
			Node graph = Graph();
			string xml = Xml(graph);
			Assert.Contains("fill=\"#80FF0000\"", xml);
			Assert.Contains("stroke=\"url(#ramp)\"", xml);
			Assert.Contains("d=\"M 0,0 L 10,0 C 10,5 5,10 0,10 z\"", xml);

			Node read = Read(xml, null, "host");
			Node clone = graph.Clone();
			// Both copies must reproduce the XML exactly, so any property lost by Clone or
			// Deserialize shows as a text difference.
			foreach (Node copy in new Node[] { read, clone })
			{
				Assert.NotSame(graph, copy);
				Assert.Equal(xml, Xml(copy));
				Assert.Equal(graph.Children.Count, copy.Children.Count);
				for (int i = 0; i < graph.Children.Count; i++)
				{
					Node child = (Node)copy.Children[i];
					Assert.Equal(graph.Children[i].GetType(), child.GetType());
					// Each child's DisplayName must equal its type's full name.
					Assert.Equal(child.GetType().FullName, child.DisplayName);
					Assert.Same(copy, child.Parent);
				}
			}

			// The host object handed to Deserialize is what the read nodes report.
			Assert.Equal("host", Child<RectangleNode>(read).Host);
			Assert.Equal(graph.Transform.StandardMatrix.Elements, clone.Transform.StandardMatrix.Elements);
			RectangleNode rect = Child<RectangleNode>(clone);
			Assert.Equal(Color.FromArgb(128, 255, 0, 0), rect.Style.Fill.Color);
			Assert.Equal(RectangleNode.CornerType.line, rect.TopLeftCorner);
			Assert.Equal("ramp", Child<EllipseNode>(clone).Style.Stroke.Url);
			// The path's bounding box follows from its points, which span 0 to 10 on both axes.
			Assert.Equal(new RectangleF(0, 0, 10, 10), Child<PathNode>(clone).BoundingBox);
			Assert.Equal(new PointF(3, 4), Child<LineNode>(clone).End);
			Assert.Equal(1, ((GradientStop)Child<LinearGradientNode>(clone).Stops[1]).Offset);
			Assert.Equal(0.7f, Child<RadialGradientNode>(clone).Radius);
			Glow glow = (Glow)Child<FilterNode>(clone).StandardFilter;
			Assert.Equal(0.125, glow.Amount);
			Assert.Equal(0.25f, glow.Color.Red);
			Assert.Equal(new RectangleF(5, 6, 7, 8), Child<ImageNode>(clone).RectfDst);
			StrokeNode.StylusSample[] samples = Child<StrokeNode>(clone)._samples;
			Assert.Equal(2, samples.Length);
			Assert.Equal(0.3, samples[1].Pos.X);
			Assert.Equal(0.75, samples[0].Pressure);
			Assert.Equal(14f, Child<TextNode>(clone).Font.Size);
			CanvasNode canvas = Child<CanvasNode>(clone);
			Assert.Equal(new SizeF(50, 40), canvas.Dimensions);
			Assert.Equal("4em", canvas.Box.Margin.Left._valuestring);
		}

		[Fact]
		public void HandWrittenNodeXmlIsReadAndSortedByZOrder()
		{
			string xml =
				"<node xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xsi:type='CanvasNode' id='skin' visible='true'>" +
				"<node xsi:type='RectangleNode' id='late' visible='true' zorder='2' xradius='3' yradius='3' topleft='square'>" +
				"<style fill='#80FF0000' stroke='blue' stroke-thickness='2'/><rect><X>1</X><Y>2</Y><Width>30</Width><Height>20</Height></rect></node>" +
				"<node xsi:type='PathNode' id='early' visible='true' zorder='1' d='M 0 0 L 10 0 L 0 10 z'><style fill='#0f0' stroke='none'/></node>" +
				"<dimensions><Width>64</Width><Height>32</Height></dimensions>" +
				"<layout inlined='true'><margin><left>2em</left><top>10%</top></margin></layout>" +
				"</node>";

			CanvasNode skin = (CanvasNode)Read(xml, null, null);

			// The children appear late then early in the XML but come out sorted by zorder
			// ascending: early (1), then late (2).
			Assert.Equal("early,late", ((Node)skin.Children[0]).Id + "," + ((Node)skin.Children[1]).Id);
			RectangleNode rect = (RectangleNode)skin.FindChildById("late");
			Assert.Same(skin, rect.Parent);
			Assert.Equal(Color.FromArgb(128, 255, 0, 0), rect.Style.Fill.Color);
			Assert.Equal(Color.Blue.ToArgb(), rect.Style.Stroke.Color.ToArgb());
			Assert.Equal(RectangleNode.CornerType.square, rect.TopLeftCorner);
			Assert.Equal(new RectangleF(1, 2, 30, 20), rect.RectangleF);
			PathNode path = (PathNode)skin.FindChildById("early");
			// The short colour #0f0 reads as full green, which equals Lime.
			Assert.Equal(Color.Lime.ToArgb(), path.Style.Fill.Color.ToArgb());
			Assert.Equal(new RectangleF(0, 0, 10, 10), path.BoundingBox);
			Assert.Equal(new SizeF(64, 32), skin.Dimensions);
			Assert.True(skin.Box.Inlined);
			// With 10 as the second argument, the 2em left margin resolves to 20 pixels. The 10%
			// top margin is stored as 0.1.
			Assert.Equal(20, skin.Box.Margin.Left.GetValue(LayoutValue.UnitType.Pixel, 10, 0));
			Assert.Equal(0.1, skin.Box.Margin.Top.Value, 6);
		}

		static string ShapesSvgFile()
		{
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shapes.svg");
			// File.Create overwrites any earlier copy, so each call writes a fresh file and
			// returns its path.
			using (Stream source = typeof(XmlTests).Assembly.GetManifestResourceStream("TelveTix.Tests.Resources.shapes.svg"))
			using (Stream target = File.Create(path))
			{
				source.CopyTo(target);
			}
			return path;
		}

		static void ShapesArePainted(Bitmap bmp, float scale)
		{
			// The probes are given for the 120 by 100 drawing and scaled, truncating, to the size
			// drawn.
			Func<float, int> s = v => (int)(v * scale);
			NodePixels.Is(bmp, s(20), s(20), 255, 0, 0);
			NodePixels.Is(bmp, s(50), s(20), 0, 0, 255);
			NodePixels.Is(bmp, s(90), s(20), 0, 255, 0);
			NodePixels.Is(bmp, s(90), s(12), 0, 0, 0);
			NodePixels.Is(bmp, s(60), s(50), 0, 0, 0);
			NodePixels.Is(bmp, s(20), s(64), 255, 0, 255);
			NodePixels.Is(bmp, s(50), s(67), 0, 0, 255);
			NodePixels.Is(bmp, s(60), s(63), 255, 255, 255);
			NodePixels.Is(bmp, s(100), s(67), 128, 128, 128);
			NodePixels.Is(bmp, s(2), s(88), 255, 0, 0);
			NodePixels.Is(bmp, s(117), s(88), 0, 0, 255);
			NodePixels.Is(bmp, s(5), s(5), 255, 255, 255);
			// The allowed count of dark pixels grows with the area: up to 200 at scale 1 and 800
			// at scale 2.
			Assert.InRange(NodePixels.CountDark(bmp, new Rectangle(s(95), s(35), s(20), s(12))), 5, 200 * (int)(scale * scale));
		}

		[Fact]
		public void SvgFileIsImportedAsASkinThatScalesWithItsCanvas()
		{
			CanvasNode canvas = new CanvasNode("host", true);
			// Assigning Import loads the file at once, so the skin, its children and the canvas
			// size can be read on the next lines.
			canvas.Import = new SvgImport(ShapesSvgFile());

			CanvasNode skin = (CanvasNode)canvas.FindChildById("svgskin");
			Assert.True(skin.Box.ScaleOnly);
			Assert.Equal(new SizeF(120, 100), canvas.Dimensions);
			Assert.Equal(new RectangleF(0, 0, 10, 10), ((RectangleNode)skin.Find("box")).RectangleF);
			string[] types = { "Node", "EllipseNode", "LineNode", "PathNode", "PathNode", "PathNode", "TextNode", "RectangleNode" };
			// The children keep the element order of the SVG document.
			Assert.Equal(string.Join(",", types), string.Join(",", Array.ConvertAll(skin.Children.ToArray(), n => n.GetType().Name)));

			using (Bitmap bmp = NodePixels.Draw(canvas, 120, 100))
			{
				ShapesArePainted(bmp, 1);
			}
			// After the resize the same probes must hold at twice the coordinates.
			canvas.Resize(240, 200);
			using (Bitmap bmp = NodePixels.Draw(canvas, 240, 200))
			{
				ShapesArePainted(bmp, 2);
			}
		}

		[Fact]
		public void SvgFileImportedByThreadsAtOnceIsCachedWithoutFailing()
		{
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shapes-threads.svg");
			File.Copy(ShapesSvgFile(), path, true);
			Exception error = null;
			Thread[] threads = new Thread[4];
			for (int i = 0; i < threads.Length; i++)
			{
				// Each thread stores any exception in the shared variable; one failure is enough
				// to fail the test.
				threads[i] = new Thread(() => { try { new SvgImport(path).Import(true, null); } catch (Exception e) { error = e; } });
				threads[i].Start();
			}
			foreach (Thread thread in threads)
			{
				thread.Join();
			}
			Assert.Null(error);
		}

		[Fact]
		public void SvgResourceIsImportedAfterTheNodeXmlIsRead()
		{
			// The test object itself is passed as the resource space for the "#shapes.svg" path.
			Node host = Read("<node xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xsi:type='CanvasNode' visible='true'>" +
				"<svgimport path='#shapes.svg'/></node>", this, null);

			CanvasNode skin = (CanvasNode)host.FindChildById("svgskin");
			Assert.Equal(new SizeF(120, 100), skin.Dimensions);
			Assert.Same(host, skin.Parent);
			using (Bitmap bmp = NodePixels.Draw(host, 120, 100))
			{
				ShapesArePainted(bmp, 1);
			}
		}

		[Fact]
		public void ShippedPresetIsListedAndCreated()
		{
			Assert.Equal(new string[] { "Soft" }, new Glow().PresetDescriptions);
			Assert.Empty(new GaussianBlur().PresetDescriptions);

			// Index 0 with the name "Soft" creates an enabled Glow with the preset's values; with
			// 1 in place of 0 no filter is created.
			Glow soft = Assert.IsType<Glow>(StandardFilter.CreateFromPreset(typeof(Glow), 0, "Soft"));
			Assert.Equal(0.03, soft.Amount);
			Assert.Equal(0.95f, soft.Color.Green);
			Assert.True(soft.Enabled);
			Assert.Null(StandardFilter.CreateFromPreset(typeof(Glow), 1, "Soft"));
		}
	}
}
