/*
 * Displays the skin's "text" node and edits its text in a popup form. A left click, Space or
 * Return opens an EditForm over the control that uses the node's font, text and alignment. If the
 * popup is dismissed without cancelling and the text differs, the new text is stored and
 * TextChanged is raised. When read-protected, a click raises Selected if Selectable is set;
 * otherwise sub-node hits are dropped.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TelveTix.CoreUI;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.NodeLibrary;

namespace TelveTix.WidgetLibrary
{
	public class TextEdit : Widget
	{
		public delegate void SelectHandler( TextEdit tedit );
		public delegate void ChangeHandler( TextEdit tedit );
		
		public event SelectHandler Selected;

		public event ChangeHandler TextChanged;

		/// <summary>
		/// Text colour read from the skin in the constructor and reapplied whenever read protection
		/// is lifted.
		/// </summary>
		private Color color = Color.FromArgb(255, 0, 0, 0);

		private bool selectable = false;



		public TextEdit( )
		{
			Subhittest += new SubHittestHandler(TextEdit_Subhittest);
			MouseEnter += new MouseEnterHandler(TextEdit_MouseEnter);
			MouseLeave += new MouseLeaveHandler(TextEdit_MouseLeave);
			FocusChanged += new FocusHandler(TextEdit_FocusChanged);
			KeyDown += new KeyHandler(TextEdit_KeyDown);
			Click += new ClickHandler(TextEdit_Click);
			ReadProtectionChanged += new ReadProtectionChangeHandler(TextEdit_ReadProtectionChanged);

			LoadSkin(this, "textedit.xml", "texteditskin");

			TextNode t = ((TextNode) Skin.FindChildById("text"));
			color = t.Style.Fill.Color;

			TabStop = true;
		}



		public bool Selectable
		{
			get{ return selectable; }
			set{ selectable = value; }
		}

		public string Text
		{
			get{ TextNode t = ((TextNode) Skin.FindChildById("text")); return t.Text; }
			set{ TextNode t = ((TextNode) Skin.FindChildById("text")); t.Text = value; this.Invalidate(); }
		}

		public StringAlignment HorizontalAlignment
		{
			get{ TextNode t = ((TextNode) Skin.FindChildById("text")); return t.HorizontalAlignment; }
			set{ TextNode t = ((TextNode) Skin.FindChildById("text")); t.HorizontalAlignment = value; }
		}

		public StringAlignment VerticalAlignment
		{
			get{ TextNode t = ((TextNode) Skin.FindChildById("text")); return t.VerticalAlignment; }
			set{ TextNode t = ((TextNode) Skin.FindChildById("text")); t.VerticalAlignment = value; }
		}

		public Color BackgroundColor
		{
			get{ RectangleNode t = ((RectangleNode) Find("skin/background")); return t.Style.Fill.Color; }
			set{ RectangleNode t = ((RectangleNode) Find("skin/background")); t.Style.Fill = XmlColor.FromArgb(value.A, value.R, value.G, value.B); }
		}

		public Color Color
		{
			get{ TextNode t = ((TextNode) Find("skin/text")); return t.Style.Fill.Color; }
			set{ TextNode t = ((TextNode) Find("skin/text")); t.Style.Fill = XmlColor.FromArgb(value.A, value.R, value.G, value.B); }
		}



		private void TextEdit_MouseEnter( Node hit )
		{
			ToggleActivationTags("hover", true);
		}

		private void TextEdit_MouseLeave( )
		{
			ToggleActivationTags("hover", false);
		}

		private void TextEdit_Click( Node hit, bool right )
		{
			// Any exception while opening the popup is swallowed, so a failed click leaves the
			// control unchanged.
			try
			{
				if (!right)
				{
					if (ReadProtect && Selectable)
					{
						if (Selected != null){ Selected(this); }
					}
					else if (!ReadProtect)
					{
						WidgetHost p = (WidgetHost) Host;

						EditForm dropform = new EditForm();

						TextNode t = ((TextNode) Find("skin/text"));
						dropform.TextBox.Font = t.Font;

						dropform.Text = Text;
						dropform.HorizontalAlignment = t.HorizontalAlignment;

						Popup dropdown = new Popup(dropform, new Popup.PopupDismissedHandler(TextEdit_DismissHandler));

						// The popup size comes from the text node's rectangle in host coordinates.
						// Its location comes from this control's rectangle converted to screen
						// coordinates.
						RectangleF rect = t.Convert(t.RectangleF, Node.ConversionMask_NodeToHost);
						PointF pt = p.ConvertToScreen(RectangleF.Location, this);

						p.DefaultWidget = this;
						// For example, a 100x20 text area at screen point (50,30) gives a 98x20
						// popup at (51,29).
						dropdown.Show(new Point((int) Math.Round(pt.X + 1), (int) Math.Round(pt.Y - 1)), new Size((int) Math.Round(rect.Width - 2), (int) Math.Round(rect.Height)), p.Handle, WidgetHost.FocusRestoreMsg);
					}
				}
			}
			catch (Exception) { }
		}	
		
		private void TextEdit_DismissHandler( object sender, Form popupForm, bool external )
		{
			EditForm dropdown = (EditForm) popupForm;
			// Only this path raises TextChanged; setting Text in code never does.
			if (!dropdown.Cancelled && Text != dropdown.Text)
			{
				Text = dropdown.Text;
				if (TextChanged != null){ TextChanged(this); }
			}
		}

		private Node TextEdit_Subhittest( Node subnode )
		{ 
			if (ReadProtect && !Selectable){ return null; }

			return subnode;
		}

		private void TextEdit_ReadProtectionChanged( bool readprotect )
		{
			ToggleActivationTags("readprotect", readprotect);

			TextNode t = ((TextNode) Find("skin/text"));
			// Turning protection on leaves the fill as it is. Turning it off restores the
			// constructor's colour, which also replaces any colour set through the Color property.
			if (readprotect){ return; }
			t.Style.Fill = XmlColor.FromArgb(color.A, color.R, color.G, color.B);
		}

		private void TextEdit_FocusChanged( bool gained )
		{
		}

		private void TextEdit_KeyDown( KeyEventArgs e )
		{
			switch (e.KeyCode)
			{
			case Keys.Space:
			// Both keys act as a left click with no hit node.
			case Keys.Return:	TextEdit_Click(null, false); e.Handled = true; break;
			}
		}
	}
}
