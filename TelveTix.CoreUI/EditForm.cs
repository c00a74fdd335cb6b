/*
 * A borderless form holding one text box that fills it, so only the text shows. Enter or Escape
 * closes the form, and Cancelled tells the caller afterwards which of the two ended it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TelveTix.CoreUI
{
	/// <summary>
	/// A borderless one-line text editor: Enter commits, Escape cancels.
	/// </summary>
	public class EditForm : Form
	{
		private TextBox textBox;
		private bool cancelled;

		public EditForm()
		{
			FormBorderStyle = FormBorderStyle.None;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.Manual;
			BackColor = SystemColors.Window;

			textBox = new TextBox();
			textBox.BorderStyle = BorderStyle.None;
			textBox.Dock = DockStyle.Fill;
			Controls.Add(textBox);
		}

		public TextBox TextBox
		{
			get { return textBox; }
		}

		/// <summary>
		/// Hides Form.Text, so reading or setting Text goes to the text box rather than the window
		/// caption.
		/// </summary>
		public new string Text
		{
			get { return textBox.Text; }
			set { textBox.Text = value; }
		}

		/// <summary>
		/// Write-only: Near maps to left, Far to right, and Center or any other value to centered
		/// text.
		/// </summary>
		public StringAlignment HorizontalAlignment
		{
			set
			{
				switch (value)
				{
					case StringAlignment.Near:	textBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Left; break;
					case StringAlignment.Far:	textBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right; break;
					default:					textBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center; break;
				}
			}
		}

		public bool Cancelled
		{
			get { return cancelled; }
		}

		protected override bool ProcessDialogKey(Keys keyData)
		{
			switch (keyData)
			{
				case Keys.Return:
				case Keys.Escape:
					// Both keys close the form, but only Escape sets Cancelled, so a caller
					// checking it after the close keeps the text on Enter.
					cancelled = (keyData == Keys.Escape);
					Close();
					return true;
			}
			return base.ProcessDialogKey(keyData);
		}
	}
}
