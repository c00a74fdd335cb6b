using System;
using System.Drawing;
using System.Windows.Forms;

namespace TelveTix.CoreUI
{
	/// <summary>
	/// Shows a form as a popup and reports when it goes away: closed by itself, or dismissed from
	/// outside when it loses activation.
	/// </summary>
	public class Popup
	{
		public delegate void PopupDismissedHandler(object sender, Form popupForm, bool external);

		private Form form;
		private PopupDismissedHandler dismissed;
		private IntPtr owner;
		private int focusRestoreMsg;
		/// <summary>
		/// Guards against dismissing twice: closing the form in form_Deactivate also raises
		/// FormClosed, which then finds open false.
		/// </summary>
		private bool open;

		public Popup(Form form, PopupDismissedHandler dismissed)
		{
			this.form = form;
			this.dismissed = dismissed;
		}

		/// <summary>
		/// Shows the form at a screen point; on dismissal focusRestoreMsg is sent to the owner window.
		/// </summary>
		public void Show(Point screenLocation, Size size, IntPtr owner, int focusRestoreMsg)
		{
			this.owner = owner;
			this.focusRestoreMsg = focusRestoreMsg;

			form.FormBorderStyle = FormBorderStyle.None;
			form.StartPosition = FormStartPosition.Manual;
			form.ShowInTaskbar = false;
			form.Bounds = new Rectangle(screenLocation, size);
			form.Deactivate += new EventHandler(form_Deactivate);
			form.FormClosed += new FormClosedEventHandler(form_FormClosed);

			Control ownerControl = Control.FromHandle(owner);
			// Set before showing so any Deactivate or FormClosed from here on reaches Dismiss.
			open = true;
			// The popup is owned by the form holding the owner control; with no such control it
			// has no owner.
			form.Show((ownerControl != null) ? ownerControl.FindForm() : null);
			form.Activate();
		}

		private void Dismiss(bool external)
		{
			// Cleared before the handler runs, so a Close made from inside it does not dismiss
			// again.
			open = false;
			dismissed(this, form, external);

			// post the message: the owner's WndProc gets it once the current event is done
			Control target = Control.FromHandle(owner);
			// Nothing is sent when the owner handle is not a live WinForms control.
			if (target != null && target.IsHandleCreated)
			{
				// Copied into locals for the delegate, which runs later.
				IntPtr hwnd = owner;
				int msg = focusRestoreMsg;
				target.BeginInvoke(new MethodInvoker(delegate
				{
					Message m = Message.Create(hwnd, msg, IntPtr.Zero, IntPtr.Zero);
					target.WindowTarget.OnMessage(ref m);
				}));
			}
		}

		private void form_Deactivate(object sender, EventArgs e)
		{
			if (open)
			{
				Dismiss(true);
				form.Close();
			}
		}

		private void form_FormClosed(object sender, FormClosedEventArgs e)
		{
			if (open)
				Dismiss(false);
		}
	}
}
