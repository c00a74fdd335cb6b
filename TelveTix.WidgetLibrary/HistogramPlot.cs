/*
 * Draws an image histogram as a plot: a light grey fill over the whole widget, and, when a
 * Histogram is set, a plot area inset by 6 pixels. If it has samples, the luma channel is drawn as
 * vertical bars and the red, green and blue channels as anti-aliased lines, all on a shared log
 * scale from GraphFunction. A frame is then drawn around the plot area. Each Push of compositing
 * or smoothing mode is matched by a Pop in the same draw pass.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using TelveTix.CorePrimitives;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.Layout;
using TelveTix.CoreGraphics.NodeLibrary;

using TelveTix.CoreUI;
using GraphicsState = TelveTix.CoreGraphics.GraphicsState;

namespace TelveTix.WidgetLibrary
{
	public class HistogramPlot : Widget
	{
		private Histogram histogram;

		public HistogramPlot()
		{
		    this.Draw += new Node.DrawHandler(HistogramPlot_Draw);
		}

		public Histogram Histogram	{ set { histogram = value; } }
		
		/// <summary>
		/// Draws one vertical line per pixel column, mapping the column to a bin by integer
		/// scaling; for example, 256 bins on a 200 pixel plot put column 100 on bin 128, so some
		/// bins are skipped or repeated.
		/// </summary>
		private void DrawChannelBar (GraphicsState gs, Rectangle rectPlot, int[] histogramChannel, double dMin, double dRange, Color color)
		{
			try {
				double dHeight = rectPlot.Height;

				using (Pen pen = new Pen(color)) {
					for (int px = 0; px < rectPlot.Width; px++) {
						int nHistogramChannelOffset = px * histogramChannel.Length / rectPlot.Width;

						// dRatio is 0 at the floor and 1 at the largest bin, and the line grows up
						// from the bottom edge by that share of the height.
						double dRatio = (GraphFunction(histogramChannel[nHistogramChannelOffset]) - dMin) / dRange;
						double bottom = rectPlot.Bottom - (dRatio * dHeight);
						gs.Graphics.DrawLine (pen, rectPlot.Left + px, (float) rectPlot.Bottom, rectPlot.Left + px, (float) bottom);
					}
				}
			}
			catch (Exception ex) {
				ex.ToString();
			}
		}

		/// <summary>
		/// Bins with fewer counts than the square root of the sample total are raised to it before
		/// the log, so sparse bins sit on the baseline. For 10000 samples the floor is 100, so ln
		/// 100 is about 4.6.
		/// </summary>
		private double GraphFunction (double dvalue)
		{
			double dMin = Math.Sqrt(histogram.Samples);

			if (dvalue < dMin)
				dvalue = dMin;
			
			return Math.Log (dvalue);
		}

		/// <summary>
		/// Joins one point per bin, with the bins spread evenly over the width; the first bin only
		/// sets the starting point, so N bins give N-1 segments.
		/// </summary>
		private void DrawChannelLine (GraphicsState gs, Rectangle rectPlot, int[] histogramChannel, double dMin, double dRange, Color color, float lineThickness)
		{
			double dHeight = rectPlot.Height;

			using (Pen pen = new Pen(color, lineThickness)) {
				double dxLast = 0.0, dyLast = 0.0;
				for (int nHistogramChannelOffset = 0; nHistogramChannelOffset < histogramChannel.Length; nHistogramChannelOffset++) {
					double dRatio = (GraphFunction(histogramChannel[nHistogramChannelOffset]) - dMin) / dRange;

					double x = rectPlot.Left + (double) nHistogramChannelOffset * rectPlot.Width / histogramChannel.Length;
					double y = rectPlot.Bottom - (dRatio * dHeight);
					
					if (nHistogramChannelOffset > 0)
						gs.Graphics.DrawLine(pen, (float) dxLast, (float) dyLast, (float) x, (float) y);

					dxLast = x;
					dyLast = y;
				}
			}
		}

		/// <summary>
		/// Outlines rect; a positive slop adds short tick lines that run outward by slop pixels
		/// from each corner, at three quarters of the color's alpha.
		/// </summary>
		private void DrawDraftedRectangle (GraphicsState gs, Rectangle rect, Color color, int slop)
		{
			using (Pen pen = new Pen(color)) {
				gs.Graphics.DrawRectangle (pen, rect);
			}

			if (slop > 0) {
				// The ticks start from the last pixel row and column that DrawRectangle covers, so
				// they meet the outline.
				rect.Width -= 1;
				rect.Height -= 1;

				using (Pen pen = new Pen (Color.FromArgb (color.A*3/4, color.R, color.G, color.B))) {
					gs.Graphics.DrawLine (pen, rect.Left, rect.Top, rect.Left - slop, rect.Top);
					gs.Graphics.DrawLine (pen, rect.Left, rect.Top, rect.Left, rect.Top - slop);
					gs.Graphics.DrawLine (pen, rect.Right, rect.Top, rect.Right + slop, rect.Top);
					gs.Graphics.DrawLine (pen, rect.Right, rect.Top, rect.Right, rect.Top - slop);
					gs.Graphics.DrawLine (pen, rect.Right, rect.Bottom, rect.Right + slop, rect.Bottom);
					gs.Graphics.DrawLine (pen, rect.Right, rect.Bottom, rect.Right, rect.Bottom + slop);
					gs.Graphics.DrawLine (pen, rect.Left, rect.Bottom, rect.Left - slop, rect.Bottom);
					gs.Graphics.DrawLine (pen, rect.Left, rect.Bottom, rect.Left, rect.Bottom + slop);
				}
			}
		}
		
		private void HistogramPlot_Draw (GraphicsState gs)
		{
			gs.PushCompositingMode (CompositingMode.SourceOver);

			int slop = 0;

			using (Brush brush = new SolidBrush (Color.FromArgb(90, 220, 220, 220))) {
				gs.Graphics.FillRectangle (brush, this.ClientRectangle);
			}

			if (histogram != null) {
				int margin = 6;

				Rectangle rectPlot = this.ClientRectangle;
				rectPlot.Inflate (-margin, -margin);
				
				if (histogram.Samples > 0) {
					gs.PushSmoothingMode (SmoothingMode.AntiAlias);
					
					// min is the log of the floor, so every channel shares one baseline. For 10000
					// samples and a largest bin of 5000, min is about 4.61 and range is about
					// 3.91, and a bin of 1000 plots at about 41% of the height.
					double min = GraphFunction (0.0);
					double range = GraphFunction (histogram.Max) - min;
					if (range <= 0)
						range = 1;	// no bin above the floor: every ratio is 0, on the baseline

					DrawChannelBar (gs, rectPlot, histogram.Luma, min, range, Color.FromArgb(130, 0, 0, 0));
					DrawChannelLine (gs, rectPlot, histogram.Red, min, range, Color.FromArgb(190, 255, 55, 55), 1.5f);
					DrawChannelLine (gs, rectPlot, histogram.Green, min, range, Color.FromArgb(190, 55, 255, 55), 1.5f);
					DrawChannelLine (gs, rectPlot, histogram.Blue, min, range, Color.FromArgb(190, 55, 55, 255), 1.5f);
					
					gs.PopSmoothingMode();
				}

				DrawDraftedRectangle (gs, rectPlot, Color.FromArgb(160, 255, 255, 255), slop);
			}

			gs.PopCompositingMode();
		}
	}
}
