/*
 * Tests AdvancedPictureControl in a real window, reading results from screenshots and from the
 * widget tree its host draws. Seen classifies one pixel as red, blue or neither, so with the
 * two-colour test picture it tells which half of the image, if any, shows at a point. Tree reaches
 * the host's private root by reflection, so overlay widgets such as the panner can be found by id.
 * The tests cover fitting and panning, the debug switches that toggle overlays, clearing the
 * image, the isometric view, the graph overlay and the busy signal.
 */
using System;
using System.Drawing;
using System.Reflection;
using Xunit;

using TelveTix.ControlLibrary;
using TelveTix.CoreGraphics.NodeLibrary;
using TelveTix.WidgetLibrary;

namespace TelveTix.Tests
{
	[Collection("WinForms")]
	public class PictureControlTests
	{
		/// <summary>A picture whose left half is red and right half blue.</summary>
		static Bitmap Halves(int width, int height)
		{
			Bitmap bmp = new Bitmap(width, height);
			using (Graphics g = Graphics.FromImage(bmp))
			{
				g.Clear(Color.Red);
				// width - width / 2 covers the right half even for odd widths, where integer
				// division makes that half one pixel wider.
				g.FillRectangle(Brushes.Blue, width / 2, 0, width - width / 2, height);
			}
			return bmp;
		}

		static AdvancedPictureControl Show(UserWindow w, Bitmap image)
		{
			// The control under test is the first control on the window's form. Pumping lets it
			// take in the new image before the test reads the screen.
			AdvancedPictureControl picture = (AdvancedPictureControl)w.Form.Controls[0];
			picture.Image = image;
			UserWindow.Pump();
			return picture;
		}

		/// <summary>The root of the whole tree the control's host draws.</summary>
		static TelveTix.CoreGraphics.Node Tree(UserWindow w)
		{
			// The field name must match WidgetHost's private field; renaming that field breaks
			// this lookup.
			return (TelveTix.CoreGraphics.Node)typeof(TelveTix.CoreUI.WidgetHost).GetField("root", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(w.Host);
		}

		static char Seen(Bitmap shot, int x, int y)
		{
			Color c = shot.GetPixel(x, y);
			// The thresholds leave room for smoothing: anything not clearly red or clearly blue,
			// such as background, counts as '.'.
			if (c.R > 200 && c.G < 60 && c.B < 60)
				return 'R';
			if (c.B > 200 && c.R < 60 && c.G < 60)
				return 'B';
			return '.';
		}

		[Fact]
		public void PictureScaledToFitFillsTheViewKeepingItsAspect()
		{
			using (UserWindow w = new UserWindow(400, 300, new AdvancedPictureControl()))
			{
				AdvancedPictureControl picture = Show(w, Halves(200, 100));
				Bitmap shot = w.Shot();
				Size size = w.Control.ClientSize;
				// The checks assume the 2:1 picture is limited by the view's width, so it is W
				// wide and W / 2 high and centred vertically, with top as its upper edge. Probing
				// 4 pixels on either side of that edge checks that the band above stays empty.
				int top = (size.Height - size.Width / 2) / 2;

				Assert.Equal("RB", new string(new char[] { Seen(shot, size.Width / 4, size.Height / 2), Seen(shot, size.Width * 3 / 4, size.Height / 2) }));
				Assert.Equal('R', Seen(shot, size.Width * 3 / 8, top + 4));
				Assert.Equal('.', Seen(shot, size.Width * 3 / 8, top - 4));
				// The panner is hidden while the picture is scaled to fit.
				Assert.False(UserWindow.Find(Tree(w), "panner").Visible);
			}
		}

		[Fact]
		public void PictureAtFullSizeIsMovedWithThePanner()
		{
			using (UserWindow w = new UserWindow(400, 300, new AdvancedPictureControl()))
			{
				AdvancedPictureControl picture = Show(w, Halves(800, 600));
				picture.ScaleToFit = false;
				UserWindow.Pump();
				CanvasNode panner = UserWindow.Find(Tree(w), "panner");
				Assert.True(panner.Visible);
				int y = w.Control.ClientSize.Height / 2;
				int x = w.Control.ClientSize.Width / 2;

				// the view shows the middle 400 pixels of the picture at full size
				Bitmap before = w.Shot();
				Assert.Equal("RB", new string(new char[] { Seen(before, x - 100, y), Seen(before, x + 100, y) }));

				Point grab = UserWindow.Part(panner, 0.5, 0.5);
				// Before the drag, the point 100 pixels left of centre shows picture column 300,
				// which is red. After a 30-pixel drag it must show blue, so the view moves at
				// least 100 picture pixels, more than the drag itself.
				w.Drag(grab, new Point(grab.X + 30, grab.Y));

				Bitmap after = w.Shot();
				Assert.Equal("BB", new string(new char[] { Seen(after, x - 100, y), Seen(after, x + 100, y) }));
			}
		}

		[Theory]
		[InlineData("show_histogram", "HistogramEnabled", "histogram")]
		[InlineData("show_scangraph", "ScanGraphEnabled", "scangraph")]
		[InlineData("scaletofit", "ScaleToFit", "panner")]
		public void DebugSwitchesTurnTheirOverlayOnAndOff(string id, string property, string overlay)
		{
			using (UserWindow w = new UserWindow(400, 300, new AdvancedPictureControl()))
			{
				AdvancedPictureControl picture = Show(w, Halves(800, 600));
				PropertyInfo switched = typeof(AdvancedPictureControl).GetProperty(property);
				bool before = (bool)switched.GetValue(picture, null);
				// The click goes 10% of the way across the switch's boolean editor.
				Point check = UserWindow.Part(UserWindow.Find(Tree(w), id, "booleanEditor"), 0.1, 0.5);

				w.Click(check);
				Assert.Equal(!before, (bool)switched.GetValue(picture, null));
				// Each overlay shows when its switch is on, except the panner, which shows when
				// ScaleToFit is off. So after the flip, the panner's visibility matches the old
				// value.
				Assert.Equal(overlay == "panner" ? before : !before, UserWindow.Find(Tree(w), overlay).Visible);
				w.Click(check);
				Assert.Equal(before, (bool)switched.GetValue(picture, null));
			}
		}

		[Fact]
		public void PictureClearedWhileTheScanGraphIsShownLeavesAnEmptyView()
		{
			using (UserWindow w = new UserWindow(400, 300, new AdvancedPictureControl()))
			{
				AdvancedPictureControl picture = Show(w, Halves(200, 100));
				// Clearing the image while the scan graph is on must leave nothing drawn where the
				// red half was.
				picture.ScanGraphEnabled = true;

				picture.Image = null;
				UserWindow.Pump();

				Assert.Null(picture.Image);
				Assert.Equal('.', Seen(w.Shot(), w.Control.ClientSize.Width / 4, w.Control.ClientSize.Height / 2));
			}
		}

		[Fact]
		public void IsometricSeparationEditorDrivesTheIsometricView()
		{
			using (UserWindow w = new UserWindow(400, 300, new AdvancedPictureControl()))
			{
				Show(w, Halves(200, 100));
				AdvancedPictureControl picture = (AdvancedPictureControl)w.Form.Controls[0];
				Bitmap flat = w.Shot();

				// A click in the middle of the track sets the separation to 0.5, which must change
				// pixels in the checked band.
				w.Click(UserWindow.Part(UserWindow.Find(Tree(w), "isometriceditor", "track"), 0.5, 0.5));

				Assert.Equal(0.5, w.Host.IsometricSeparation, 2);
				Assert.True(UserWindow.Differ(flat, w.Shot(), new Rectangle(0, 100, 400, 150)));
			}
		}

		[Fact]
		public void GraphOverlayShowsTheTreeInItsNodeView()
		{
			using (UserWindow w = new UserWindow(400, 300, new AdvancedPictureControl()))
			{
				AdvancedPictureControl picture = Show(w, Halves(200, 100));
				CanvasNode scene = new CanvasNode();
				scene.DisplayName = "Scene";
				scene.Add(new FilterNode(new TelveTix.CoreGraphics.FilterLibrary.Opacity()));

				picture.GraphOverlay = scene;
				UserWindow.Pump();
				Assert.Same(scene, picture.GraphOverlay);
				NodeView root = (NodeView)UserWindow.Find(Tree(w), "rootnodeview");
				Assert.True(root.Visible);
				Assert.Equal("Scene", root.Text);
				// The host holds one node view for each of the tree's two nodes, Scene and
				// Opacity.
				Assert.Equal(2, UserWindow.Find(Tree(w), "nodeviewHost").Children.Count);

				picture.GraphOverlay = null;
				// Clearing the overlay hides the root view at once, without a pump.
				Assert.False(root.Visible);
			}
		}

		[Fact]
		public void BusySignalShowsWhileAnyCallerIsBusy()
		{
			using (UserWindow w = new UserWindow(400, 300, new AdvancedPictureControl()))
			{
				AdvancedPictureControl picture = Show(w, Halves(200, 100));
				// 20 pixels right of centre lies in the blue half of the fitted picture.
				Point centre = new Point(w.Control.ClientSize.Width / 2 + 20, w.Control.ClientSize.Height / 2);
				Bitmap idle = w.Shot();

				// Busy calls are counted. Two enables and one disable leave the control busy and
				// the point dark, and only the second disable lets the blue show again.
				picture.EnableBusySignal(true);
				picture.EnableBusySignal(true);
				picture.EnableBusySignal(false);
				UserWindow.Pump();
				Bitmap busy = w.Shot();
				picture.EnableBusySignal(false);
				UserWindow.Pump();

				Assert.Equal('B', Seen(idle, centre.X, centre.Y));
				Assert.True(busy.GetPixel(centre.X, centre.Y).GetBrightness() < 0.3f);
				Assert.Equal('B', Seen(w.Shot(), centre.X, centre.Y));
			}
		}
	}
}
