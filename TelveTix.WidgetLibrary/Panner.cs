/*
 * Shows a movable selection rectangle over an optional background image. The selection is kept in
 * normalized coordinates, where 0..1 spans the widget, and GetScaledSelection and
 * GetScaledSelectionF map it onto any rectangle. A drag saves the selection at its start, moves a
 * copy within the unit square, and restores the saved one if the drag is cancelled. Every
 * assignment to Selection raises SelectionChanged. The hit test also records whether the pointer
 * is near the selection, and drawing uses that to brighten the border.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using TelveTix.CorePrimitives;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.NodeLibrary;
using TelveTix.CoreUI;
using GraphicsState = TelveTix.CoreGraphics.GraphicsState;

namespace TelveTix.WidgetLibrary
{
	public class Panner : Widget
	{
		private TelveTix.CoreGraphics.NodeLibrary.ImageNode imageNode = new TelveTix.CoreGraphics.NodeLibrary.ImageNode();

		/// <summary>
		/// X and Y are the top-left corner, and Width and Height are fractions of the widget; it
		/// starts as the whole area.
		/// </summary>
		private RectangleF rectfSelection;
		/// <summary>
		/// The selection at the start of a drag; each drag step is measured from it, and a cancel
		/// restores it.
		/// </summary>
		private RectangleF rectfSave;
		/// <summary>
		/// Set by each hit test and read when drawing.
		/// </summary>
		private bool hit;

		private SelectionChangeHandler event_SelectionChanged = null;
		public delegate void SelectionChangeHandler (Panner panner);
		
		public Panner()
		{
			rectfSelection = new RectangleF (0.0f, 0.0f, 1.0f, 1.0f);
			
			this.PostDraw += new Node.DrawHandler(Panner_Draw);

			this.BeginDrag += new BeginDragHandler (Panner_BeginDrag);
			this.EndDrag += new EndDragHandler (Panner_EndDrag);
			this.Drag += new DragHandler (Panner_Drag);
                        this.Hittest += new HittestHandler (Panner_Hittest);
			this.PlacementChanged += new PlacementChangeHandler (Panner_PlacementChanged);
			
			imageNode.Visible = true;
			imageNode.EnableSmartCache = true;
			imageNode.InterpolationMode = InterpolationMode.HighQualityBilinear;
			this.Add (imageNode);
		}

		public RectangleF Selection 
		{
			set
			{
				this.rectfSelection = value;

				// The event is raised on every assignment, even when the value doesn't change.
				if (this.event_SelectionChanged != null)
					this.event_SelectionChanged(this);
			}
			
			get { return rectfSelection; }
		}

		public Image BackgroundImage	{ set { imageNode.Image = value; } }

		public Rectangle GetScaledSelection (Rectangle rcScale, bool applyOffset)
		{
			int left = (applyOffset) ? rcScale.Left : 0;
			int top = (applyOffset) ? rcScale.Top : 0;
			
			// Adding 0.5 and truncating rounds non-negative values. For example, left 0.25 and
			// width 0.5 on a 200 pixel rectangle at x 10 give x 60 and width 100.
			return new Rectangle (
				(int)(left + (rectfSelection.Left * rcScale.Width) + 0.5f),
				(int)(top + (rectfSelection.Top * rcScale.Height) + 0.5f),
				(int)((rectfSelection.Width * rcScale.Width) + 0.5f),
				(int)((rectfSelection.Height * rcScale.Height) + 0.5f));
		}
		
		public RectangleF GetScaledSelectionF (Rectangle rcScale, bool applyOffset)
		{
			float left = (applyOffset) ? rcScale.Left : 0;
			float top = (applyOffset) ? rcScale.Top : 0;
			
			return new RectangleF (
				(left + (rectfSelection.Left * rcScale.Width)),
				(top + (rectfSelection.Top * rcScale.Height)),
				((rectfSelection.Width * rcScale.Width)),
				((rectfSelection.Height * rcScale.Height)));
		}
		
		public event SelectionChangeHandler SelectionChanged
		{
			add { event_SelectionChanged += value; }
			remove { event_SelectionChanged -= value; }
		}
		
		private void Panner_Draw (GraphicsState gs)
		{
			// Without an image, the whole area is tinted and the selection gets a second tint over
			// it. With an image, the selection is cut out of the clip, so only the area outside it
			// is dimmed.
			if (imageNode.Image == null) {
				// solid fill	
				gs.PushCompositingMode (System.Drawing.Drawing2D.CompositingMode.SourceOver);
				
				using (Brush brush = new SolidBrush(Color.FromArgb(128, 44, 44, 99))) {
					gs.Graphics.FillRectangle (brush, this.ClientRectangle);
				}
			
				using (Brush brush2 = new SolidBrush(Color.FromArgb(128, 99, 44, 44))) {
					gs.Graphics.FillRectangle (brush2, this.GetScaledSelection(this.ClientRectangle, true));
				}

				gs.PopCompositingMode();
			} else {
				// outside area only
				gs.PushCompositingMode (System.Drawing.Drawing2D.CompositingMode.SourceOver);
				gs.PushClipRegion();

				using (Region region = new Region(GetScaledSelectionF(this.ClientRectangle, true))) {
					gs.Graphics.ExcludeClip (region);
				}
				
				using (Brush brush = new SolidBrush(Color.FromArgb(110, 66, 66, 150))) {
					gs.Graphics.FillRectangle (brush, this.ClientRectangle);
				}

				gs.PopClipRegion();
				gs.PopCompositingMode();
			}
			
			// border
			Color color = hit 
				    ? Color.FromArgb(255, 255, 255, 255)
				    : Color.FromArgb(160, 255, 255, 255);

			using (Pen pen = new Pen (color)) {
				gs.Graphics.DrawRectangle (pen, this.GetScaledSelection(this.ClientRectangle, true));
			}
		}

		private void Panner_BeginDrag (Node hit)
		{
			rectfSave = rectfSelection;
		}

		private void Panner_EndDrag (bool cancel)
		{
			if (cancel)
				this.Selection = rectfSave;
		}

		private void Panner_Drag (Point ptDelta, Widget.MouseState ms)
		{
			// The pointer offset is turned into a fraction of the placement size and added to the
			// saved start, not the current selection, so ptDelta is treated as the offset since
			// the drag began.
			double dx = (double) ptDelta.X / this.Placement.Width;
			double dy = (double) ptDelta.Y / this.Placement.Height;

			// The clamp keeps the selection inside the widget. For example, with a width of 0.5
			// and a start x of 0.4, a 100 pixel drag on a 200 pixel widget gives 0.9, which
			// becomes 0.5.
			double left = Macro.bound (rectfSave.X + dx, 0, 1.0 - rectfSave.Width);
			double top = Macro.bound (rectfSave.Y + dy, 0, 1.0 - rectfSave.Height);

			this.Selection = new RectangleF ((float) left, (float) top, rectfSave.Width, rectfSave.Height);
		}

		private bool Panner_Hittest (int x, int y)
		{
			Rectangle rcSelection = this.GetScaledSelection(this.ClientRectangle, true);
			// The area that counts as a hit extends 4 pixels past the selection on each side, so
			// its edge is easier to grab.
			rcSelection.Inflate (4,4);

			return (hit = rcSelection.Contains (x, y));
		}

		private void Panner_PlacementChanged (Rectangle rect)
		{
			// The image is stretched to the widget's full placement size.
			imageNode.RectfDst = new RectangleF (
				0, 0, rect.Width, rect.Height);
		}
	}
}
