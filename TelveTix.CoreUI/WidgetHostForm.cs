using System;
using System.Windows.Forms;

namespace TelveTix.CoreUI
{
	/// <summary>
	/// A borderless form whose client area is a widget host (e.g. the drop-down of a combo).
	/// </summary>
	public class WidgetHostForm : Form
	{
		private WidgetHost host;

		public WidgetHostForm()
		{
			FormBorderStyle = FormBorderStyle.None;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.Manual;
			// The form paints itself fully, with double buffering, and repaints on every resize.
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);

			host = new WidgetHost(this, null);

			// The tree is laid out on load and after every size change.
			Load += new EventHandler(WidgetHostForm_Refresh);
			SizeChanged += new EventHandler(WidgetHostForm_Refresh);
		}

		public WidgetHost Host
		{
			get { return host; }
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			host.Draw(e.Graphics);
		}

		protected override bool ProcessDialogKey(Keys keyData)
		{
			// dialog keys go to the widgets; an Escape they leave closes the form
			KeyEventArgs e = new KeyEventArgs(keyData);
			OnKeyDown(e);
			if (!e.Handled && e.KeyCode == Keys.Escape)
				Close();
			// Every dialog key is reported as handled, so none reaches the form's default
			// processing.
			return true;
		}

		private void WidgetHostForm_Refresh(object sender, EventArgs e)
		{
			host.Refresh();
		}
	}
}
