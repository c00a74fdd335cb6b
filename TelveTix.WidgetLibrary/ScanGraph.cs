/*
 * Plots the red, green, blue and alpha values of one bitmap row as four line graphs, and lets the
 * user drag the widget vertically. SetScanlineData copies and premultiplies one row into the
 * scanline array, which ScanGraph_Draw reads on every repaint, so a new row shows only after the
 * next redraw. A drag moves the widget's Placement, passes each proposed rectangle through the
 * DragValidate subscribers, which may also flip the Inverted flag, and then raises DragNotify.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

using TelveTix.CoreGraphics;
using TelveTix.CoreUI;
using GraphicsState = TelveTix.CoreGraphics.GraphicsState;

namespace TelveTix.WidgetLibrary
{
	public class ScanGraph : Widget
	{
        // Constructor

		public ScanGraph()
		{
			Draw += new Node.DrawHandler(ScanGraph_Draw);
			Hittest += new HittestHandler(ScanGraph_Hittest);
            BeginDrag += new BeginDragHandler(ScanGraph_BeginDrag);
            Drag += new DragHandler(ScanGraph_Drag);
            EndDrag += new EndDragHandler(ScanGraph_EndDrag);
		}

        // Scanline data

        Color[] scanline = new Color[1];

        /// <summary>
        /// Keeps one colour per pixel of row iyScanline and reallocates the array only when the
        /// bitmap width changes. iyScanline must lie within the bitmap's height, or GetPixel
        /// throws.
        /// </summary>
        public void SetScanlineData(Bitmap bitmap, int iyScanline)
        {
            if (bitmap.Width != scanline.Length)
            {
                scanline = new Color[bitmap.Width];
            }

            for (int i = 0; i < bitmap.Width; i++)
            {
                Color clr = bitmap.GetPixel(i, iyScanline);
                // Premultiplies each colour channel by alpha with integer arithmetic, so a
                // half-transparent pixel plots lower. For example, A = 128 and R = 200 give 200 *
                // 128 / 255 = 100.
                scanline[i] = Color.FromArgb(clr.A, clr.R * clr.A / 255, clr.G * clr.A / 255, clr.B * clr.A / 255);
            }
        }

        // Inverted

        private bool inverted = false;
        public bool Inverted
        {
            set { inverted = value; }
            get { return inverted; }
        }

        // DragValidate

        public delegate Rectangle DragValidator(Rectangle rect, ref bool inverted);
        DragValidator dragValidators;
        /// <summary>
        /// When several validators subscribe, the shared ref flag passes through each of them in
        /// turn, but only the last one's returned rectangle is kept.
        /// </summary>
        public event DragValidator DragValidate
        {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { dragValidators += value; }
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { dragValidators -= value; }
        }

        // DragNotify

        public delegate void DragNotifyHandler();
        DragNotifyHandler dragNotifyHandlers;
        /// <summary>
        /// Raised after every drag step, once Placement and the inverted flag have been updated.
        /// </summary>
        public event DragNotifyHandler DragNotify
        {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { dragNotifyHandlers += value; }
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { dragNotifyHandlers -= value; }
        }

		// Draw Channel

        private void DrawChannel(GraphicsState gs, Rectangle rectPlot, Color[] scanline, ColorChannel eChannel, double dMin, double dRange, bool inverted, Color color, float lineThickness)
        {
            double dHeight = rectPlot.Height;
            
            using (Pen pen = new Pen(color, lineThickness))
            {
			double y0 = 0;
			double x0 = 0;

			for (int x = 0; x < scanline.Length; x++)
			{
				
				// Find the specific channel we are looking for
				double dValue = 0;
                // Channel values other than the four listed stay 0 and plot along the baseline.
                switch (eChannel)
                {
                    case ColorChannel.Blue:
                        dValue = scanline[x].B;
                        break;
                    case ColorChannel.Green:
                        dValue = scanline[x].G;
                        break;
                    case ColorChannel.Red:
                        dValue = scanline[x].R;
                        break;
                    case ColorChannel.Alpha:
                        dValue = scanline[x].A;
                        break;
                }
                // Maps a value into 0..1. ScanGraph_Draw passes 0 and 255 here, so 255 becomes 1
                // and 51 becomes 0.2.
                dValue = (dValue - dMin) / dRange;

				// Convert this value into the graph space (0..1)
				double y = dValue;
				// Spreads the samples across the plot width. With Width = 200 and 100 samples,
				// sample 50 sits at Left + 100. The last sample lands one step short of Right.
				double xout = rectPlot.Left + (double)x * (double)rectPlot.Width / scanline.Length;
                // Normally 0 sits on the bottom edge and grows upward. When inverted, 0 sits on
                // the top edge and grows downward.
                double yout = inverted ? rectPlot.Top + y * dHeight : rectPlot.Bottom - y * dHeight;
				
				// The first sample only seeds the previous point, so n samples give n - 1
				// segments.
				if (x > 0)
				{
					gs.Graphics.DrawLine(pen, (float)x0, (float)y0, (float)xout, (float)yout);
				}
				
				x0 = xout;
				y0 = yout;
			
			}
            }
        }

        // ScanGraph_Draw

        private void ScanGraph_Draw(GraphicsState gs)
        {
			
			// At least two samples are needed to draw any segment. The initial one-element array
			// therefore draws nothing, not even the background.
			if (scanline.Length < 2) return;

            // Each push is matched by a pop at the end of the method, in reverse order, so that
            // the caller's graphics state is restored.
            gs.PushCompositingMode(CompositingMode.SourceOver);
            gs.PushSmoothingMode(SmoothingMode.AntiAlias);

            Rectangle rectClient = ClientRectangle;

            double dMin = 0;
            double dMax = 255;

            // Translucent white backdrop behind the curves.
            using (Brush b = new SolidBrush(Color.FromArgb(44, 255, 255, 255)))
            {
                gs.Graphics.FillRectangle(b, rectClient);
            }

            bool bInverted = Inverted;
            // Alpha is drawn first so that the colour channels paint over it.
            DrawChannel(gs, rectClient, scanline, ColorChannel.Alpha, dMin, dMax, bInverted, Color.FromArgb(190, 155, 155, 155), 1.5f);
            DrawChannel(gs, rectClient, scanline, ColorChannel.Red,   dMin, dMax, bInverted, Color.FromArgb(190, 255,  55,  55), 1.5f);
            DrawChannel(gs, rectClient, scanline, ColorChannel.Green, dMin, dMax, bInverted, Color.FromArgb(190,  55, 255,  55), 1.5f);
            DrawChannel(gs, rectClient, scanline, ColorChannel.Blue,  dMin, dMax, bInverted, Color.FromArgb(190,  55,  55, 255), 1.5f);

            using (Pen pen = new Pen(Color.FromArgb(140, 255, 255, 255), 1.0f))
            {
                // A two-line marker on the baseline edge, one pixel either side of it, which
                // follows the inverted setting.
                int y = bInverted ? rectClient.Top : rectClient.Bottom;
                gs.Graphics.DrawLine(pen, rectClient.Left, y - 1, rectClient.Right, y - 1);
                gs.Graphics.DrawLine(pen, rectClient.Left, y + 1, rectClient.Right, y + 1);
            }

            gs.PopSmoothingMode();
            gs.PopCompositingMode();
		}

        private bool ScanGraph_Hittest(int x, int y)
        {
            return ClientRectangle.Contains(x, y);
        }

        /// <summary>
        /// Top of Placement when the drag began. Drag offsets are measured from it rather than
        /// added up step by step.
        /// </summary>
        private int yBeginDrag;

        private void ScanGraph_BeginDrag(Node hit)
        {
            yBeginDrag = Placement.Top;
        }

        private void ScanGraph_Drag(Point ptDelta, MouseState ms)
        {
            Rectangle rect = Placement;
            // Only the vertical offset is used. Left, width and height stay as they are.
            rect = new Rectangle(rect.Left, yBeginDrag + ptDelta.Y, Placement.Width, Placement.Height);
            bool inv = inverted;

            if (dragValidators != null)
            {
                // Validators may clamp or snap the rectangle and may change inv, which is written
                // back to the inverted field below.
                rect = dragValidators(rect, ref inv);
            }

            Placement = rect;
            inverted = inv;

            if (dragNotifyHandlers != null) dragNotifyHandlers();
        }

        private void ScanGraph_EndDrag(bool cancel)
        {
        }

	}
}
