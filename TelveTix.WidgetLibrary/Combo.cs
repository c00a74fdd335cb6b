/*
 * Implements a drop-down picker: callers fill an item list with Add, and the Selected property
 * shows the chosen item's text in the skin's "text" node. A left mouse press, or Enter or Space
 * when the widget isn't read-protected, runs Combo_Enter, which builds a popup form, has
 * Combo_Dropdown fill it with one selectable TextEdit per item, and shows it under the widget.
 * Picking an entry runs tedit_Selected, which sets Selected, notifies listeners and closes the
 * popup. Dismissal clears modalForm and makes the skin text visible again.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Collections;

using TelveTix.CorePrimitives;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.Layout;
using TelveTix.CoreGraphics.NodeLibrary;
using TelveTix.CoreUI;
using TelveTix.WidgetLibrary;

namespace TelveTix.WidgetLibrary
{
	public class Combo : Editor
	{
		/// <summary>
		/// Items in insertion order; duplicates are kept, and both the setter and the popup handle
		/// each item through its ToString text.
		/// </summary>
		private ArrayList list = new ArrayList();
		private object selected;
		/// <summary>
		/// The popup form while it is open, or null; tedit_Selected closes it through this.
		/// </summary>
		private WidgetHostForm modalForm;
		
		public Combo()
		{
			this.LoadSkin(this, "combo.xml", "comboskin"); 

			this.MouseEnter += new MouseEnterHandler (Combo_MouseEnter);
			this.MouseLeave += new MouseLeaveHandler (Combo_MouseLeave);
			this.MouseDown += new MouseDownHandler(Combo_MouseDown);
			this.MouseUp += new MouseUpHandler (Combo_MouseUp);
			this.Click += new ClickHandler (Combo_Click);
			this.Subhittest += new SubHittestHandler (Combo_Subhittest);
			this.KeyDown += new KeyHandler(Combo_KeyDown);
			
			this.TabStop = true;
		}

		public object Selected
		{
			set 
			{
				// IndexOf compares with Equals, so a value not in the list is ignored and both the
				// selection and the text stay as they were.
				if (list.IndexOf(value) >= 0) {
					selected = value;

					TextNode textnode = (TextNode) this.Skin.FindChildById("text");
					textnode.Text = value.ToString();
				}
			}

			get { return selected; }
		}

		public void Add (object obj)
		{
			list.Add (obj);
		}

		private void Combo_MouseEnter (Node hit)
		{
			// Entering over the popup node must not light the hover state.
			if (hit == this.Skin.FindChildById("dropdown"))
				return;
			
			this.ToggleActivationTags ("hover", true);
		}

		private void Combo_MouseLeave ()
		{
			this.ToggleActivationTags ("hover", false);
		}

		private void Combo_Enter ()
		{
			// The 100x100 size is provisional; the popup is shown with the size measured after the
			// items are laid out.
			WidgetHostForm form = new WidgetHostForm();
			form.Size = new Size(100, 100);

			CanvasNode dropDown = new CanvasNode();
			dropDown.Visible = true;
			dropDown.Id = "dropdown";
			dropDown.Dimensions = new SizeF (100, 100);
			dropDown.Box.ContentRectangle = new LayoutRectangle (LayoutRectangle.Preset.Full, -1.0, -1.0);
				
			dropDown.XRadius = dropDown.YRadius = 4.5f;
			dropDown.Style = new ShapeNodeStyle (Color.FromArgb(192, Color.White), Color.FromArgb(64, 0, 0, 0), 0.1f);

			form.Host.Add (dropDown);

			// The items are added before Resize, so the height measured with an unbounded limit
			// covers all of them.
			this.Combo_Dropdown (true, dropDown, form.Host);
			
			dropDown.Resize (this.Dimensions.Width, Single.PositiveInfinity);

			WidgetHost host = (WidgetHost) this.Host;
			PointF pt = host.ConvertToScreen (new PointF(0,0), this);
			// One extra pixel is added to the rounded height; for example, a 45.6 high drop-down
			// gives a 47 pixel popup.
			Size sizePopup = new Size((int)Math.Round(dropDown.Dimensions.Width), (int)Math.Round(dropDown.Dimensions.Height + 1));

			Popup popup = new Popup (form, new Popup.PopupDismissedHandler(Combo_DismissHandler));
			this.modalForm = form;

			// The combo becomes the default widget of its own host before the popup opens; the
			// handle and FocusRestoreMsg go to the popup.
			host.DefaultWidget = this;
			popup.Show (new Point((int)Math.Round(pt.X), (int)Math.Round(pt.Y)), sizePopup, host.Handle, WidgetHost.FocusRestoreMsg);
		}

		private void Combo_MouseDown (Widget.MouseState ms)
		{
			if (ms.LeftButton)
				Combo_Enter();
		}

		private void Combo_DismissHandler (object sender, Form popupForm, bool external)
		{
			this.modalForm = null;
			this.Combo_Dropdown (false, null, null);
		}
		
		private void Combo_MouseUp ()
		{
		}
		
		private void Combo_Click (Node hit, bool right)
		{
		}

		/// <summary>
		/// Only a true show needs a drop-down and host; a false show ignores both and just shows
		/// the skin text again.
		/// </summary>
		private void Combo_Dropdown (bool show, CanvasNode dropdown, WidgetHost host)
		{
			if (!show) {
				TextNode textnode = (TextNode) this.Skin.FindChildById("text");
				textnode.Visible = true;
				return;
			}

			dropdown.Remove ("item[0-9]+");
			
			dropdown.Visible = true;

			TextNode textnode2 = (TextNode) this.Skin.FindChildById("text");
			textnode2.Visible = false;
			
			int i = 0;

			// Each item gets 2 pixel margins on every side and a content width of 100% minus 4
			// pixels, so it fills the popup between the margins at 1.5 em high.
			double cushion = 2;
				
			foreach (Object obj in this.list) {
				TextEdit tedit = new TextEdit();
				tedit.Text = obj.ToString();
				tedit.Id = "item_" + i.ToString();
				tedit.Visible = true;
				tedit.ReadProtect = true;
				tedit.Selectable = true;
				tedit.Selected += new TextEdit.SelectHandler(tedit_Selected);

				LayoutFrame frameMargin = new LayoutFrame (cushion, cushion, cushion, cushion,
									   LayoutValue.UnitType.Pixel);
				LayoutRectangle contentRectangle = new LayoutRectangle();
				
				contentRectangle.Width = new LayoutValue (1.0, LayoutValue.UnitType.Percent);
				contentRectangle.Width.Offset = -cushion*2;
				contentRectangle.Width.OffsetType = LayoutValue.UnitType.Pixel;
				contentRectangle.Height = new LayoutValue (1.5, LayoutValue.UnitType.Em);
				
				tedit.Box.ContentRectangle = contentRectangle;
				tedit.Box.Margin = frameMargin;

				dropdown.Add (tedit);

				// The match is by ToString text, and the last item whose text matches gets the
				// tint and the popup's default widget.
				if (this.selected != null && this.selected.ToString() == obj.ToString()) {
					tedit.BackgroundColor = Color.FromArgb(64, 99, 129, 181);
					host.DefaultWidget = tedit;
				}
				
				i++;
			}
		}
		
		private Node Combo_Subhittest (Node subnode)
		{
			// When read-protected, parts of the skin are not reported as hits.
			if (ReadProtect)
				return null;

			return(subnode);
		}
		
		private void tedit_Selected (TextEdit tedit)
		{
			// The first item whose text equals the clicked entry wins, so items with the same text
			// always select the earliest.
			foreach (Object obj in this.list) {
				if (obj.ToString() == tedit.Text) {
					this.Selected = obj;
					this.NotifyChange(false);

					if (modalForm != null) 
						modalForm.Close();
					
					return;
				}
			}
		}

		private void Combo_KeyDown (KeyEventArgs e)
		{
			if (ReadProtect)
				return;

			switch (e.KeyCode) {
				case Keys.Enter:
				case Keys.Space:
					this.Combo_Enter();
					break;
			}
		}
	}
}
