/*
 * Draws an ellipse filling the node's rectangle. The fill is painted before the stroke so the
 * outline sits on top, and either step is skipped when the style returns no brush or pen.
 */
using System.Drawing;
using System.Xml.Serialization;
using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics.NodeLibrary {
	/// <summary>
	/// EllipseNode draws a filled and stroked ellipse
	/// </summary>
	public class EllipseNode : ShapeNode {
		public EllipseNode() {
			this.Draw += new DrawHandler(EllipseNode_Draw);
		}

		private void EllipseNode_Draw(GraphicsState gs) {
			using (Brush b = Style.CreateFillBrush(this)) {
				if (b != null) {
					gs.Graphics.FillEllipse(b, RectangleF);
				}
			}
			using (Pen p = Style.CreateStroke(this)) {
				if (p != null) {
          gs.Graphics.DrawEllipse(p, RectangleF);
				}
			}
    }
	}
}
