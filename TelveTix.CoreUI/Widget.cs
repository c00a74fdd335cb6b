/*
 * A canvas node that the host drives through the internal Raise methods, which forward mouse, key,
 * focus and drag input to the public events. A drag that starts on the header bar is the
 * exception: it is handled inside by moving Placement and never reaches the drag events. The
 * activation tags live in one set and are pushed down the node tree on each toggle, and once
 * before the first draw, to show or hide tagged nodes. Hit testing combines the header strip, an
 * optional Hittest handler and the base node test, and the PostDraw handler paints the header and
 * the focus frame.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using TelveTix.CorePrimitives;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.Layout;
using TelveTix.CoreGraphics.NodeLibrary;

namespace TelveTix.CoreUI
{
	/// <summary>
	/// An interactive canvas: its host routes the mouse, keyboard and focus to it, and its
	/// activation tags switch the tagged nodes of its skin on and off.
	/// </summary>
	public class Widget : CanvasNode
	{
		public delegate void MouseEnterHandler(Node hit);
		public delegate void MouseLeaveHandler();
		public delegate void MouseLeaveHandlerEx(Node newHit);
		public delegate void MouseDownHandler(MouseState ms);
		public delegate void MouseUpHandler();
		public delegate void ClickHandler(Node hit, bool right);
		public delegate void DoubleClickHandler(Node hit);
		public delegate void KeyHandler(KeyEventArgs e);
		public delegate Node SubHittestHandler(Node subnode);
		public delegate bool HittestHandler(int x, int y);
		public delegate void FocusHandler(bool gained);
		public delegate void BeginDragHandler(Node hit);
		public delegate void DragHandler(Point ptDelta, MouseState ms);
		public delegate void EndDragHandler(bool cancel);
		public delegate void PlacementChangeHandler(Rectangle rect);
		public delegate void ReadProtectionChangeHandler(bool readprotect);
		public delegate void CloseHandler();

		public event MouseEnterHandler MouseEnter;
		public event MouseLeaveHandler MouseLeave;
		public event MouseLeaveHandlerEx MouseLeaveEx;
		public event MouseDownHandler MouseDown;
		public event MouseUpHandler MouseUp;
		public event ClickHandler Click;
		public event DoubleClickHandler DoubleClick;
		public event KeyHandler KeyDown;
		public event KeyHandler KeyUp;
		public event SubHittestHandler Subhittest;
		public event FocusHandler FocusChanged;
		public event BeginDragHandler BeginDrag;
		public event DragHandler Drag;
		public event EndDragHandler EndDrag;
		public event PlacementChangeHandler PlacementChanged;
		public event ReadProtectionChangeHandler ReadProtectionChanged;

		/// <summary>
		/// Pointer position in host pixels and button state, as the host saw it.
		/// </summary>
		public class MouseState
		{
			public readonly int X;
			public readonly int Y;
			public readonly bool LeftButton;

			/// <summary>
			/// Copies the pointer coordinates from the WinForms args; LeftButton is true whenever
			/// the left button is among the pressed buttons, even with others held.
			/// </summary>
			internal MouseState(MouseEventArgs e)
			{
				X = e.X;
				Y = e.Y;
				LeftButton = (e.Button & MouseButtons.Left) != 0;
			}
		}

		/// <summary>
		/// Height in local units of the grab bar, which lies just above the client area at negative
		/// y.
		/// </summary>
		private const float HeaderHeight = 8f;

		private HittestHandler hittest;
		private Tags activeTags = new Tags();
		/// <summary>
		/// False until the tags are first pushed to the tree; Widget_PreDraw checks it to apply
		/// them once before drawing.
		/// </summary>
		private bool tagsApplied;
		private bool focused;
		private bool readProtect;
		private bool headerEnabled;
		private bool headerDrag;
		private double opacity = 1.0;
		private Rectangle placement;
		private Rectangle placementSaved;

		public Widget()
		{
			PreDraw += new DrawHandler(Widget_PreDraw);
			PostDraw += new DrawHandler(Widget_PostDraw);
		}

		/// <summary>
		/// Self hit test in local coordinates; subscribing makes the widget a hit target.
		/// </summary>
		public event HittestHandler Hittest
		{
			// Adding a handler also sets HitTarget, and removing it leaves HitTarget set.
			add { hittest += value; HitTarget = true; }
			remove { hittest -= value; }
		}

		public bool ReadProtect
		{
			get { return readProtect; }
			set
			{
				if (readProtect != value)
				{
					readProtect = value;
					if (ReadProtectionChanged != null)
						ReadProtectionChanged(value);
					Invalidate();
				}
			}
		}

		/// <summary>
		/// Rectangle of the widget in host pixels; it takes the widget out of the flow layout.
		/// </summary>
		public Rectangle Placement
		{
			get { return placement; }
			set
			{
				// The content box gets the rectangle's pixel size and the widget is pinned at its
				// origin and laid out at that size before PlacementChanged is raised.
				placement = value;

				LayoutRectangle content = new LayoutRectangle();
				content.Width = new LayoutValue(value.Width, LayoutValue.UnitType.Pixel);
				content.Height = new LayoutValue(value.Height, LayoutValue.UnitType.Pixel);
				Box.ContentRectangle = content;
				Pin(value.X, value.Y);
				GenerateLayout(value.Width, value.Height, true);

				if (PlacementChanged != null)
					PlacementChanged(value);
				Invalidate();
			}
		}

		/// <summary>
		/// The widget's own area in local coordinates.
		/// </summary>
		public Rectangle ClientRectangle
		{
			// Truncates the float dimensions: 99.7 by 20.2 gives a 99 by 20 rectangle at the local
			// origin.
			get { return new Rectangle(0, 0, (int)Dimensions.Width, (int)Dimensions.Height); }
		}

		/// <summary>
		/// Shows a grab bar above the client area by which the widget can be dragged around the host.
		/// </summary>
		public bool HeaderEnabled
		{
			// Enabling also makes the widget a hit target; disabling leaves HitTarget as it was.
			set { headerEnabled = value; HitTarget |= value; Invalidate(); }
		}

		public double Opacity
		{
			get { return opacity; }
			set { opacity = value; Invalidate(); }
		}

		public void Autosize(double width)
		{
			// The height is unbounded, so the layout works from the given width alone, whereas
			// Placement passes its fixed size and true.
			GenerateLayout(width, double.PositiveInfinity, false);
		}

		/// <summary>
		/// Switches tags on or off; a tagged node below the widget is shown while all of its tags are on.
		/// </summary>
		public void ToggleActivationTags(string tags, bool on)
		{
			// The string uses the same dot-separated form that ApplyActivationTags splits when it
			// counts a node's tags.
			if (on)
				activeTags.AddTags(tags);
			else
				activeTags.RemoveTags(tags);

			ApplyActivationTags(this);
			tagsApplied = true;
			Invalidate();
		}

		private void ApplyActivationTags(Node node)
		{
			foreach (Node child in node.Children)
			{
				// A nested widget is skipped together with its whole subtree, so each widget
				// applies only its own tags.
				if (child is Widget)
					continue;

				string tags = child.ActivationTags;
				if (tags != string.Empty)
				{
					// A node is visible when CountMatchingTags equals the number of its
					// dot-separated parts; for a node tagged 'hover.pressed', that count must be
					// 2.
					bool visible = activeTags.CountMatchingTags(tags) == tags.Split('.').Length;
					// Only values that differ are written, so nodes that are already right are
					// left untouched.
					if (child.Visible != visible)
						child.Visible = visible;
				}
				// Recurses into every non-widget child, tagged or not, so tagged nodes at any
				// depth are reached.
				ApplyActivationTags(child);
			}
		}

		protected virtual void DrawFocus(TelveTix.CoreGraphics.GraphicsState gs)
		{
			RectangleF r = RectangleF;
			// The dotted focus frame sits 2.5 units inside the node's rectangle.
			r.Inflate(-2.5f, -2.5f);
			using (Pen pen = new Pen(Color.FromArgb(168, 89, 104, 130)))
			{
				pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
				gs.Graphics.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
			}
		}

		private RectangleF HeaderRectangle
		{
			get { return new RectangleF(0, -HeaderHeight, Dimensions.Width, HeaderHeight); }
		}

		public override bool Contains(float x, float y)
		{
			// The header strip is tested first, and a Hittest handler decides everything else.
			// Without a handler, the base test applies only when there is no header, so a header
			// widget without a handler is hit only on its bar.
			if (headerEnabled && HeaderRectangle.Contains(x, y))
				return true;
			if (hittest != null)
				return hittest((int)x, (int)y);
			return !headerEnabled && base.Contains(x, y);
		}

		public override Node PromoteSubhit(Node node)
		{
			// A subscriber may replace the hit subnode with another node; with no subscriber, the
			// subnode is returned unchanged.
			return (Subhittest != null) ? Subhittest(node) : node;
		}

		private void Widget_PreDraw(TelveTix.CoreGraphics.GraphicsState gs)
		{
			// skins loaded after construction get their tagged nodes set before the first draw
			if (!tagsApplied)
			{
				ApplyActivationTags(this);
				tagsApplied = true;
			}
		}

		private void Widget_PostDraw(TelveTix.CoreGraphics.GraphicsState gs)
		{
			if (headerEnabled)
			{
				RectangleF r = HeaderRectangle;
				using (Brush brush = new SolidBrush(Color.FromArgb(160, 89, 104, 130)))
				{
					gs.Graphics.FillRectangle(brush, r);
				}
				using (Pen pen = new Pen(Color.FromArgb(160, 255, 255, 255)))
				{
					// A line across the middle of the bar, inset 4 units at each end, marks it as
					// a grab handle.
					gs.Graphics.DrawLine(pen, r.Left + 4, r.Top + r.Height / 2, r.Right - 4, r.Top + r.Height / 2);
				}
			}

			if (focused)
				DrawFocus(gs);
		}

		#region Raised by the host

		internal void RaiseMouseEnter(Node hit)
		{
			if (MouseEnter != null)
				MouseEnter(hit);
		}

		internal void RaiseMouseLeave(Node newHit)
		{
			if (MouseLeave != null)
				MouseLeave();
			if (MouseLeaveEx != null)
				MouseLeaveEx(newHit);
		}

		internal void RaiseMouseDown(MouseState ms)
		{
			if (MouseDown != null)
				MouseDown(ms);
		}

		internal void RaiseMouseUp()
		{
			if (MouseUp != null)
				MouseUp();
		}

		internal void RaiseClick(Node hit, bool right)
		{
			if (Click != null)
				Click(hit, right);
		}

		internal void RaiseDoubleClick(Node hit)
		{
			if (DoubleClick != null)
				DoubleClick(hit);
		}

		internal void RaiseKeyDown(KeyEventArgs e)
		{
			if (KeyDown != null)
				KeyDown(e);
		}

		internal void RaiseKeyUp(KeyEventArgs e)
		{
			if (KeyUp != null)
				KeyUp(e);
		}

		internal void RaiseFocusChanged(bool gained)
		{
			// Stored before the handlers run, so that PostDraw shows or drops the focus frame on
			// the repaint requested below.
			focused = gained;
			if (FocusChanged != null)
				FocusChanged(gained);
			Invalidate();
		}

		internal void RaiseBeginDrag(Node hit, MouseState msPressed)
		{
			// The press point is converted from host pixels to local coordinates so it can be
			// tested against the header strip at negative y.
			PointF local = Convert(new Point(msPressed.X, msPressed.Y), ConversionMask_HostToNode);
			// A header drag needs the press to be on the widget itself, not on a child, and inside
			// the bar. It then saves the placement and keeps BeginDrag from being raised.
			headerDrag = hit == this && headerEnabled && HeaderRectangle.Contains(local);
			if (headerDrag)
				placementSaved = placement;
			else if (BeginDrag != null)
				BeginDrag(hit);
		}

		internal void RaiseDrag(Point ptDelta, MouseState ms)
		{
			// Moves by the total offset from the press point, not step by step: with a saved
			// placement at (100, 50), a delta of (12, -4) places the widget at (112, 46) with the
			// same size.
			if (headerDrag)
				Placement = new Rectangle(placementSaved.X + ptDelta.X, placementSaved.Y + ptDelta.Y, placementSaved.Width, placementSaved.Height);
			else if (Drag != null)
				Drag(ptDelta, ms);
		}

		internal void RaiseEndDrag(bool cancel)
		{
			if (headerDrag)
			{
				headerDrag = false;
				// On cancel, the widget goes back to the placement saved when the drag began; a
				// completed header drag keeps the new placement and raises no EndDrag.
				if (cancel)
					Placement = placementSaved;
			}
			else if (EndDrag != null)
				EndDrag(cancel);
		}

		#endregion
	}
}
