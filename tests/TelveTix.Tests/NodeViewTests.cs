/*
 * Drives NodeView, the widget that lists a node tree, inside a real window through the UserWindow
 * helper's clicks, keys, drags and screenshots. ShowTree mounts one view in a 140 x 300 column and
 * hands it a tree. The view then fills the column with one view per tree node, and ViewOf finds a
 * view by its Text. The tests check that listing, that replacing the tree drops the old views, and
 * the editor a click opens beside a view, whose edits change the filter behind it.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.FilterLibrary;
using TelveTix.CoreGraphics.Layout;
using TelveTix.CoreGraphics.NodeLibrary;
using TelveTix.CoreUI;
using TelveTix.WidgetLibrary;

namespace TelveTix.Tests
{
	/// <summary>
	/// Sharing the "WinForms" collection with the picture control tests makes xUnit run these one
	/// at a time instead of in parallel with them.
	/// </summary>
	[Collection("WinForms")]
	public class NodeViewTests
	{
		/// <summary>Shows a node tree in a node view inside a column, as AdvancedPictureControl does.</summary>
		static CanvasNode ShowTree(UserWindow w, Node tree)
		{
			CanvasNode column = w.Add(new CanvasNode(), 140, 300);
			NodeView view = new NodeView();
			LayoutRectangle content = new LayoutRectangle();
			// The 130-pixel content plus 5-pixel margins on each side fill the 140-pixel column
			// exactly.
			content.Width = new LayoutValue(130, LayoutValue.UnitType.Pixel);
			content.Height = new LayoutValue(20, LayoutValue.UnitType.Pixel);
			view.Box.ContentRectangle = content;
			view.Box.Margin = new LayoutFrame(5, 5, 5, 5, LayoutValue.UnitType.Pixel);
			view.Visible = true;
			column.Add(view);
			// The tree is set after the view is in the column. The refresh and pump then let the
			// host lay out and paint before the test inspects it.
			view.NodeElement = tree;
			w.Host.Refresh();
			UserWindow.Pump();
			return column;
		}

		static NodeView ViewOf(CanvasNode column, string name)
		{
			foreach (Node n in column.Children)
			{
				// Every column child is cast to NodeView, so this relies on the column holding
				// nothing else; null means no view has that text.
				if (((NodeView)n).Text == name)
					return (NodeView)n;
			}
			return null;
		}

		static CanvasNode Scene(params Node[] children)
		{
			CanvasNode scene = new CanvasNode();
			scene.DisplayName = "Scene";
			foreach (Node child in children)
				scene.Add(child);
			return scene;
		}

		[Fact]
		public void NodeViewShowsTheNamesOfTheWholeTree()
		{
			using (UserWindow w = new UserWindow(400, 300))
			{
				CanvasNode layer = new CanvasNode();
				layer.DisplayName = "Layer";
				RectangleNode box = new RectangleNode();
				layer.Add(box);
				CanvasNode column = ShowTree(w, Scene(new FilterNode(new Opacity()), layer));

				List<string> names = new List<string>();
				foreach (Node n in column.Children)
				{
					Assert.True(n.Visible);
					names.Add(((NodeView)n).Text);
				}
				// No display name is set for the rectangle, so its entry is whatever its ToString
				// gives. Both lists are sorted because only the set of names is checked, not their
				// order.
				List<string> expected = new List<string>(new string[] { "Scene", "Opacity", "Layer", box.ToString() });
				expected.Sort();
				names.Sort();
				Assert.Equal(expected, names);
			}
		}

		[Fact]
		public void NodeViewGivenAnotherNodeShowsOnlyItsTreeAndAClickEditsIt()
		{
			using (UserWindow w = new UserWindow(600, 400))
			{
				FilterNode first = new FilterNode(new Opacity());
				first.Add(new RectangleNode());
				CanvasNode column = ShowTree(w, first);
				NodeView view = ViewOf(column, "Opacity");
				w.Click(UserWindow.Part(view, 0.5, 0.5));

				Vignette vignette = new Vignette();
				// Replacing the tree must drop the old views, including the one for the rectangle
				// under the first filter, leaving a single view. The next click then opens an
				// editor bound to the new Vignette.
				view.NodeElement = new FilterNode(vignette);
				w.Host.Refresh();
				UserWindow.Pump();
				w.Click(UserWindow.Part(view, 0.5, 0.5));

				Assert.Single(column.Children);
				Editor editor = (Editor)view.FindChildById("editor");
				Assert.True(editor.Visible);
				Assert.Same(vignette, editor.DataContext);
			}
		}

		[Fact]
		public void NodeViewTakesATreeBeforeItHasAParent()
		{
			NodeView view = new NodeView();
			view.NodeElement = Scene(new FilterNode(new Opacity()));
			Assert.Equal("Scene", view.Text);
		}

		[Fact]
		public void NodeViewClickOpensFilterEditorBesideAndChangesInvalidateTheNode()
		{
			using (UserWindow w = new UserWindow(500, 300))
			{
				Opacity opacity = new Opacity();
				FilterNode node = new FilterNode(opacity);
				NodeView view = ViewOf(ShowTree(w, Scene(node)), "Opacity");
				int invalidations = 0;
				node.Invalidated += delegate { invalidations++; };

				w.Click(UserWindow.Part(view, 0.5, 0.5));

				MetaObjectEditor editor = (MetaObjectEditor)view.FindChildById("editor");
				Assert.True(editor.Visible);
				Assert.Same(opacity, editor.DataContext);
				Rectangle viewBounds = UserWindow.Bounds(view);
				Rectangle editorBounds = UserWindow.Bounds(editor);
				// The editor opens 8 pixels to the right of the view with the tops aligned, and
				// its first label names the filter.
				Assert.Equal(viewBounds.Right + 8, editorBounds.Left);
				Assert.Equal(viewBounds.Top, editorBounds.Top);
				Assert.Equal("Opacity", ((TextEdit)editor.FindChildById("label_0")).Text);

				CanvasNode track = UserWindow.Find(editor, "editor_0", "track");
				// A click a quarter of the way along the slider track sets the value to 0.25 and
				// must invalidate the filter node.
				w.Click(UserWindow.Part(track, 0.25, 0.5));

				Assert.Equal(0.25, opacity.Value, 2);
				Assert.True(invalidations > 0);
			}
		}

		[Fact]
		public void NodeViewClickAgainClosesTheEditorAndReturnReopensIt()
		{
			using (UserWindow w = new UserWindow(500, 300))
			{
				NodeView view = ViewOf(ShowTree(w, Scene(new FilterNode(new Opacity()))), "Opacity");
				Point p = UserWindow.Part(view, 0.5, 0.5);
				w.Click(p);
				Editor editor = (Editor)view.FindChildById("editor");
				Bitmap open = w.Shot();

				w.Click(p);
				Assert.False(editor.Visible);
				Bitmap closed = w.Shot();
				// Closing the editor must change pixels within the view's own bounds.
				Assert.True(UserWindow.Differ(open, closed, UserWindow.Bounds(view)));

				// Return reopens the same editor object instead of building a new one.
				w.Key(Keys.Return);
				Assert.True(editor.Visible);
				Assert.Same(editor, view.FindChildById("editor"));
			}
		}

		[Fact]
		public void NodeViewEditorIsResizedByItsGrip()
		{
			using (UserWindow w = new UserWindow(600, 300))
			{
				NodeView view = ViewOf(ShowTree(w, Scene(new FilterNode(new Opacity()))), "Opacity");
				w.Click(UserWindow.Part(view, 0.5, 0.5));
				Editor editor = (Editor)view.FindChildById("editor");
				SizeF before = editor.Dimensions;

				Point grip = UserWindow.Part(UserWindow.Find(editor, "grabber"), 0.5, 0.5);
				// Dragging the grabber must grow the editor by the drag distance, 60 across and 40
				// down, to whole pixels.
				w.Drag(grip, new Point(grip.X + 60, grip.Y + 40));

				Assert.Equal(before.Width + 60, editor.Dimensions.Width, 0);
				Assert.Equal(before.Height + 40, editor.Dimensions.Height, 0);
			}
		}

		[Fact]
		public void NodeViewRebuildsTheEditorWhenAPeerModifierChanges()
		{
			using (UserWindow w = new UserWindow(600, 560))
			{
				Vignette vignette = new Vignette();
				NodeView view = ViewOf(ShowTree(w, Scene(new FilterNode(vignette))), "Vignette");
				w.Click(UserWindow.Part(view, 0.5, 0.5));
				Editor editor = (Editor)view.FindChildById("editor");
				// The Vignette editor nests one editor per setting, and editor_2 starts bound to a
				// GaussianBlur. After the first combo entry sets the exterior effect to None,
				// editor_2 must be rebuilt around the new ExteriorEffect, a plain StandardFilter.
				Assert.IsType<GaussianBlur>(((Editor)editor.FindChildById("editor_2")).DataContext);

				// Exterior effect: None
				w.Click(UserWindow.Part(UserWindow.Find(editor, "editor_0", "combo"), 0.5, 0.5));
				UserWindow.Choose(0);

				Assert.Equal(Vignette.EffectType.None, vignette.ExteriorEffectType);
				Editor exterior = (Editor)editor.FindChildById("editor_2");
				Assert.Same(vignette.ExteriorEffect, exterior.DataContext);
				Assert.Equal(typeof(StandardFilter), exterior.DataContext.GetType());
			}
		}
	}
}
