/*
 * Hosts a WidgetHost inside a WinForms control, painting it through an off-screen bitmap and
 * routing keyboard navigation to it. Painting clears a lazily created back buffer to BackColor,
 * lets the host draw into it outside design mode, then copies the buffer to the screen. A resize
 * discards the buffer so the next paint rebuilds it at the new size. Keyboard handling happens in
 * WndProc and ProcessDialogKey, both gated by the enableInput flag that EnableInput keeps in step
 * with the host. Load and resize both ask the host to refresh.
 */
using TelveTix.CoreUI;
using System.ComponentModel;
using System.Windows.Forms;
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace TelveTix.ControlLibrary {

    public class WidgetHostControl : UserControl {

        private Container components;
        private WidgetHost widgetHost;
        /// <summary>
        /// Sized to ClientSize when created; null means the next OnPaint must allocate it.
        /// </summary>
        private Bitmap backbuffer;
        /// <summary>
        /// Read by ProcessDialogKey and WndProc to drop keystrokes; only the EnableInput setter
        /// changes it, together with the host's own flag.
        /// </summary>
        private bool enableInput = true;

        public WidgetHostControl()
        {

            InitializeComponent();

            // ResizeRedraw repaints the whole client area on any resize, and AllPaintingInWmPaint
            // makes the control ignore the separate erase-background message.
            SetStyle(ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);

            this.Load += new EventHandler(this.WidgetHostControl_Load);
            this.SizeChanged += new EventHandler(this.WidgetHostControl_SizeChanged);

            //  Setup the WidgetHost.
            widgetHost = new WidgetHost(this, null);
        }


        public bool EnableInput {
            get { return enableInput; }
            // Turning input off also drops the control from selection and tab order, so the
            // keyboard cannot move focus onto it.
            set {
                SetStyle(ControlStyles.Selectable, value);
                this.TabStop = value;
                widgetHost.EnableInput = value;
                enableInput = value;
            }
        }

        /// <summary>
        /// Left empty because OnPaint covers the entire client area with the cleared back buffer.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent) {
        }

        protected override void OnPaint(PaintEventArgs e) {
            if (backbuffer == null) {
                // Allocated only when missing, which happens on the first paint and after each
                // size change.
                backbuffer = new Bitmap(ClientSize.Width, ClientSize.Height,
                                        PixelFormat.Format32bppPArgb);
            }
            using (Graphics g = Graphics.FromImage(backbuffer)) {

                g.Clear(this.BackColor);

                if (!DesignMode) {
                    widgetHost.Draw(g);
                }

            }
            e.Graphics.DrawImageUnscaled(backbuffer, 0, 0);
        }

        /// <summary>
        /// Dropping the buffer before base.OnSizeChanged raises SizeChanged means the handler's
        /// host refresh and later paints never use a bitmap of the old size.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e) {
            if (backbuffer != null) {
                backbuffer.Dispose();
                backbuffer = null;
            }
            base.OnSizeChanged(e);
        }

        public WidgetHost Host { get { return widgetHost; } }

        protected override void OnKeyDown(System.Windows.Forms.KeyEventArgs e) {
            base.OnKeyDown(e);
        }


        protected override void Dispose(bool disposing) {

            if (disposing) {
                if (components != null) {
                    components.Dispose();
                }
                // The buffer is released only on an explicit dispose, alongside components.
                if (backbuffer != null) {
                    backbuffer.Dispose();
                    backbuffer = null;
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Always reports the key as handled, so base dialog-key processing never runs; with input
        /// enabled the key is raised as a KeyDown on this control instead.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData) {
            if (!enableInput) {
                return true;
            }
            OnKeyDown(new KeyEventArgs(keyData));
            return true;
        }

        protected override void WndProc(ref System.Windows.Forms.Message m) {
            // For message 0x0087 with a non-null LParam, the pending message is read from LParam
            // and m.Result is set according to its key.
            if (m.Msg == 0x0087 && m.LParam != IntPtr.Zero) {
                Message keyMsg = (Message)m.GetLParam(typeof(Message));
                if (keyMsg.Msg == 0x100) {
                    if (!enableInput) {
                        return;
                    }
                    int keyCode = keyMsg.WParam.ToInt32();
                    switch (keyCode) {
                        case (int)Keys.Tab:   // Tab (handled)
                        case (int)Keys.Up:  // Up arrow
                        case (int)Keys.Down:  // Down arrow 
                            // next is true for Down or Tab without Shift; Up and Shift+Tab give
                            // false, so Shift+Tab calls GetNextWidget(true, out wrapped).
                            bool next = (keyCode == (int)Keys.Down || (keyCode == (int)Keys.Tab && (Control.ModifierKeys & Keys.Shift) == 0));
                            bool wrapped = false;
                            Widget focusedWidget = widgetHost.GetNextWidget(!next, out wrapped);
                            // When the host reports wrapped, the default widget is cleared and
                            // m.Result is left untouched; otherwise a found widget sets the result
                            // to 3.
                            if (wrapped) {
                                Host.DefaultWidget = null;
                            }
                            else if (focusedWidget != null) {
                                m.Result = new IntPtr(3);
                            }
                            break;
                        case (int)Keys.Right:  // Right arrow 
                        case (int)Keys.Left:  // Left arrow 
                        default:
                            // Every other key, including Left and Right, gets result 4.
                            m.Result = new System.IntPtr(4);
                            break;
                    }
                }
                else if (keyMsg.Msg == 258) // WM_CHAR
                {
                    int charCode = keyMsg.WParam.ToInt32();
                    m.Result = new System.IntPtr(4);
                }
                // Returning here skips base.WndProc for this message whether or not a result was
                // set.
                return;
            }
            else if (m.Msg == WidgetHost.FocusRestoreMsg) {
                // A message matching WidgetHost.FocusRestoreMsg is answered with zero and moves
                // input focus back to this control.
                m.Result = new IntPtr(0);
                Focus();
                return;
            }
            
            base.WndProc(ref m);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
        #endregion

        //  Event handlers

        private void WidgetHostControl_SizeChanged(object sender, System.EventArgs e)
        {
            widgetHost.Refresh();
        }


        /// <summary>
        /// Refreshing on Load as well as on resize makes the host refresh once the control loads,
        /// not only after size changes.
        /// </summary>
        private void WidgetHostControl_Load(object sender, System.EventArgs e)
        {
            widgetHost.Refresh();
        }
    }

}
