using System;
using System.Drawing;
using System.Windows.Forms;

using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.NodeLibrary;

namespace TelveTix.CoreUI
{
	/// <summary>
	/// Binds a node tree to a WinForms control: draws and lays out the tree, and routes the
	/// control's mouse and keyboard to the widget under the pointer or in focus.
	/// </summary>
	public class WidgetHost
	{
		/// <summary>
		/// Private message (WM_APP based) a popup sends its owner when it is dismissed.
		/// </summary>
		public const int FocusRestoreMsg = 0x8000 + 0x54;

		private Control control;
		private CanvasNode root;
		private bool enableInput = true;
		private bool drawing;
		private double isometricSeparation;

		private Node hoverHit;
		private Widget hoverWidget;

		private Widget pressed;
		private Node pressHit;
		private MouseEventArgs pressArgs;
		private bool dragging;
		private bool dragCancelled;

		private Widget focused;
		private Widget defaultWidget;
		private int focusIndex = -1;

		/// <param name="root">Root of the tree to host; null makes an empty one.</param>
		public WidgetHost(Control control, CanvasNode root)
		{
			this.control = control;
			// A null root is replaced by an empty canvas, so root is never null after
			// construction.
			this.root = (root != null) ? root : new CanvasNode("root", true);
			this.root.Host = this;
			this.root.Invalidated += new Node.InvalidationHandler(root_Invalidated);

			control.MouseMove += new MouseEventHandler(control_MouseMove);
			control.MouseDown += new MouseEventHandler(control_MouseDown);
			control.MouseUp += new MouseEventHandler(control_MouseUp);
			control.MouseLeave += new EventHandler(control_MouseLeave);
			control.MouseCaptureChanged += new EventHandler(control_MouseCaptureChanged);
			control.KeyDown += new KeyEventHandler(control_KeyDown);
			control.KeyUp += new KeyEventHandler(control_KeyUp);
			control.GotFocus += new EventHandler(control_GotFocus);
		}

		public bool EnableInput
		{
			set { enableInput = value; }
		}

		public IntPtr Handle
		{
			get { return control.Handle; }
		}

		/// <summary>
		/// Separation of the exploded isometric view of the tree; 0 draws it flat.
		/// </summary>
		public double IsometricSeparation
		{
			get { return isometricSeparation; }
			set { isometricSeparation = value; control.Invalidate(); }
		}

		/// <summary>
		/// Widget that takes the focus whenever the control gains it.
		/// </summary>
		public Widget DefaultWidget
		{
			set { defaultWidget = value; }
		}

		public void Add(Node node)
		{
			root.Add(node);
		}

		/// <summary>
		/// Adds a node; an overlay canvas stays out of the flow layout until it is placed.
		/// </summary>
		public void Add(Node node, bool overlay)
		{
			CanvasNode canvas = node as CanvasNode;
			// An overlay canvas without its own position is pinned at the origin so the flow
			// layout leaves it out.
			if (overlay && canvas != null && !canvas.Box.IsExplicitlyPositioned)
				canvas.Pin(0, 0);
			root.Add(node);
		}

		public void Draw(Graphics g)
		{
			// While this is set, invalidations raised by the drawing itself do not queue another
			// repaint.
			drawing = true;
			try
			{
				root.OnDraw(new TelveTix.CoreGraphics.GraphicsState(g), isometricSeparation > 0, 0, (float)isometricSeparation);
			}
			finally
			{
				drawing = false;
			}
		}

		/// <summary>
		/// Lays the tree out at the control's client size and repaints.
		/// </summary>
		public void Refresh()
		{
			// lay out from the control's size, not from what overflowed it last time: shapes and images
			// directly in the root keep the host pixels they were given
			root.Dimensions = new SizeF(control.ClientSize.Width, control.ClientSize.Height);
			root.Resize(control.ClientSize.Width, control.ClientSize.Height);
			control.Invalidate();
		}

		public PointF ConvertToScreen(PointF pt, Node node)
		{
			PointF ptHost = node.Convert(pt, Node.ConversionMask_NodeToHost);
			Point origin = control.PointToScreen(Point.Empty);
			return new PointF(origin.X + ptHost.X, origin.Y + ptHost.Y);
		}

		/// <summary>
		/// Moves the focus to the next (or previous) visible tab-stop widget; wrapped tells
		/// whether it went round past the last (or first) one.
		/// </summary>
		public Widget GetNextWidget(bool backwards, out bool wrapped)
		{
			wrapped = false;
			// Only visible widgets marked as tab stops are counted.
			int count = root.FindCountByCriteria(typeof(Widget), true, true);
			if (count == 0)
				return null;

			int ix = (focused != null) ? root.FindIndexByCriteria(typeof(Widget), true, true, focused) : -1;
			// An unfocused host, or a focused widget no longer in the tab order, starts at the
			// first (or last) widget without reporting a wrap.
			if (ix < 0)
			{
				ix = backwards ? count - 1 : 0;
			}
			else
			{
				ix += backwards ? -1 : 1;
				if (ix < 0 || ix >= count)
				{
					wrapped = true;
					// With 5 widgets, stepping forward from index 4 gives 5, which becomes 0;
					// stepping back from 0 gives -1, which becomes 4.
					ix = (ix + count) % count;
				}
			}

			Widget widget = (Widget)root.FindByCriteria(typeof(Widget), true, true, ix);
			SetFocus(widget);
			return widget;
		}

		/// <summary>
		/// Gives the focus back after the tree was rebuilt: to the focused widget if it is still
		/// there, otherwise to the widget now at its place in the tab order.
		/// </summary>
		public void RestoreFocus()
		{
			Widget widget = focused;
			// A Host other than this means the focused widget left the tree.
			if (widget == null || widget.Host != this)
			{
				int count = root.FindCountByCriteria(typeof(Widget), true, true);
				// The saved index is clamped to the last widget; with focusIndex 6 and 4 widgets,
				// index 3 gets the focus.
				widget = (focusIndex >= 0 && count > 0) ? (Widget)root.FindByCriteria(typeof(Widget), true, true, Math.Min(focusIndex, count - 1)) : null;
			}
			SetFocus(widget);
		}

		private void SetFocus(Widget widget)
		{
			// This runs even if the widget already has the focus. Null clears the focus but keeps
			// the default widget and the saved index.
			if (widget != null)
			{
				defaultWidget = widget;
				focusIndex = root.FindIndexByCriteria(typeof(Widget), true, true, widget);
			}
			if (widget == focused)
				return;

			Widget old = focused;
			focused = widget;
			if (old != null)
				old.RaiseFocusChanged(false);
			if (widget != null)
				widget.RaiseFocusChanged(true);
		}

		/// <summary>
		/// Returns the node itself if it is a widget, otherwise its nearest widget ancestor, or
		/// null.
		/// </summary>
		private static Widget WidgetOf(Node node)
		{
			if (node == null || node is Widget)
				return node as Widget;
			return (Widget)node.GetParentOfType(typeof(Widget));
		}

		private void UpdateHover(Node hit)
		{
			if (hit == hoverHit)
				return;

			Widget widget = WidgetOf(hit);
			// A new hit inside the same widget still raises leave and then enter on it.
			if (hoverWidget != null)
				hoverWidget.RaiseMouseLeave(hit);
			hoverHit = hit;
			hoverWidget = widget;
			if (widget != null)
				widget.RaiseMouseEnter(hit);
		}

		private void EndPress(bool cancel)
		{
			Widget widget = pressed;
			bool wasDragging = dragging;
			// The press is cleared before any event is raised, so handlers see no press in
			// progress.
			pressed = null;
			dragging = false;

			if (wasDragging)
				widget.RaiseEndDrag(cancel);
			widget.RaiseMouseUp();
		}

		#region Control events

		private void root_Invalidated(Node node)
		{
			// Ignored during Draw so that drawing cannot trigger a repaint loop.
			if (!drawing)
				control.Invalidate();
		}

		private void control_MouseMove(object sender, MouseEventArgs e)
		{
			if (!enableInput)
				return;

			if (pressed == null)
			{
				UpdateHover(root.OnHittest(e.X, e.Y));
				return;
			}

			// The delta is measured from the press point, not from the previous move.
			Point delta = new Point(e.X - pressArgs.X, e.Y - pressArgs.Y);
			if (!dragging && !dragCancelled && (e.Button & MouseButtons.Left) != 0)
			{
				Size slop = SystemInformation.DragSize;
				// A drag begins once the left button moves more than half the system drag size.
				// With a 4x4 drag size, that means more than 2 pixels.
				if (Math.Abs(delta.X) > slop.Width / 2 || Math.Abs(delta.Y) > slop.Height / 2)
				{
					dragging = true;
					pressed.RaiseBeginDrag(pressHit, new Widget.MouseState(pressArgs));
				}
			}
			if (dragging)
			{
				// The drag handler is invalidated here because a drag may only lay the tree out
				// anew.
				pressed.RaiseDrag(delta, new Widget.MouseState(e));
				// a drag may only lay the tree out anew (e.g. a resize grip), which does not invalidate
				control.Invalidate();
			}
		}

		private void control_MouseDown(object sender, MouseEventArgs e)
		{
			// A second press is ignored while one is still in progress.
			if (!enableInput || pressed != null)
				return;
			if (!control.Focused)
				control.Focus();

			Node hit = root.OnHittest(e.X, e.Y);
			UpdateHover(hit);
			Widget widget = hoverWidget;
			if (widget == null)
				return;

			Widget tabstop = widget;
			// The focus goes to the pressed widget or its nearest widget ancestor that is a tab
			// stop.
			while (tabstop != null && !tabstop.TabStop)
				tabstop = WidgetOf(tabstop.Parent);
			if (tabstop != null)
				SetFocus(tabstop);

			pressed = widget;
			pressHit = hit;
			pressArgs = e;
			dragCancelled = false;
			widget.RaiseMouseDown(new Widget.MouseState(e));
			// A MouseDown handler may already have ended the press, for example by taking the
			// capture. No double-click is raised then.
			if (e.Clicks == 2 && pressed == widget)
				widget.RaiseDoubleClick(hit);
		}

		private void control_MouseUp(object sender, MouseEventArgs e)
		{
			if (pressed == null)
				return;

			Widget widget = pressed;
			// This is captured before EndPress clears the drag state.
			bool click = !dragging && !dragCancelled;
			EndPress(false);

			Node hit = root.OnHittest(e.X, e.Y);
			// A click needs no drag, no cancel and a release over the pressed widget. The press
			// still ends when input is disabled.
			if (click && enableInput && WidgetOf(hit) == widget)
				widget.RaiseClick(pressHit, e.Button == MouseButtons.Right);
			UpdateHover(hit);
		}

		private void control_MouseLeave(object sender, EventArgs e)
		{
			// While a press is held, the hover stays on the pressed widget.
			if (pressed == null)
				UpdateHover(null);
		}

		private void control_MouseCaptureChanged(object sender, EventArgs e)
		{
			// losing the pointer while pressed (e.g. to a popup) cancels the press
			if (pressed != null && !control.Capture)
			{
				dragCancelled = true;
				EndPress(true);
			}
		}

		private void control_KeyDown(object sender, KeyEventArgs e)
		{
			if (!enableInput)
				return;

			// Escape ends only the drag. The press stays, the drag cannot restart, and the release
			// gives no click.
			if (dragging && e.KeyCode == Keys.Escape)
			{
				dragging = false;
				dragCancelled = true;
				pressed.RaiseEndDrag(true);
				e.Handled = true;
				return;
			}

			if (focused != null)
				focused.RaiseKeyDown(e);
			// Tab and the arrows move the focus only if the focused widget left the key unhandled.
			if (e.Handled)
				return;

			bool wrapped;
			switch (e.KeyCode)
			{
				case Keys.Tab:
					GetNextWidget(e.Shift, out wrapped);
					e.Handled = true;
					break;
				case Keys.Up:
				case Keys.Down:
					GetNextWidget(e.KeyCode == Keys.Up, out wrapped);
					e.Handled = true;
					break;
			}
		}

		private void control_KeyUp(object sender, KeyEventArgs e)
		{
			if (enableInput && focused != null)
				focused.RaiseKeyUp(e);
		}

		private void control_GotFocus(object sender, EventArgs e)
		{
			// The default widget is used only while it is still in this host's tree.
			if (defaultWidget != null && defaultWidget.Host == this)
				SetFocus(defaultWidget);
		}

		#endregion
	}
}
