/*
 * Drives a widget host control with simulated mouse and key input and checks hover, click, drag,
 * focus, popup dismissal and the drawing of several library widgets. Each test builds a Window,
 * which shows a form filled by a TestHost, adds widgets to its Host, and then sends input through
 * TestHost helpers that call the protected input handlers directly. Probe widgets record every
 * event they receive, and Events() drains that log, so each assertion sees only what happened
 * since the previous one. Assertions look at widget state, logged events or pixels of a rendered
 * bitmap, and some tests reach protected ProcessDialogKey through reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using TelveTix.ControlLibrary;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.NodeLibrary;
using TelveTix.CorePrimitives;
using TelveTix.CoreUI;
using TelveTix.WidgetLibrary;
using Xunit;

namespace TelveTix.Tests
{
	public class WidgetHostTests
	{
		// A WidgetHostControl whose input methods the tests can call, shown in a form.
		class TestHost : WidgetHostControl
		{
			/// <summary>
			/// Counts FocusRestoreMsg messages that reach this control's window procedure; the
			/// popup test polls it to learn when the posted message has been delivered.
			/// </summary>
			public int FocusRestores;

			/// <summary>
			/// The click count goes into the event args, so passing 2 produces the double click
			/// that the click test expects; wheel delta is always 0.
			/// </summary>
			public void Down(int x, int y, MouseButtons b = MouseButtons.Left, int clicks = 1) { OnMouseDown(new MouseEventArgs(b, clicks, x, y, 0)); }
			/// <summary>
			/// With the default MouseButtons.None a move counts as hover; tests pass a held button
			/// to make the move part of a press or drag.
			/// </summary>
			public void Move(int x, int y, MouseButtons b = MouseButtons.None) { OnMouseMove(new MouseEventArgs(b, 0, x, y, 0)); }
			public void Up(int x, int y, MouseButtons b = MouseButtons.Left) { OnMouseUp(new MouseEventArgs(b, 1, x, y, 0)); }
			/// <summary>
			/// Goes through ProcessDialogKey, not OnKeyDown, so Tab, arrows and Escape take the
			/// host's dialog-key path; the returned bool is ignored.
			/// </summary>
			public void Key(Keys keys) { ProcessDialogKey(keys); }
			public void KeyRelease(Keys keys) { OnKeyUp(new KeyEventArgs(keys)); }

			/// <summary>
			/// Presses, passes the midpoint and stops at the end with the button still held, so a
			/// test can check mid-drag state or cancel with Escape before calling Up. Integer
			/// division rounds the midpoint down: DragTo(100, 120, 130, 90) passes (115, 105).
			/// </summary>
			public void DragTo(int x0, int y0, int x1, int y1)
			{
				Down(x0, y0);
				Move((x0 + x1) / 2, (y0 + y1) / 2, MouseButtons.Left);
				Move(x1, y1, MouseButtons.Left);
			}

			protected override void WndProc(ref Message m)
			{
				// The count is taken before base.WndProc runs, so the host still handles the
				// message normally.
				if (m.Msg == WidgetHost.FocusRestoreMsg)
					FocusRestores++;
				base.WndProc(ref m);
			}
		}

		/// <summary>
		/// A 320 by 200 form placed at the screen origin, with the host docked to fill its client
		/// area, so the coordinates a test passes are host coordinates.
		/// </summary>
		sealed class Window : IDisposable
		{
			public readonly Form Form = new Form();
			public readonly TestHost Control = new TestHost();

			public Window()
			{
				Form.StartPosition = FormStartPosition.Manual;
				Form.Location = new Point(0, 0);
				Form.ClientSize = new Size(320, 200);
				Control.Dock = DockStyle.Fill;
				Control.BackColor = Color.Black;
				Form.Controls.Add(Control);
				Form.Show();
				// Pumps pending messages so the handle and layout exist before any test sends
				// input.
				Application.DoEvents();
			}

			public WidgetHost Host { get { return Control.Host; } }

			/// <summary>
			/// Draws the host at its own size; the caller owns and disposes the bitmap.
			/// </summary>
			public Bitmap Render()
			{
				Bitmap bmp = new Bitmap(Control.Width, Control.Height);
				Control.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
				return bmp;
			}

			public void Dispose() { Form.Dispose(); }
		}

		// A placed widget with two hit parts, "a" (left half) and "b" (right half), logging what reaches it.
		class Probe : Widget
		{
			public readonly List<string> Log = new List<string>();
			/// <summary>
			/// Updated only through FocusChanged, so it mirrors what the host last told this
			/// widget.
			/// </summary>
			public bool HasFocus;
			/// <summary>
			/// Copied into e.Handled on every key press, which lets a test decide whether the
			/// focused widget keeps a key or leaves it to the host.
			/// </summary>
			public bool HandleKeys;

			public Probe(string id, Rectangle placement)
			{
				Id = id;
				Visible = true;
				TabStop = true;
				Placement = placement;
				// The two parts split the width: a 100 wide placement gives "a" at 0 to 50 and "b"
				// at 50 to 100 in widget coordinates, so host x 60 marks the border for a widget
				// placed at x 10.
				AddPart("a", 0, placement.Width / 2);
				AddPart("b", placement.Width / 2, placement.Width / 2);

				MouseEnter += hit => Log.Add("enter " + hit.Id);
				MouseLeave += () => Log.Add("leave");
				// Records the hit that replaced this one, or "-" when the pointer is over nothing.
				MouseLeaveEx += hit => Log.Add("leaveex " + (hit == null ? "-" : hit.Id));
				MouseDown += ms => Log.Add("down " + ms.X + "," + ms.Y);
				MouseUp += () => Log.Add("up");
				Click += (hit, right) => Log.Add("click " + hit.Id + (right ? " right" : ""));
				DoubleClick += hit => Log.Add("double " + hit.Id);
				BeginDrag += hit => Log.Add("begin " + hit.Id);
				Drag += (d, ms) => Log.Add("drag " + d.X + "," + d.Y);
				EndDrag += cancel => Log.Add(cancel ? "cancel" : "end");
				KeyDown += e => { Log.Add("key " + e.KeyCode); e.Handled = HandleKeys; };
				KeyUp += e => Log.Add("keyup " + e.KeyCode);
				FocusChanged += gained => HasFocus = gained;
			}

			/// <summary>
			/// Each part spans the full placement height and is a hit target, so which part is hit
			/// depends only on x.
			/// </summary>
			void AddPart(string id, float x, float width)
			{
				RectangleNode part = new RectangleNode();
				part.Id = id;
				part.Visible = true;
				part.HitTarget = true;
				part.RectangleF = new RectangleF(x, 0, width, Placement.Height);
				Add(part);
			}

			/// <summary>
			/// Returns the log joined with "|" and clears it, so successive calls report disjoint
			/// batches.
			/// </summary>
			public string Events() { string s = string.Join("|", Log); Log.Clear(); return s; }
		}

		[Fact]
		public void DraggingThePannerSelectionMovesItAndEscapeRestoresIt()
		{
			using (Window w = new Window())
			{
				Panner panner = new Panner();
				panner.Visible = true;
				w.Host.Add(panner, true);
				panner.Placement = new Rectangle(100, 40, 100, 80);
				panner.Selection = new RectangleF(0.25f, 0.25f, 0.5f, 0.5f);
				int changes = 0;
				RectangleF seen = RectangleF.Empty;
				panner.SelectionChanged += p => { changes++; seen = p.Selection; };

				// The pointer moves 20 by 16 over a 100 by 80 panner, which is 0.2 of each side,
				// so the selection moves from 0.25 to 0.45 on both axes.
				w.Control.DragTo(150, 80, 170, 96);
				Assert.Equal(new RectangleF(0.45f, 0.45f, 0.5f, 0.5f), panner.Selection);
				Assert.True(changes > 0);

				// Far outside the panner the selection is expected to stop with its right edge at
				// 1, giving X = 1 - 0.5.
				w.Control.Move(400, 400, MouseButtons.Left);
				Assert.Equal(0.5f, panner.Selection.X, 3);	// held inside the panner

				// Escape during the drag is expected to cancel it, put back the selection held
				// before the press and raise SelectionChanged once more.
				w.Control.Key(Keys.Escape);
				Assert.Equal(new RectangleF(0.25f, 0.25f, 0.5f, 0.5f), panner.Selection);
				Assert.Equal(panner.Selection, seen);		// subscribers hear of the restored selection
				// After the cancel, further moves and the release must not move the selection
				// again.
				w.Control.Move(160, 90, MouseButtons.Left);
				w.Control.Up(160, 90);
				Assert.Equal(new RectangleF(0.25f, 0.25f, 0.5f, 0.5f), panner.Selection);

				// outside the selection the panner is not hit: nothing moves
				w.Control.DragTo(105, 45, 125, 65);
				w.Control.Up(125, 65);
				Assert.Equal(new RectangleF(0.25f, 0.25f, 0.5f, 0.5f), panner.Selection);
			}
		}

		[Fact]
		public void AScanGraphPlotsEachChannelOfItsScanline()
		{
			using (Window w = new Window())
			{
				ScanGraph graph = new ScanGraph();
				graph.Visible = true;
				w.Host.Add(graph);
				graph.Placement = new Rectangle(20, 20, 200, 100);

				// row 1 is red 255, green 128, blue 0 all along
				Bitmap scan = new Bitmap(50, 3);
				for (int x = 0; x < 50; x++)
					scan.SetPixel(x, 1, Color.FromArgb(255, 255, 128, 0));
				// The second argument picks row 1 of the bitmap, the only row that holds colour.
				graph.SetScanlineData(scan, 1);

				using (Bitmap bmp = w.Render())
				{
					// The graph spans y 20 to 120, so sampling its middle column at x 120 near y
					// 20 should find full-scale red, and near y 70 green at 128, half scale.
					Color top = Strongest(bmp, 120, 18, 23);
					Color middle = Strongest(bmp, 120, 67, 72);
					Assert.True(top.R > top.G + 80, "red at the top: " + top);
					Assert.True(middle.G > 150 && middle.R < 120, "green half way: " + middle);
					// Between the red and green lines no pixel in y 40 to 60 may carry strong
					// green.
					Assert.True(Strongest(bmp, 120, 40, 60).G < 60, "nothing between the lines");
				}
			}
		}

		// The pixel with the strongest colour in a vertical run
		static Color Strongest(Bitmap bmp, int x, int y0, int y1)
		{
			// Starting from black means a run with no brighter pixel returns black, and a tie
			// keeps the earlier pixel; both ends of the run are included.
			Color best = Color.Black;
			for (int y = y0; y <= y1; y++)
			{
				Color c = bmp.GetPixel(x, y);
				if (c.R + c.G + c.B > best.R + best.G + best.B)
					best = c;
			}
			return best;
		}

		[Fact]
		public void DraggingAScanGraphMovesItsPlacementThroughDragValidate()
		{
			using (Window w = new Window())
			{
				ScanGraph graph = new ScanGraph();
				graph.Visible = true;
				w.Host.Add(graph);
				graph.Placement = new Rectangle(20, 100, 200, 40);
				// Rect is passed by value, so the clamped copy only takes effect because it is
				// returned; a top above 50 is pulled back to 50 and marks the graph inverted.
				graph.DragValidate += delegate(Rectangle rect, ref bool inverted)
				{
					if (rect.Top < 50)
					{
						inverted = true;
						rect.Y = 50;
					}
					return rect;
				};
				int notified = 0;
				graph.DragNotify += () => notified++;

				// The pointer moves 30 right and 30 up, yet only Top is expected to change: from
				// 100 to 70, which the validator lets through.
				w.Control.DragTo(100, 120, 130, 90);
				Assert.Equal(new Rectangle(20, 70, 200, 40), graph.Placement);
				Assert.False(graph.Inverted);

				// Measured from the press at y 120, y 20 would put Top at 0; the validator clamps
				// it to 50 and sets Inverted.
				w.Control.Move(130, 20, MouseButtons.Left);
				w.Control.Up(130, 20);
				Assert.Equal(new Rectangle(20, 50, 200, 40), graph.Placement);
				Assert.True(graph.Inverted);
				Assert.True(notified >= 3);

				// it is hit where it now is
				w.Control.DragTo(100, 60, 100, 90);
				Assert.Equal(80, graph.Placement.Top);
			}
		}

		[Fact]
		public void AHistogramPlotDrawsTheHistogramOfAnImage()
		{
			using (Window w = new Window())
			{
				HistogramPlot plot = new HistogramPlot();
				plot.Visible = true;
				w.Host.Add(plot, true);
				// The width is 256 plus 12; the test assumes a 6-pixel margin, so bin n sits at
				// host x 10 + 6 + n.
				plot.Placement = new Rectangle(10, 10, 256 + 12, 100);

				Bitmap image = new Bitmap(64, 64, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
				using (Graphics g = Graphics.FromImage(image))
				{
					g.Clear(Color.FromArgb(255, 40, 40, 40));
				}
				plot.Histogram = new Histogram(image);

				// the image is all 40: its bar and lines rise at x = 40 of the 256 wide plot, nothing at 200
				using (Bitmap bmp = w.Render())
				{
					Color empty = bmp.GetPixel(10 + 6 + 120, 60);
					// Looks for any pixel in a 7-pixel band around a bin's column, on row 60, that
					// differs from the background sampled at bin 120.
					Func<int, bool> inked = px =>
					{
						for (int x = 10 + 6 + px - 3; x <= 10 + 6 + px + 3; x++)
							if (bmp.GetPixel(x, 60) != empty)
								return true;
						return false;
					};
					Assert.True(inked(40));
					Assert.False(inked(200));
				}
			}
		}

		[Theory]
		[InlineData(1)]
		[InlineData(256)]
		public void AHistogramWithNoBinAboveTheFloorDrawsItsChannelsOnTheBaseline(int width)
		{
			using (Window w = new Window())
			{
				HistogramPlot plot = new HistogramPlot();
				plot.Visible = true;
				w.Host.Add(plot, true);
				plot.Placement = new Rectangle(10, 10, 256 + 12, 100);

				// a grey ramp one pixel high: every bin holds at most one of the samples, none above their square root
				Bitmap image = new Bitmap(width, 1, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
				for (int x = 0; x < width; x++)
					image.SetPixel(x, 0, Color.FromArgb(x, x, x));
				plot.Histogram = new Histogram(image);

				using (Bitmap bmp = w.Render())
					Assert.NotEqual(bmp.GetPixel(10 + 6 + 120, 60), bmp.GetPixel(10 + 6 + 120, 10 + 100 - 6 - 1));
			}
		}

		[Fact]
		public void TabAndShiftTabCycleThroughVisibleTabStopWidgets()
		{
			using (Window w = new Window())
			{
				Probe a = new Probe("a", new Rectangle(0, 0, 40, 20));
				Probe hidden = new Probe("hidden", new Rectangle(0, 30, 40, 20));
				Probe notab = new Probe("notab", new Rectangle(0, 60, 40, 20));
				Probe nested = new Probe("nested", new Rectangle(0, 0, 40, 20));
				Probe last = new Probe("last", new Rectangle(0, 150, 40, 20));
				hidden.Visible = false;
				notab.TabStop = false;
				// The group is pinned at (0, 100), so the nested probe sits between notab and
				// last.
				CanvasNode group = new CanvasNode("group", true);
				group.Pin(0, 100);
				group.Add(nested);
				w.Host.Add(a);
				w.Host.Add(hidden);
				w.Host.Add(notab);
				w.Host.Add(group);
				w.Host.Add(last);

				List<string> order = new List<string>();
				Probe[] all = { a, hidden, notab, nested, last };
				Func<string> focused = () => Array.Find(all, p => p.HasFocus).Id;
				// Tab skips the hidden probe and the one with TabStop false, and wraps from last
				// back to a; Shift+Tab then walks back through last and nested.
				for (int i = 0; i < 4; i++)
				{
					w.Control.Key(Keys.Tab);
					order.Add(focused());
				}
				w.Control.Key(Keys.Shift | Keys.Tab);
				order.Add(focused());
				w.Control.Key(Keys.Shift | Keys.Tab);
				order.Add(focused());
				Assert.Equal("a nested last a last nested", string.Join(" ", order));
				Assert.Single(all, p => p.HasFocus);

				bool wrapped;
				// Focus is on nested here; GetNextWidget(false) returns last without wrapping,
				// then wraps to a.
				Assert.Same(last, w.Host.GetNextWidget(false, out wrapped));
				Assert.False(wrapped);
				Assert.Same(a, w.Host.GetNextWidget(false, out wrapped));
				Assert.True(wrapped);
			}
		}

		[Fact]
		public void HoverFollowsTheHitPartAndLeavesWithTheNewHit()
		{
			using (Window w = new Window())
			{
				Probe p = new Probe("p", new Rectangle(10, 10, 100, 20));
				Probe q = new Probe("q", new Rectangle(10, 40, 100, 20));
				w.Host.Add(p);
				w.Host.Add(q);

				w.Control.Move(20, 20);
				// A move inside the same part raises nothing, so only a single enter is logged.
				w.Control.Move(25, 20);
				Assert.Equal("enter a", p.Events());
				w.Control.Move(80, 20);
				// Moving from part "a" to part "b" raises a leave, then leaveex naming the new
				// hit, then enter.
				Assert.Equal("leave|leaveex b|enter b", p.Events());
				w.Control.Move(80, 50);
				Assert.Equal("leave|leaveex b", p.Events());
				Assert.Equal("enter b", q.Events());
				// Over empty space the new hit is null, logged as "-".
				w.Control.Move(300, 150);
				Assert.Equal("leave|leaveex -", q.Events());
			}
		}

		[Fact]
		public void AClickIsAPressAndReleaseOnTheSameWidgetWithoutDrag()
		{
			using (Window w = new Window())
			{
				Probe p = new Probe("p", new Rectangle(10, 10, 100, 20));
				Probe q = new Probe("q", new Rectangle(10, 40, 100, 20));
				w.Host.Add(p);
				w.Host.Add(q);

				w.Control.Down(20, 15);
				// Pressing and releasing a pixel apart within the same part still counts as a
				// click; the logged down position is in host coordinates.
				w.Control.Up(21, 16);
				Assert.Equal("enter a|down 20,15|up|click a", p.Events());

				w.Control.Down(90, 15, MouseButtons.Right);
				w.Control.Up(90, 15, MouseButtons.Right);
				Assert.Equal("leave|leaveex b|enter b|down 90,15|up|click b right", p.Events());

				// released over another widget: no click, and the other one saw nothing while the mouse was held
				w.Control.Down(20, 15, MouseButtons.Right);
				// While the button is held the pointer stays with p, so q gets its enter only
				// after the release, and the release over q produces no click.
				w.Control.Move(20, 45, MouseButtons.Right);
				w.Control.Up(20, 45, MouseButtons.Right);
				Assert.Equal("leave|leaveex a|enter a|down 20,15|up|leave|leaveex a", p.Events());
				Assert.Equal("enter a", q.Events());

				// A press with a click count of 2 raises double before up, and a plain click still
				// follows the release.
				w.Control.Down(20, 45, MouseButtons.Left, 2);
				w.Control.Up(20, 45);
				Assert.Equal("down 20,45|double a|up|click a", q.Events());
			}
		}

		[Fact]
		public void ADragReportsTheDeltaFromItsStartAndEndsOnReleaseOrLostCapture()
		{
			using (Window w = new Window())
			{
				Probe p = new Probe("p", new Rectangle(10, 10, 100, 20));
				w.Host.Add(p);

				w.Control.Down(20, 15);
				// A 1-pixel move starts no drag.
				w.Control.Move(21, 15, MouseButtons.Left);
				Assert.Equal("enter a|down 20,15", p.Events());
				// Drag deltas are measured from the press point (20, 15), giving (20, 10) here and
				// (180, 105) at (200, 120), even outside the widget.
				w.Control.Move(40, 25, MouseButtons.Left);
				w.Control.Move(200, 120, MouseButtons.Left);
				w.Control.Up(200, 120);
				Assert.Equal("begin a|drag 20,10|drag 180,105|end|up|leave|leaveex -", p.Events());

				w.Control.DragTo(90, 15, 60, 15);
				// Setting Capture and then clearing it makes the control lose capture mid-drag,
				// which is expected to cancel the drag and end the press.
				w.Control.Capture = true;
				w.Control.Capture = false;
				Assert.Equal("enter b|down 90,15|begin b|drag -15,0|drag -30,0|cancel|up", p.Events());
				// After the cancel, the later release must reach no widget.
				w.Control.Up(60, 15);
				Assert.Equal("", p.Events());
			}
		}

		[Fact]
		public void ASubhittestVetoLeavesTheWidgetOutOfReach()
		{
			using (Window w = new Window())
			{
				Probe p = new Probe("p", new Rectangle(10, 10, 100, 20));
				// Returning null for part "b" is expected to make that half unhittable: no enter,
				// press or click reaches the widget there.
				p.Subhittest += hit => hit.Id == "b" ? null : hit;
				w.Host.Add(p);

				w.Control.Down(90, 15);
				w.Control.Up(90, 15);
				Assert.Equal("", p.Events());
				w.Control.Down(20, 15);
				w.Control.Up(20, 15);
				Assert.Equal("enter a|down 20,15|up|click a", p.Events());
			}
		}

		[Fact]
		public void KeysGoToTheFocusedWidgetWhichMayKeepTabAndArrows()
		{
			using (Window w = new Window())
			{
				Probe p = new Probe("p", new Rectangle(10, 10, 100, 20));
				Probe q = new Probe("q", new Rectangle(10, 40, 100, 20));
				w.Host.Add(p);
				w.Host.Add(q);

				// Clicking q is expected to give it the focus.
				w.Control.Down(20, 45);
				w.Control.Up(20, 45);
				Assert.True(q.HasFocus);
				q.Events();
				w.Control.Key(Keys.Space);
				w.Control.KeyRelease(Keys.Space);
				Assert.Equal("key Space|keyup Space", q.Events());

				// An arrow key the focused widget leaves unhandled moves focus to the widget
				// above.
				w.Control.Key(Keys.Up);
				Assert.True(p.HasFocus && !q.HasFocus);
				p.HandleKeys = true;
				// With HandleKeys on, p keeps Tab and the focus stays put.
				w.Control.Key(Keys.Tab);
				Assert.Equal("key Tab", p.Events());
				Assert.True(p.HasFocus);

				// With input disabled, neither keys nor mouse events reach any widget.
				w.Control.EnableInput = false;
				w.Control.Key(Keys.A);
				w.Control.Down(20, 15);
				w.Control.Move(60, 15);
				Assert.Equal("", p.Events());
			}
		}

		[Fact]
		public void ActivationTagsShowTheNodesWhoseTagsAreAllOn()
		{
			Widget widget = new Widget();
			Func<string, Node> tagged = tags =>
			{
				RectangleNode n = new RectangleNode();
				n.Visible = true;
				// Tags are joined with dots; a node is expected to show only when every one of its
				// tags is on.
				n.ActivationTags = tags;
				return n;
			};
			Node hover = tagged("hover"), both = tagged("checked.hover"), plain = tagged("");
			Widget inner = new Widget();
			Node innerHover = tagged("hover");
			CanvasNode group = new CanvasNode("group", true);
			group.Add(hover);
			group.Add(both);
			widget.Add(group);
			widget.Add(plain);
			widget.Add(inner);
			inner.Add(innerHover);

			// With only "hover" on, the "checked.hover" node stays hidden until "checked" is
			// turned on as well.
			widget.ToggleActivationTags("hover", true);
			Assert.True(hover.Visible);
			Assert.False(both.Visible);
			widget.ToggleActivationTags("checked", true);
			Assert.True(both.Visible);
			// Turning off both tags in one call hides both nodes.
			widget.ToggleActivationTags("checked.hover", false);
			Assert.False(hover.Visible || both.Visible);
			// An untagged node stays visible, and a node under a nested widget is untouched by
			// this widget's toggles.
			Assert.True(plain.Visible && innerHover.Visible);
		}

		[Fact]
		public void TheHeaderOfAPaletteDragsItAroundTheHost()
		{
			using (Window w = new Window())
			{
				HistogramPlot plot = new HistogramPlot();
				plot.Visible = true;
				plot.HeaderEnabled = true;
				w.Host.Add(plot, true);
				plot.Placement = new Rectangle(50, 50, 100, 60);
				Rectangle moved = Rectangle.Empty;
				plot.PlacementChanged += r => moved = r;

				w.Control.DragTo(100, 80, 140, 100);		// the body is not a handle
				w.Control.Up(140, 100);
				Assert.Equal(new Rectangle(50, 50, 100, 60), plot.Placement);

				// y 46 lies just above the placement top of 50, on the header; a move of 30 right
				// and 20 up gives (80, 30).
				w.Control.DragTo(100, 46, 130, 26);
				Assert.Equal(new Rectangle(80, 30, 100, 60), moved);
				// Escape is expected to cancel the header drag and restore the placement.
				w.Control.Key(Keys.Escape);
				Assert.Equal(new Rectangle(50, 50, 100, 60), plot.Placement);
			}
		}

		[Theory]
		[InlineData(Keys.Escape, "True False after")]
		[InlineData(Keys.Return, "False False after")]
		public void ADismissedPopupSendsFocusRestoreToItsOwnerWhichRefocusesTheDefaultWidget(Keys key, string reported)
		{
			using (Window w = new Window())
			{
				Probe p = new Probe("p", new Rectangle(10, 10, 100, 20));
				Probe q = new Probe("q", new Rectangle(10, 40, 100, 20));
				w.Host.Add(p);
				w.Host.Add(q);

				List<string> dismissals = new List<string>();
				EditForm edit = new EditForm();
				edit.Text = "before";
				Popup popup = new Popup(edit, (sender, form, external) =>
					dismissals.Add(((EditForm)form).Cancelled + " " + external + " " + ((EditForm)form).Text));
				w.Host.DefaultWidget = q;
				// The popup is told to post FocusRestoreMsg to the host's handle when it is
				// dismissed.
				popup.Show(new Point(30, 30), new Size(100, 20), w.Host.Handle, WidgetHost.FocusRestoreMsg);
				Application.DoEvents();
				edit.Text = "after";
				// ProcessDialogKey is protected, so reflection is used to dismiss the edit form
				// with the given key.
				typeof(EditForm).GetMethod("ProcessDialogKey", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
					.Invoke(edit, new object[] { key });
				// Pumps messages at most 20 times, stopping as soon as the posted message arrives.
				for (int i = 0; i < 20 && w.Control.FocusRestores == 0; i++)
					Application.DoEvents();

				// Escape reports Cancelled as True and Return as False; in both cases external is
				// False and the text typed after showing is kept.
				Assert.Equal(new[] { reported }, dismissals);
				Assert.Equal(1, w.Control.FocusRestores);
				Assert.True(q.HasFocus);
			}
		}

		[Fact]
		public void RestoreFocusFindsTheWidgetNowAtTheFocusedPlace()
		{
			using (Window w = new Window())
			{
				CanvasNode page = new CanvasNode("page", true);
				page.Add(new Probe("first", new Rectangle(0, 0, 40, 20)));
				page.Add(new Probe("second", new Rectangle(0, 30, 40, 20)));
				w.Host.Add(page);
				bool wrapped;
				// The two calls move focus onto first and then onto second.
				w.Host.GetNextWidget(false, out wrapped);
				w.Host.GetNextWidget(false, out wrapped);

				// Second is replaced by a new probe with the same rectangle; RestoreFocus is
				// expected to find the focus by place, not by the old object.
				page.Remove("second");
				Probe rebuilt = new Probe("rebuilt", new Rectangle(0, 30, 40, 20));
				page.Add(rebuilt);
				w.Host.RestoreFocus();
				Assert.True(rebuilt.HasFocus);
			}
		}

		[Fact]
		public void AWidgetHostFormRoutesKeysToItsWidgetsAndClosesOnAnEscapeTheyLeave()
		{
			using (WidgetHostForm form = new WidgetHostForm())
			{
				form.Location = new Point(0, 0);
				form.Size = new Size(120, 60);
				Probe p = new Probe("p", new Rectangle(0, 0, 100, 20));
				Probe q = new Probe("q", new Rectangle(0, 30, 100, 20));
				form.Host.Add(p);
				form.Host.Add(q);
				form.Host.DefaultWidget = p;
				form.Show();
				Application.DoEvents();
				System.Reflection.MethodInfo dialogKey = typeof(WidgetHostForm).GetMethod("ProcessDialogKey", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

				Assert.True(p.HasFocus);		// the default widget takes the focus with the form
				dialogKey.Invoke(form, new object[] { Keys.Down });
				Assert.True(q.HasFocus);
				q.HandleKeys = true;
				// Escape that the focused widget handles leaves the form open; once the widget
				// leaves it unhandled, the form hides.
				dialogKey.Invoke(form, new object[] { Keys.Escape });
				Assert.True(form.Visible);
				q.HandleKeys = false;
				dialogKey.Invoke(form, new object[] { Keys.Escape });
				Assert.False(form.Visible);
			}
		}

		[Fact]
		public void AnEditorReportsChangesAndClosesWhenTakenOutOfTheHost()
		{
			using (Window w = new Window())
			{
				Editor editor = new Editor();
				editor.Id = "editor";
				List<string> seen = new List<string>();
				editor.Changed += (e, peer) => seen.Add("changed " + (e == editor) + " " + peer);
				editor.LazyNotifyChanged += () => seen.Add("lazy " + editor.LazyNotification);
				editor.Closed += () => seen.Add("closed");

				// NotifyChange(true) is expected to raise Changed with the editor itself and peer
				// set to true.
				editor.NotifyChange(true);
				// Turning LazyNotification on and then off is expected to log a single lazy entry,
				// read as False.
				editor.LazyNotification = true;
				editor.LazyNotification = false;
				CanvasNode page = new CanvasNode("page", true);
				page.Add(editor);
				w.Host.Add(page);
				// Removing the editor from a page that is in the host is expected to raise Closed.
				page.Remove("editor");
				Assert.Equal("changed True True|lazy False|closed", string.Join("|", seen));
			}
		}

		class Sketch
		{
			CanvasNode canvas = new CanvasNode("sketch", true);
			CanvasNode shapes = new CanvasNode("shapes", true);
			public Sketch()
			{
				// Both canvases have unit dimensions, so positions inside them are fractions of
				// the editor's size; the shape fills the middle half.
				canvas.Dimensions = shapes.Dimensions = new SizeF(1, 1);
				RectangleNode shape = new RectangleNode();
				shape.Visible = true;
				shape.RectangleF = new RectangleF(0.25f, 0.25f, 0.5f, 0.5f);
				shapes.Add(shape);
			}
			/// <summary>
			/// The Canvas attribute types mark which property holds strokes and which holds shapes.
			/// </summary>
			[Canvas(CanvasAttribute.CanvasType.Strokes)]
			public CanvasNode Canvas { get { return canvas; } set { canvas = value; } }
			[Canvas(CanvasAttribute.CanvasType.Shapes)]
			public CanvasNode Shapes { get { return shapes; } set { shapes = value; } }
		}

		static Editor PlaceCanvasEditor(Window w, object context, string binding)
		{
			Editor editor = Factory.CreateObjectEditor(typeof(CanvasNode), true, Editor.UIStyle.Default);
			editor.Visible = true;
			editor.Binding = binding;
			w.Host.Add(editor, true);
			// The data context is set after the editor has been added to the host, and the binding
			// then names the property to edit.
			editor.DataContext = context;
			editor.Placement = new Rectangle(0, 0, 200, 100);
			return editor;
		}

		[Fact]
		public void TheCanvasEditorDrawsStrokesOnTheBoundCanvas()
		{
			using (Window w = new Window())
			{
				Sketch sketch = new Sketch();
				Editor editor = PlaceCanvasEditor(w, sketch, "Canvas");
				int changes = 0;
				editor.Changed += (e, peer) => changes++;

				// The drag is a press and two moves, which is expected to give three samples; the
				// end x of 180 over the 200 wide editor is 0.9.
				w.Control.DragTo(20, 10, 180, 90);
				w.Control.Up(180, 90);
				StrokeNode stroke = Assert.IsType<StrokeNode>(Assert.Single(sketch.Canvas.Children));
				Assert.Equal(3, stroke.RawSamples.Count);
				StrokeNode.StylusSample end = (StrokeNode.StylusSample)stroke.RawSamples.GetByIndex(2);
				Assert.Equal(0.9, end.Pos.X, 2);
				Assert.Equal(1, changes);

				// A stroke cancelled with Escape must add no child and raise no change.
				w.Control.DragTo(20, 90, 180, 10);
				w.Control.Key(Keys.Escape);
				Assert.Single(sketch.Canvas.Children);
				Assert.Equal(1, changes);
			}
		}

		[Fact]
		public void TheCanvasEditorMovesAShapeOfAShapesCanvas()
		{
			using (Window w = new Window())
			{
				Sketch sketch = new Sketch();
				PlaceCanvasEditor(w, sketch, "Shapes");
				Node shape = (Node)sketch.Shapes.Children[0];

				// (5, 5) to (45, 25) is (0.025, 0.05) to (0.225, 0.25), outside the shape, so
				// nothing moves and a shapes canvas takes no stroke.
				w.Control.DragTo(5, 5, 45, 25);		// outside the shape: nothing to move, and no strokes here
				w.Control.Up(45, 25);
				Assert.True(shape.Transform.IsIdentity);
				Assert.Single(sketch.Shapes.Children);

				// A 40 by 20 pixel move over the 200 by 100 editor is 0.2 on each axis, which the
				// shape's transform should carry.
				w.Control.DragTo(100, 50, 140, 70);
				PointF moved = shape.Transform.TransformPoint(PointF.Empty);
				Assert.Equal(0.2f, moved.X, 3);
				Assert.Equal(0.2f, moved.Y, 3);
				w.Control.Key(Keys.Escape);
				Assert.True(shape.Transform.IsIdentity);
			}
		}
	}
}
