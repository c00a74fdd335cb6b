/*
 * Draws a rectangle whose corners can each be rounded, cut by a diagonal line or left square. The
 * corner types and radii are stored as XML attributes. GetPath turns them into an outline that
 * runs clockwise from the top-left corner. RectangleNode_Draw, which the constructor hooks to the
 * Draw event, fills and strokes that outline, or a plain rectangle when no path is needed. The
 * geometry comes from the virtual RectangleF property, so a subclass that overrides it, such as
 * the canvas with its padding, changes what is drawn.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;

using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics.NodeLibrary
{
	/// <summary>
	/// Summary description for RectangleNode.
	/// </summary>
	public class RectangleNode : ShapeNode
	{
		/// <summary>
		/// The default constructor.
		/// </summary>
		public RectangleNode()
		{
			Draw += new DrawHandler(RectangleNode_Draw);
			// With false, ShapeNode.ResizeNode scales the rectangle's position and size by the
			// factors directly instead of handing the resize to the base node.
			ProportionalResizing = false;
		}


        /// <summary>
        /// undefined is the zero value and means the corner takes DefaultCorner when the path is
        /// built.
        /// </summary>
        public enum CornerType
        {
            undefined = 0,
            square = 1,
            round = 2,
            line = 3
        }


        [XmlAttribute("default")]
        public CornerType DefaultCorner
        {
            get
            {
                return defaultCorner;
            }
            set
            {
                defaultCorner = value;
            }
        }

        [XmlAttribute("topleft")]
        public CornerType TopLeftCorner
        {
            get
            {
                return topleft;
            }
            set
            {
                topleft = value;
            }
        }
        [XmlAttribute("topright")]
        public CornerType TopRightCorner
        {
            get
            {
                return topright;
            }
            set
            {
                topright = value;
            }
        }
        [XmlAttribute("bottomleft")]
        public CornerType BottomLeftCorner
        {
            get
            {
                return bottomleft;
            }
            set
            {
                bottomleft = value;
            }
        }
        [XmlAttribute("bottomright")]
        public CornerType BottomRightCorner
        {
            get
            {
                return bottomright;
            }
            set
            {
                bottomright = value;
            }
        }
        
        /// <summary>
        /// Radius of the corner ellipse. GetPath caps it at half the rectangle width, and drawing
        /// uses the path only when both radii are above zero.
        /// </summary>
        [XmlAttribute("xradius")]
        public float XRadius
        {
            get
            {
                return xradius;
            }
            set
            {
                xradius = value;
            }
        }
        [XmlAttribute("yradius")]
        public float YRadius
        {
            get
            {
                return yradius;
            }
            set
            {
                yradius = value;
            }
        }

		private float xradius;
		private float yradius;

		private CornerType topleft = CornerType.undefined, topright = CornerType.undefined;
		private CornerType bottomleft = CornerType.undefined, bottomright = CornerType.undefined;
        /// <summary>
        /// Fallback for corners left undefined, so an untouched rectangle with both radii set gets
        /// four round corners.
        /// </summary>
        private CornerType defaultCorner = CornerType.round;


		/// <summary>
		/// Builds the outline of this rectangle, honouring the corner types and radii.
		/// </summary>
		public GraphicsPath GetPath(bool closeFigure)
		{
			GraphicsPath gp = new GraphicsPath(FillMode.Winding);
			RectangleF rect = RectangleF;
			
			// The cap keeps opposite corners from overlapping. For a 40 by 20 rectangle with both
			// radii 30, xr becomes 20 and yr becomes 10.
			float xr = Macro.min(xradius, rect.Width / 2);
			float yr = Macro.min(yradius, rect.Height / 2);
			
			// AddArc takes the bounding box of the whole ellipse, hence double the radii. With the
			// numbers above, each arc box is 40 by 20, the full rectangle.
			float axr = xr * 2;
			float ayr = yr * 2;
			
			// If DefaultCorner is itself undefined, no switch case matches and that corner adds
			// nothing, so the two neighbouring edge lines are joined directly.
			CornerType topleft = this.topleft == CornerType.undefined ? defaultCorner : this.topleft;
			CornerType topright = this.topright == CornerType.undefined ? defaultCorner : this.topright;
			CornerType bottomleft = this.bottomleft == CornerType.undefined ? defaultCorner : this.bottomleft;
			CornerType bottomright = this.bottomright == CornerType.undefined ? defaultCorner : this.bottomright;
			
			
            // TOP LEFT
			switch (topleft) 
			{
				case (CornerType.round):
					// Angles grow clockwise in screen coordinates, from 180 at the left to 270 at
					// the top, so the arc ends where the top edge begins.
					gp.AddArc(rect.Left, rect.Top, axr, ayr, 180, 90);
					break;
				case (CornerType.line): 
                    gp.AddLine(rect.Left, rect.Top + yr, rect.Left + xr, rect.Top);
					break;

				case (CornerType.square): 
                    // A square corner adds one side of the corner; the figure then joins its end
                    // point to the start of the next edge line.
                    gp.AddLine(rect.Left, rect.Top + yr, rect.Left, rect.Top);
					break;
			}
			gp.AddLine(rect.Left + xr, rect.Top, rect.Right - xr, rect.Top);

			
			// TOP RIGHT
			switch (topright) 
			{
				case (CornerType.round):
					gp.AddArc(rect.Right - axr, rect.Top, axr, ayr, 270, 90);
					break;
				case (CornerType.line): 
                    gp.AddLine(rect.Right - xr, rect.Top, rect.Right, rect.Top + yr);
					break;
				case (CornerType.square): 
                    gp.AddLine(rect.Right - xr, rect.Top, rect.Right, rect.Top);
					break;
			}
			gp.AddLine(rect.Right, rect.Top + yr, rect.Right, rect.Bottom - yr);

			
			
			// BOTTOM RIGHT
			switch (bottomright) 
			{
				case (CornerType.round):
					gp.AddArc(rect.Right - axr, rect.Bottom - ayr, axr, ayr, 0, 90);
					break;
				case (CornerType.line):
                    gp.AddLine(rect.Right, rect.Bottom - yr, rect.Right - xr, rect.Bottom);
					break;
				case (CornerType.square):
                    gp.AddLine(rect.Right, rect.Bottom - yr, rect.Right, rect.Bottom);
					break;
			}
			gp.AddLine(rect.Right - xr, rect.Bottom, rect.Left + xr, rect.Bottom);

			
			// BOTTOM LEFT
			switch (bottomleft) 
			{
				case (CornerType.round):
					gp.AddArc(rect.Left, rect.Bottom - ayr, axr, ayr, 90, 90);
					break;
				case (CornerType.line): 
                    gp.AddLine(rect.Left + xr, rect.Bottom, rect.Left, rect.Bottom - yr);
					break;
				case (CornerType.square): 
                    gp.AddLine(rect.Left + xr, rect.Bottom, rect.Left, rect.Bottom);
					break;
			}
			gp.AddLine(rect.Left, rect.Bottom - yr, rect.Left, rect.Top + yr);

			// Callers that append further segments can pass false to leave the figure open.
			if (closeFigure) {
				gp.CloseFigure();
			}

			return gp;
		}



		/// <summary>
		/// This function is called automatically when the node is rendered. We override this
		/// function to provide our specific implementation.
		/// </summary>
		protected void RectangleNode_Draw(GraphicsState gs) 
		{
			GraphicsPath gp = null;

			try 
			{
				// Corner types take effect only when both radii are positive; otherwise the plain
				// rectangle is filled and stroked.
				if (xradius > 0 && yradius > 0) {
					gp = GetPath(true);
				}

				using (Brush brush = Style.CreateFillBrush(this)) 
				{
					// A null brush or pen from the style skips the fill or the stroke
					// respectively.
					if (brush != null) 
					{
						if (gp != null) {
							gs.Graphics.FillPath(brush, gp);
						} else {
							gs.Graphics.FillRectangle(brush, RectangleF);
						}
					}
				}
			
				using (Pen pen = Style.CreateStroke(this)) 
				{
					if (pen != null) {
						if (gp != null) {
							gs.Graphics.DrawPath(pen, gp);
						} else {
							gs.Graphics.DrawRectangle(pen, RectangleF.Left, RectangleF.Top, RectangleF.Width, RectangleF.Height);
						}
					}
				}
			}
			catch (Exception e) 
			{
				throw e;
			}
			finally 
			{
				// The path is disposed here whether drawing succeeded or threw.
				if (gp != null) {
					gp.Dispose();
				}
			}
		}
	}
}
