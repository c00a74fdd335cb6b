/*
 * Tests the Node tree on its own, without layout. It covers building and ordering children,
 * finding and removing by id patterns, traversal, criteria searches, coordinate conversion, hit
 * testing and bounding boxes. Make creates any node type with an id and a visibility. Ids reads
 * back a node's child order as a comma-separated list, which most assertions compare. PathTree
 * builds the one tree that the Find and Remove cases share.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.NodeLibrary;
using Xunit;

namespace TelveTix.Tests
{
	public class NodeTreeTests
	{
		/// <summary>
		/// The new() constraint lets one helper build plain nodes and every shape type the same
		/// way.
		/// </summary>
		static T Make<T>(string id, bool visible = true) where T : Node, new()
		{
			T node = new T();
			node.Id = id;
			node.Visible = visible;
			return node;
		}

		static string Ids(Node node)
		{
			List<string> ids = new List<string>();
			foreach (Node child in node.Children)
			{
				ids.Add(child.Id);
			}
			return string.Join(",", ids);
		}

		static RectangleNode Box(string id, float x, float y, float w, float h)
		{
			RectangleNode node = Make<RectangleNode>(id);
			// HitTarget is switched on so OnHittest can return the box; the hit test below shows
			// that a node with it off is not returned.
			node.RectangleF = new RectangleF(x, y, w, h);
			node.HitTarget = true;
			return node;
		}

		[Fact]
		public void BuildingATreeLinksParentsAndKeepsZOrder()
		{
			Node root = Make<Node>("root");
			Node a = Make<Node>("a"), b = Make<Node>("b"), c = Make<Node>("c");
			Node invalidated = null;
			// The handler records the node the event reports, which the assertion expects to be
			// the added child, not the root.
			root.Invalidated += delegate(Node n) { invalidated = n; };

			root.Add(a);
			Assert.Same(a, invalidated);
			root.Add(b);
			root.Prepend(c);

			Assert.Equal("c,a,b", Ids(root));
			Assert.Same(root, b.Parent);
			Assert.Same(root, b.Root);
			Assert.True(b.IsDescendantOf(root));

			// a higher z order sinks to the end on the next insertion, equal orders keep their places
			a.ZOrder = 5;
			Node d = Make<Node>("d");
			d.ZOrder = 1;
			root.Prepend(d);
			Assert.Equal("c,b,d,a", Ids(root));

			// With notifications off, adding a child must raise no Invalidated event.
			root.NotificationEnabled = false;
			invalidated = null;
			root.Add(Make<Node>("e"));
			Assert.Null(invalidated);
		}

		static Node PathTree()
		{
			// Builds root with three children: panel (which holds item1 and button), item2 and
			// other.
			Node root = Make<Node>("root");
			Node panel = Make<Node>("panel");
			panel.Add(Make<Node>("item1"));
			panel.Add(Make<Node>("button"));
			root.Add(panel);
			root.Add(Make<Node>("item2"));
			root.Add(Make<Node>("other"));
			return root;
		}

		[Theory]
		[InlineData("panel/button", "button")]
		[InlineData("PANEL", "panel")]
		[InlineData("item\\d", "item1")]
		[InlineData("pan", null)]
		[InlineData("root", null)]
		public void FindMatchesTheEndOfTheIdPath(string pattern, string expected)
		{
			// Patterns are regular expressions matched against the end of a node's id path,
			// ignoring case. "PANEL" finds panel, and "item\d" finds item1 before the shallower
			// item2. "pan" fails because a whole id must match, and the root's own id is not
			// searched.
			Node found = PathTree().Find(pattern);
			Assert.Equal(expected, found == null ? null : found.Id);
		}

		[Fact]
		public void RemoveDropsEveryMatchingNode()
		{
			Node root = PathTree();
			// Every match at every depth is removed, so item1 leaves panel and item2 leaves root.
			root.Remove("item\\d");

			Assert.Equal("panel,other", Ids(root));
			Assert.Equal("button", Ids(root.Find("panel")));
		}

		[Fact]
		public void FindChildByIdPrefersDirectChildren()
		{
			Node root = Make<Node>("root");
			Node deep = Make<Node>("target");
			Node group = Make<Node>("group");
			group.Add(deep);
			root.Add(group);
			Node direct = Make<Node>("target");
			root.Add(direct);

			// The deep node was added first, yet the direct child wins; searching from group, the
			// deep one is itself a direct child.
			Assert.Same(direct, root.FindChildById("target"));
			Assert.Same(deep, group.FindChildById("target"));
			Assert.Null(root.FindChildById("missing"));
		}

		[Theory]
		[InlineData(false, false, null, "root,a,a1,b,b1")]
		[InlineData(true, false, null, "a1,a,b1,b,root")]
		[InlineData(false, true, null, "root,a,a1")]
		[InlineData(false, false, "a", "root,a,b,b1")]
		public void TraverseVisitsInOrderAndPrunes(bool depthFirst, bool visibleOnly, string stopAt, string expected)
		{
			Node root = Make<Node>("root");
			Node a = Make<Node>("a");
			a.Add(Make<Node>("a1"));
			Node b = Make<Node>("b", false);
			b.Add(Make<Node>("b1"));
			root.Add(a);
			root.Add(b);

			List<string> seen = new List<string>();
			// Each visit receives the extra arguments, here the list in args[0]. Returning false
			// stops descent into that node's children, but later siblings are still visited, so
			// stopping at "a" loses only a1. depthFirst false lists parents before children and
			// true lists children before parents. visibleOnly drops the hidden b together with its
			// child.
			root.Traverse(delegate(Node node, object[] args)
			{
				((List<string>)args[0]).Add(node.Id);
				return node.Id != stopAt;
			}, depthFirst, visibleOnly, seen);

			Assert.Equal(expected, string.Join(",", seen));
		}

		[Fact]
		public void TabOrderSkipsHiddenBranches()
		{
			Node root = Make<Node>("root");
			RectangleNode first = Make<RectangleNode>("first");
			Node hidden = Make<Node>("hidden", false);
			RectangleNode inHidden = Make<RectangleNode>("inHidden");
			EllipseNode last = Make<EllipseNode>("last");
			Node plain = Make<Node>("plain");
			foreach (Node node in new Node[] { first, inHidden, last })
			{
				node.TabStop = true;
			}
			hidden.Add(inHidden);
			root.Add(first);
			root.Add(plain);
			root.Add(hidden);
			root.Add(last);

			// ShapeNode matches both the rectangle and the ellipse as subclasses. inHidden is
			// skipped because its parent is hidden, although it is itself visible and a tab stop,
			// and plain matches neither criterion. Indices count only matching nodes, so last is
			// index 1 and index 2 gives null.
			Assert.Equal(2, root.FindCountByCriteria(typeof(ShapeNode), true, true));
			Assert.Equal(1, root.FindCountByCriteria(typeof(RectangleNode), true, true));
			Assert.Same(last, root.FindByCriteria(typeof(ShapeNode), true, true, 1));
			Assert.Null(root.FindByCriteria(typeof(ShapeNode), true, true, 2));
			Assert.Equal(1, root.FindIndexByCriteria(typeof(ShapeNode), true, true, last));
			Assert.Equal(-1, root.FindIndexByCriteria(typeof(ShapeNode), true, true, inHidden));
		}

		static void Near(float x, float y, PointF actual)
		{
			// Compares to three decimal places, since conversions go through float matrices.
			Assert.Equal(x, actual.X, 3);
			Assert.Equal(y, actual.Y, 3);
		}

		[Fact]
		public void ConvertGoesThroughEveryTransformToTheHost()
		{
			Node root = Make<Node>("root");
			root.Transform.Translate(100, 50);
			root.LayoutTransform.Translate(5, 0);
			Node child = Make<Node>("child");
			child.Transform.Scale(2, 2);
			root.Add(child);

			// Node to host applies the child's scale, then the root's layout and own translations:
			// (10, 10) x 2 = (20, 20), + (5, 0) + (100, 50) = (125, 70). With Vector the
			// translations drop out and only the scale remains, giving (20, 20). With Standard and
			// SkipCurrentNode, the child's scale and the root's layout translation are left out:
			// (10, 0) + (100, 50) = (110, 50).
			Near(125, 70, child.Convert(new PointF(10, 10), Node.ConversionMask_NodeToHost));
			Near(10, 10, child.Convert(new PointF(125, 70), Node.ConversionMask_HostToNode));
			Near(20, 20, child.Convert(new PointF(10, 10), Node.ConversionMask_Standard | Node.ConversionMask_Vector));
			Near(110, 50, child.Convert(new PointF(10, 0), Node.ConversionMask_Standard | Node.ConversionMask_SkipCurrentNode));
			RectangleF rect = child.Convert(new RectangleF(0, 0, 2, 3), Node.ConversionMask_NodeToHost);
			// A rectangle converts its corner and its size: (0, 0) becomes (105, 50), and 2 x 3
			// becomes 4 x 6.
			Near(105, 50, rect.Location);
			Near(4, 6, new PointF(rect.Width, rect.Height));
		}

		[Fact]
		public void HittestReturnsTheTopmostHitTarget()
		{
			Node root = Make<Node>("root");
			RectangleNode under = Box("under", 0, 0, 50, 50);
			RectangleNode over = Box("over", 25, 25, 50, 50);
			RectangleNode moved = Box("moved", 0, 0, 10, 10);
			moved.Transform.Translate(100, 0);
			Node group = Make<Node>("group");
			group.Add(Box("inner", 0, 0, 10, 10));
			group.Transform.Scale(2, 2);
			root.Add(under);
			root.Add(over);
			root.Add(moved);
			root.Add(group);
			group.Transform.Translate(100, 50);

			// Later siblings lie on top, so over wins where the two boxes overlap at (30, 30).
			Assert.Same(over, root.OnHittest(30, 30));
			Assert.Same(under, root.OnHittest(10, 10));
			Assert.Same(moved, root.OnHittest(105, 5));
			// The group's translation was added after its scale, and the expected point fits it
			// acting inside the scaled space. Then 2 x (5 + 100) = 210 and 2 x (5 + 50) = 110 land
			// on the inner box.
			Assert.Equal("inner", root.OnHittest(210, 110).Id);
			Assert.Null(root.OnHittest(90, 90));

			over.Visible = false;
			Assert.Same(under, root.OnHittest(30, 30));
			under.HitTarget = false;
			Assert.Null(root.OnHittest(30, 30));
		}

		[Fact]
		public void BoundingBoxMergesVisibleChildrenThroughTheirTransforms()
		{
			Node root = Make<Node>("root");
			RectangleNode rect = Box("rect", 10, 10, 20, 20);
			rect.Transform.Scale(2, 2);
			EllipseNode ellipse = Make<EllipseNode>("ellipse");
			ellipse.RectangleF = new RectangleF(0, 0, 5, 5);
			ellipse.Transform.Translate(100, 100);
			RectangleNode hidden = Box("hidden", -50, -50, 10, 10);
			hidden.Visible = false;
			root.Add(rect);
			root.Add(ellipse);
			root.Add(hidden);

			GraphicsState gs = new GraphicsState(null);
			// Scaled by 2, the rectangle spans 20 to 60 and the moved ellipse 100 to 105, so the
			// union runs from 20 to 105, 85 wide, with the hidden box at -50 left out. The state's
			// matrix must be back to identity afterwards.
			Assert.Equal(new RectangleF(20, 20, 85, 85), root.CalculateBoundingBox(gs, false, false));
			Assert.True(gs.Matrix.IsIdentity);

			root.Visible = false;
			Assert.True(root.CalculateBoundingBox(gs, false, false).IsEmpty);
		}
	}
}
