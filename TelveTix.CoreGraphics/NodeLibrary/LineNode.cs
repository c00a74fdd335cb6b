/*
 * Node that draws a straight line from Start to End. The pen takes the style's fill colour and
 * LineThickness, and the points, thickness and style are serialised as XML elements and
 * attributes.
 */
using System.Drawing;
using System.Xml;
using System.Xml.Serialization;
using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics.NodeLibrary {
	public class LineNode : Node {
		private PointF ptStart, ptEnd;
    private float lineThickness = 1;
    /// <summary>
    /// Created up front so LineNode_Draw can read style.Fill even when none was deserialised.
    /// </summary>
    private ShapeNodeStyle style = new ShapeNodeStyle();

    public LineNode() {
      this.Draw += new DrawHandler(LineNode_Draw);
    }

    [XmlElement("style")]
    public ShapeNodeStyle Style {
      get { return style; }
      set { style = value; }
    }

    [XmlAttribute("line-thickness")]
    public float LineThickness {
      get { return lineThickness; }
      set { lineThickness = value; }
    }

		[XmlElement("start")]
		public PointF Start {
			get { return ptStart; }
			set { ptStart = value; }
		}

		[XmlElement("end")]
		public PointF End {
			get { return ptEnd; }
			set { ptEnd = value; }
		}

    private void LineNode_Draw(GraphicsState gs) {
      // The style's fill colour, not a stroke setting, sets the line colour; the pen is disposed
      // after each draw.
      using (Pen p = new Pen(style.Fill.Color, lineThickness)) {
        gs.Graphics.DrawLine(p, ptStart, ptEnd);
      }
    }

  }
}
