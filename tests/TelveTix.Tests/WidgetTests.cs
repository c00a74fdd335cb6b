/*
 * Drives real widgets as a user would and checks what they do and show. UserWindow puts a
 * WidgetHostControl in a shown Form and sends it mouse and key input by calling its protected On*
 * handlers through reflection. After each gesture it pumps the message loop so layout, paint and
 * popups settle. Tests add widgets with Add, turn node coordinates into host pixels with At, Part
 * and Bounds, then act. They check widget state, Changed counts, popup forms found in
 * Application.OpenForms, and pixels captured by Shot. Popups are separate forms, so the static
 * helpers reach them directly.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

using TelveTix.ControlLibrary;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.Layout;
using TelveTix.CoreGraphics.NodeLibrary;
using TelveTix.CoreUI;
using TelveTix.WidgetLibrary;

namespace TelveTix.Tests
{
	/// <summary>
	/// A shown window with a WidgetHostControl, worked through the control's own mouse and key events.
	/// </summary>
	internal sealed class UserWindow : IDisposable
	{
		/// <summary>
		/// Owned by this window and disposed in Dispose after every open form has been closed.
		/// </summary>
		public readonly Form Form = new Form();
		/// <summary>
		/// All synthetic mouse and key input is raised on this control; popups get theirs through
		/// the static helpers instead.
		/// </summary>
		public readonly WidgetHostControl Control;

		public UserWindow(int width, int height) : this(width, height, new WidgetHostControl())
		{
		}

		/// <summary>Shows content filling the window; input goes to the content or its first child, a WidgetHostControl.</summary>
		public UserWindow(int width, int height, Control content)
		{
			Form.StartPosition = FormStartPosition.Manual;
			Form.Location = new Point(0, 0);
			Form.ClientSize = new Size(width, height);
			content.Dock = DockStyle.Fill;
			Form.Controls.Add(content);
			// If content is not itself the host control, its first child must be one: the cast
			// fails otherwise, and indexing an empty Controls collection throws.
			Control = content as WidgetHostControl ?? (WidgetHostControl)content.Controls[0];
			// Showing and then pumping creates the handle and runs the first layout and paint
			// before any test reads node coordinates.
			Form.Show();
			Pump();
		}

		public WidgetHost Host { get { return Control.Host; } }

		/// <summary>Adds a widget of the given pixel size to the host and lays the host out.</summary>
		public T Add<T>(T widget, double width, double height) where T : CanvasNode
		{
			LayoutRectangle content = new LayoutRectangle();
			content.Width = new LayoutValue(width, LayoutValue.UnitType.Pixel);
			content.Height = new LayoutValue(height, LayoutValue.UnitType.Pixel);
			// A fixed pixel size keeps the coordinate arithmetic in the tests exact, independent
			// of the font.
			widget.Box.ContentRectangle = content;
			// With 4 pixels of margin on each side, the widget's content starts 4 pixels in from
			// its slot.
			widget.Box.Margin = new LayoutFrame(4, 4, 4, 4, LayoutValue.UnitType.Pixel);
			widget.Visible = true;
			Host.Add(widget);
			// Refresh lays the host out, so Dimensions and node-to-host conversions are valid when
			// Add returns.
			Host.Refresh();
			Pump();
			return widget;
		}

		/// <summary>The canvas reached from a node through descendants with the given ids.</summary>
		public static CanvasNode Find(Node node, params string[] ids)
		{
			foreach (string id in ids)
				node = node.FindChildById(id);
			return (CanvasNode)node;
		}

		/// <summary>Host pixel of a point given in a node's own coordinates.</summary>
		public static Point At(Node node, double x, double y)
		{
			PointF p = node.Convert(new PointF((float)x, (float)y), Node.ConversionMask_NodeToHost);
			// Math.Round rounds halves to even: 12.5 becomes 12 and 13.5 becomes 14.
			return new Point((int)Math.Round(p.X), (int)Math.Round(p.Y));
		}

		/// <summary>Host pixel at a fraction of a canvas' width and height.</summary>
		public static Point Part(CanvasNode node, double fx, double fy)
		{
			// For example, fx 0.75 on a 188-wide track gives x 141 in the node's own coordinates,
			// converted by At.
			return At(node, fx * node.Dimensions.Width, fy * node.Dimensions.Height);
		}

		/// <summary>
		/// Moves carry no button and zero clicks; Release always reports one click, whatever Press
		/// sent.
		/// </summary>
		public void Move(Point p) { Mouse(Control, "OnMouseMove", MouseButtons.None, 0, p); }
		public void Press(Point p, int clicks) { Mouse(Control, "OnMouseDown", MouseButtons.Left, clicks, p); }
		public void Release(Point p) { Mouse(Control, "OnMouseUp", MouseButtons.Left, 1, p); }
		public void Click(Point p) { Click(Control, p); }

		public void RightClick(Point p)
		{
			// Moving first puts the hover state at the point before the right button goes down and
			// up.
			Move(p);
			Mouse(Control, "OnMouseDown", MouseButtons.Right, 1, p);
			Mouse(Control, "OnMouseUp", MouseButtons.Right, 1, p);
			Pump();
		}

		public void DoubleClick(Point p)
		{
			// A full single click comes first, then a second press with a click count of 2, so the
			// widget sees a first click and then a double-click press.
			Click(p);
			Move(p);
			Press(p, 2);
			Release(p);
			Pump();
		}

		public void Drag(Point from, Point to)
		{
			Move(from);
			Press(from, 1);
			// One intermediate move is sent with the left button held, at the integer midpoint.
			// From (100,30) to (150,33) it lands at (125,31).
			Mouse(Control, "OnMouseMove", MouseButtons.Left, 0, new Point((from.X + to.X) / 2, (from.Y + to.Y) / 2));
			Mouse(Control, "OnMouseMove", MouseButtons.Left, 0, to);
			Release(to);
			Pump();
		}

		public void Key(Keys key)
		{
			// KeyDown and KeyUp are invoked directly on the control, so the form's dialog-key
			// handling is not involved and no KeyPress is raised.
			Raise(Control, "OnKeyDown", new KeyEventArgs(key));
			Raise(Control, "OnKeyUp", new KeyEventArgs(key));
			Pump();
		}

		/// <summary>What the window shows, painted by the control itself.</summary>
		public Bitmap Shot()
		{
			Bitmap bmp = new Bitmap(Control.Width, Control.Height);
			// DrawToBitmap makes the control paint itself into the bitmap, so the capture does not
			// depend on what is on screen.
			Control.DrawToBitmap(bmp, new Rectangle(0, 0, Control.Width, Control.Height));
			return bmp;
		}

		/// <summary>Clicks a control (the host or a popup form) where the user points.</summary>
		public static void Click(Control c, Point p)
		{
			// The move comes first so the control has seen the pointer at p before the button goes
			// down.
			Mouse(c, "OnMouseMove", MouseButtons.None, 0, p);
			Mouse(c, "OnMouseDown", MouseButtons.Left, 1, p);
			Mouse(c, "OnMouseUp", MouseButtons.Left, 1, p);
			Pump();
		}

		/// <summary>Presses a key inside a popup's focused control, as the message loop would pre-process it.</summary>
		public static void PopupKey(Control c, Keys key)
		{
			// The key code goes in the message's WParam. Reading c.Handle creates the handle if it
			// does not exist yet.
			Message m = Message.Create(c.Handle, 0x100, (IntPtr)(int)key, IntPtr.Zero);
			// PreProcessMessage lets command and dialog-key processing see the key, as they would
			// for a real key press, rather than only OnKeyDown.
			c.PreProcessMessage(ref m);
			Pump();
		}

		/// <summary>Chooses a row of an open combo list (rows are 1.5em high, 2px apart).</summary>
		public static void Choose(int row)
		{
			WidgetHostForm list = OpenForm<WidgetHostForm>();
			// Aims at the centre of the row: row 2 gives y = 2 + 2 × 17 + 7 = 43. If no list is
			// open, OpenForm returns null and this throws.
			Click(list, new Point(list.ClientSize.Width / 2, 2 + row * 17 + 7));
		}

		/// <summary>Types into the open edit popup and ends with a key.</summary>
		public static void Type(string text, Keys key)
		{
			EditForm form = OpenForm<EditForm>();
			// The text is set on the form directly. The key then decides whether the edit is kept.
			form.Text = text;
			PopupKey(form.TextBox, key);
		}

		public static T OpenForm<T>() where T : Form
		{
			// Returns the first visible form in Application.OpenForms order that is a T,
			// subclasses included. Tests use the null result to show that a popup never opened.
			foreach (Form f in Application.OpenForms)
			{
				if (f is T && f.Visible)
					return (T)f;
			}
			return null;
		}

		public static void Mouse(Control c, string method, MouseButtons buttons, int clicks, Point p)
		{
			Raise(c, method, new MouseEventArgs(buttons, clicks, p.X, p.Y, 0));
		}

		static void Raise(Control c, string method, EventArgs e)
		{
			// GetMethod looks on Control because the handlers are protected there. Invoke
			// dispatches virtually, so overrides in the host control run. A misspelt name makes
			// GetMethod return null, and the call then throws.
			typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });
		}

		public static void Pump()
		{
			// Runs a fixed five passes rather than waiting for idle, so messages posted by
			// handlers, such as invalidations and popup shows, are handled before the test goes
			// on.
			for (int i = 0; i < 5; i++)
				Application.DoEvents();
		}

		public static bool Differ(Bitmap a, Bitmap b, Rectangle r)
		{
			// Stops at the first differing pixel. r must lie inside both bitmaps, or GetPixel
			// throws.
			for (int y = r.Top; y < r.Bottom; y++)
				for (int x = r.Left; x < r.Right; x++)
					if (a.GetPixel(x, y) != b.GetPixel(x, y))
						return true;
			return false;
		}

		public static Rectangle Bounds(CanvasNode node)
		{
			Point tl = At(node, 0, 0);
			// The corner is converted and rounded. The size is the node's Dimensions truncated,
			// not converted through its transform: 160.6 becomes 160.
			return new Rectangle(tl, new Size((int)node.Dimensions.Width, (int)node.Dimensions.Height));
		}

		public void Dispose()
		{
			// OpenForms is copied first because closing a form removes it from the live collection
			// during enumeration. Popups left open by a test are closed here too.
			foreach (Form f in new System.Collections.ArrayList(Application.OpenForms))
				f.Close();
			Form.Dispose();
			Pump();
		}
	}

	/// <summary>
	/// xUnit runs tests in one collection one at a time, so these windows and Application.OpenForms
	/// are never in use by two tests of this collection at once.
	/// </summary>
	[Collection("WinForms")]
	public class WidgetTests
	{
		[Fact]
		public void CheckToggledByClickOrSpaceShowsHoverAndPressed()
		{
			using (UserWindow w = new UserWindow(240, 60))
			{
				Check check = w.Add(new Check(Check.CheckStyle.Normal, "Option"), 160, 20);
				int changes = 0;
				check.Changed += delegate { changes++; };
				Point p = UserWindow.Part(check, 0.1, 0.5);
				Rectangle r = UserWindow.Bounds(check);

				Bitmap plain = w.Shot();
				// Hovering and then pressing must each change pixels inside the check's bounds.
				w.Move(p);
				Bitmap hover = w.Shot();
				w.Press(p, 1);
				Bitmap pressed = w.Shot();
				w.Release(p);
				UserWindow.Pump();

				Assert.True(UserWindow.Differ(plain, hover, r));
				Assert.True(UserWindow.Differ(hover, pressed, r));
				// In these assertions Enabled holds the check's toggle state: it starts true and
				// each click or key flips it, raising Changed once per flip.
				Assert.False(check.Enabled);
				Assert.Equal(1, changes);

				w.Key(Keys.Space);
				Assert.True(check.Enabled);
				Assert.Equal(2, changes);
				// Return toggles just as Space does.
				w.Key(Keys.Return);
				Assert.False(check.Enabled);
				Assert.Equal(3, changes);
			}
		}

		[Fact]
		public void CheckIgnoresRightClicksAndClicksAndKeysWhileReadProtected()
		{
			using (UserWindow w = new UserWindow(240, 60))
			{
				Check check = w.Add(new Check(Check.CheckStyle.Normal, "Option"), 160, 20);
				Point p = UserWindow.Part(check, 0.1, 0.5);
				// A right click must leave the state as it was.
				w.RightClick(p);
				Assert.True(check.Enabled);

				// Once read protected, neither a left click nor Space may toggle it.
				check.ReadProtect = true;
				w.Click(p);
				w.Key(Keys.Space);
				Assert.True(check.Enabled);
			}
		}

		[Fact]
		public void ReadProtectedComboTrackbarAndTextEditIgnoreKeys()
		{
			using (UserWindow w = new UserWindow(240, 100))
			{
				Combo combo = w.Add(new Combo(), 160, 20);
				combo.Add("Apple");
				Trackbar t = w.Add(new Trackbar(), 200, 20);
				t.Position = 0.5;
				TextEdit edit = w.Add(new TextEdit(), 160, 20);
				combo.ReadProtect = t.ReadProtect = edit.ReadProtect = true;

				// The test expects each Tab to move focus to the next widget in add order, so each
				// following key is aimed at the combo, the trackbar and the text edit in turn.
				w.Key(Keys.Tab);
				w.Key(Keys.Space);
				Assert.Null(UserWindow.OpenForm<WidgetHostForm>());
				w.Key(Keys.Tab);
				w.Key(Keys.Right);
				Assert.Equal(0.5, t.Position);
				w.Key(Keys.Tab);
				w.Key(Keys.Space);
				Assert.Null(UserWindow.OpenForm<EditForm>());
			}
		}

		static Trackbar AddTrackbar(UserWindow w, Trackbar.TrackbarStyle style, double position)
		{
			Trackbar t = new Trackbar();
			// The style is set before Add so the first layout uses it. The position is set after,
			// and the pump repaints it.
			t.ExtendedStyle = style;
			w.Add(t, 200, 20);
			t.Position = position;
			UserWindow.Pump();
			return t;
		}

		[Fact]
		public void TrackbarClickOnTrackJumpsThumbThere()
		{
			using (UserWindow w = new UserWindow(240, 60))
			{
				Trackbar t = AddTrackbar(w, Trackbar.TrackbarStyle.FillLeft, 0.2);
				int changes = 0;
				t.Changed += delegate { changes++; };
				CanvasNode track = UserWindow.Find(t, "track");

				// A click at three quarters along the track must set Position to about 0.75 with
				// one Changed, and put the thumb centre within a pixel of the click.
				Point p = UserWindow.Part(track, 0.75, 0.5);
				w.Click(p);

				Assert.Equal(0.75, t.Position, 2);
				Assert.Equal(1, changes);
				Point thumb = UserWindow.Part(UserWindow.Find(t, "thumb"), 0.5, 0.5);
				Assert.InRange(thumb.X, p.X - 1, p.X + 1);
			}
		}

		[Theory]
		[InlineData(0.0, 0.5 + 50.0 / 188)]
		[InlineData(0.1, 0.8)]
		public void TrackbarThumbDragMovesPosition(double quantum, double expected)
		{
			using (UserWindow w = new UserWindow(240, 60))
			{
				Trackbar t = AddTrackbar(w, Trackbar.TrackbarStyle.FillLeft, 0.5);
				t.Quantum = quantum;
				int changes = 0;
				t.Changed += delegate { changes++; };
				CanvasNode track = UserWindow.Find(t, "track");
				// The track is 188 pixels wide, so a 50-pixel drag gives 0.5 + 50/188 ≈ 0.766.
				// Quantum 0.1 snaps that to 0.8, and the 3-pixel vertical drift is ignored.
				Assert.Equal(188, track.Dimensions.Width);

				Point from = UserWindow.Part(UserWindow.Find(t, "thumb"), 0.5, 0.5);
				w.Drag(from, new Point(from.X + 50, from.Y + 3));

				Assert.Equal(expected, t.Position, 3);
				// A whole drag raises Changed once, not once per move.
				Assert.Equal(1, changes);
			}
		}

		[Theory]
		[InlineData(Keys.Right, 0.0, 1.0 / 188)]
		[InlineData(Keys.Left, 0.0, -1.0 / 188)]
		[InlineData(Keys.Right, 0.05, 0.05)]
		[InlineData(Keys.PageDown, 0.0, 0.1)]
		[InlineData(Keys.PageUp, 0.0, -0.1)]
		[InlineData(Keys.PageDown, 0.01, 0.1)]
		[InlineData(Keys.PageUp, 0.01, -0.1)]
		public void TrackbarKeysStepPositionAndNotifyOnKeyUp(Keys key, double quantum, double delta)
		{
			using (UserWindow w = new UserWindow(240, 60))
			{
				Trackbar t = AddTrackbar(w, Trackbar.TrackbarStyle.FillLeft, 0.5);
				t.Quantum = quantum;
				int changes = 0;
				t.Changed += delegate { changes++; };
				// The click on the thumb does not move it and raises no Changed.
				w.Click(UserWindow.Part(UserWindow.Find(t, "thumb"), 0.5, 0.5));
				Assert.Equal(0, changes);

				w.Key(key);
				// Arrows step one track pixel (1/188) with no quantum, or one quantum (0.05) with
				// one. PageUp and PageDown step 0.1 with or without quantum 0.01.
				Assert.Equal(0.5 + delta, t.Position, 4);
				Assert.Equal(1, changes);

				// With LiveNotify on, a second key press must raise Changed once more, making two.
				t.LiveNotify = true;
				w.Key(key);
				Assert.Equal(2, changes);
			}
		}

		[Fact]
		public void TrackbarDoubleClickOnThumbReturnsToNeutral()
		{
			using (UserWindow w = new UserWindow(240, 60))
			{
				Trackbar t = AddTrackbar(w, Trackbar.TrackbarStyle.FillLeft, 0.8);
				t.Neutral = 0.25;
				int changes = 0;
				t.Changed += delegate { changes++; };

				// A double click on the thumb jumps to Neutral 0.25 with exactly one Changed. The
				// leading click of the sequence adds none.
				w.DoubleClick(UserWindow.Part(UserWindow.Find(t, "thumb"), 0.5, 0.5));

				Assert.Equal(0.25, t.Position, 6);
				Assert.Equal(1, changes);
			}
		}

		/// <summary>
		/// Counts as blue when blue exceeds red by more than 60 and green by more than 20.
		/// </summary>
		static bool Blue(Color c) { return c.B > c.R + 60 && c.B > c.G + 20; }

		[Theory]
		[InlineData(Trackbar.TrackbarStyle.Normal, 0.6, "......")]
		[InlineData(Trackbar.TrackbarStyle.FillLeft, 0.6, "BBB...")]
		[InlineData(Trackbar.TrackbarStyle.FillRight, 0.4, "...BBB")]
		[InlineData(Trackbar.TrackbarStyle.Balance, 0.85, "...BB.")]
		[InlineData(Trackbar.TrackbarStyle.Balance, 0.15, ".BB...")]
		public void TrackbarStylesFillTheirSide(Trackbar.TrackbarStyle style, double position, string expected)
		{
			using (UserWindow w = new UserWindow(240, 60))
			{
				Trackbar t = AddTrackbar(w, style, position);
				CanvasNode track = UserWindow.Find(t, "track");
				Bitmap shot = w.Shot();
				string seen = string.Empty;
				// Samples three points on each side of the centre. Balance fills between the
				// centre and the position: 0.85 covers 0.7 and 0.8 but not 0.9, and 0.15 covers
				// 0.2 and 0.3 but not 0.1.
				foreach (double f in new double[] { 0.1, 0.2, 0.3, 0.7, 0.8, 0.9 })
				{
					Point p = UserWindow.Part(track, f, 0.5);
					seen += Blue(shot.GetPixel(p.X, p.Y)) ? "B" : ".";
				}
				Assert.Equal(expected, seen);
			}
		}

		[Fact]
		public void TrackbarHueStyleShowsHueBand()
		{
			using (UserWindow w = new UserWindow(240, 60))
			{
				Trackbar t = AddTrackbar(w, Trackbar.TrackbarStyle.Hue, 0.95);
				Bitmap shot = w.Shot();
				string seen = string.Empty;
				// The band should read red near the left end, green at a third and blue at two
				// thirds. With the position at 0.95 the thumb sits clear of all three samples.
				foreach (double f in new double[] { 0.02, 0.33, 0.66 })
				{
					Point p = UserWindow.Part(UserWindow.Find(t, "track"), f, 0.5);
					Color c = shot.GetPixel(p.X, p.Y);
					seen += c.R > 200 && c.G < 80 && c.B < 80 ? "R" : c.G > 200 && c.R < 80 && c.B < 80 ? "G" : Blue(c) ? "B" : ".";
				}
				Assert.Equal("RGB", seen);
			}
		}

		[Theory]
		[InlineData(Keys.Return, "changed", 1)]
		[InlineData(Keys.Escape, "before", 0)]
		public void TextEditClickOpensEditFormEnterCommitsEscapeCancels(Keys key, string text, int changes)
		{
			using (UserWindow w = new UserWindow(240, 60))
			{
				TextEdit edit = w.Add(new TextEdit(), 160, 20);
				edit.Text = "before";
				int raised = 0;
				edit.TextChanged += delegate { raised++; };

				w.Click(UserWindow.Part(edit, 0.5, 0.5));

				EditForm form = UserWindow.OpenForm<EditForm>();
				Assert.NotNull(form);
				Assert.Equal("before", form.Text);
				Rectangle onScreen = w.Control.RectangleToScreen(UserWindow.Bounds(edit));
				// The popup's centre must fall inside the edit's on-screen bounds.
				Assert.True(onScreen.Contains(new Point(form.Bounds.Left + form.Width / 2, form.Bounds.Top + form.Height / 2)));

				// Return keeps "changed" and raises TextChanged once. Escape restores "before" and
				// raises nothing. Both hide the form.
				UserWindow.Type("changed", key);

				Assert.False(form.Visible);
				Assert.Equal(text, edit.Text);
				Assert.Equal(changes, raised);
			}
		}

		[Theory]
		[InlineData(true, 1)]
		[InlineData(false, 0)]
		public void TextEditReadProtectedOnlySelects(bool selectable, int selections)
		{
			using (UserWindow w = new UserWindow(240, 60))
			{
				TextEdit edit = w.Add(new TextEdit(), 160, 20);
				edit.Text = "label";
				edit.ReadProtect = true;
				edit.Selectable = selectable;
				int selected = 0;
				edit.Selected += delegate { selected++; };

				w.Click(UserWindow.Part(edit, 0.5, 0.5));

				// A read-protected edit never opens the popup and raises Selected only when
				// Selectable is true.
				Assert.Null(UserWindow.OpenForm<EditForm>());
				Assert.Equal(selections, selected);
			}
		}

		[Fact]
		public void ComboClickOpensListAndChoosingAnItemSelectsIt()
		{
			using (UserWindow w = new UserWindow(240, 60))
			{
				Combo combo = w.Add(new Combo(), 160, 20);
				combo.Add("Apple");
				combo.Add("Banana");
				combo.Add("Cherry");
				combo.Selected = "Apple";
				int changes = 0;
				combo.Changed += delegate { changes++; };

				w.Click(UserWindow.Part(combo, 0.5, 0.5));
				WidgetHostForm list = UserWindow.OpenForm<WidgetHostForm>();
				Assert.NotNull(list);
				// The list must be taller than three 15-pixel rows.
				Assert.True(list.Height > 3 * 15);

				// Row 2 is the third item, so Cherry is chosen, the list hides and the combo's
				// text child shows it.
				UserWindow.Choose(2);

				Assert.Equal("Cherry", combo.Selected);
				Assert.Equal(1, changes);
				Assert.False(list.Visible);
				Assert.Equal("Cherry", ((TextNode)combo.FindChildById("text")).Text);
			}
		}

		[Fact]
		public void TabsClickOnTabSelectsItAndRaisesChanged()
		{
			using (UserWindow w = new UserWindow(300, 60))
			{
				Tabs tabs = w.Add(new Tabs(), 260, 20);
				tabs.Add("One");
				tabs.Add("Two");
				tabs.Add("Three");
				tabs.Selected = "One";
				// Refreshing and pumping lays out the added tab checks before their coordinates
				// are read.
				w.Host.Refresh();
				UserWindow.Pump();
				int changes = 0;
				// Changed is subscribed after the first selection, so that selection is not
				// counted.
				tabs.Changed += delegate { changes++; };
				// Each tab is a Check with id "check_" plus its index; the selected tab's check
				// has Enabled true.
				Check one = (Check)tabs.FindChildById("check_0");
				Check three = (Check)tabs.FindChildById("check_2");

				w.Click(UserWindow.Part(three, 0.5, 0.5));
				Assert.Equal("Three", tabs.Selected);
				Assert.Equal(1, changes);
				Assert.True(three.Enabled);
				Assert.False(one.Enabled);

				// a click on the selected tab keeps it selected
				w.Click(UserWindow.Part(three, 0.5, 0.5));
				Assert.Equal("Three", tabs.Selected);
				Assert.True(three.Enabled);
			}
		}

		[Fact]
		public void TabsThatDoNotFitWrapIntoRowsAndTheStripGrows()
		{
			using (UserWindow w = new UserWindow(300, 200))
			{
				Tabs tabs = w.Add(new Tabs(), 200, 20);
				foreach (string name in new string[] { "One", "Two", "Three", "Four", "Five" })
					tabs.Add(name);
				// The layout is refreshed twice before the wrapped geometry is checked.
				w.Host.Refresh();
				w.Host.Refresh();
				Check five = (Check)tabs.FindChildById("check_4");

				Assert.Equal(20, five.Dimensions.Height, 0);
				// Five tabs do not fit in 200 pixels. The strip grows to three 20-pixel rows, and
				// the fifth tab's bottom meets the strip's bottom, so it sits on the last row and
				// still takes clicks.
				Assert.Equal(3 * 20, tabs.Dimensions.Height, 0);
				Assert.Equal(UserWindow.Bounds(tabs).Bottom, UserWindow.Bounds(five).Bottom);
				w.Click(UserWindow.Part(five, 0.5, 0.5));
				Assert.Equal("Five", tabs.Selected);
			}
		}
	}
}
