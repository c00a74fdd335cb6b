/*
 * Shared data for gradient nodes, serialized as XML attributes and elements. It holds the colour
 * stops, a gradient transform, a coordinate space that starts as the normalized bounding box, and
 * a tile method that starts as Hold. No drawing logic is in this class.
 */
using System.Collections;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;
using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics.NodeLibrary
{
	public class GradientNode : Node
	{
        Node.CoordinateSpace coordspace = Node.CoordinateSpace.NormalizedBoundingBox;
		private Matrix2D mtxGradient = new Matrix2D();
		
		public GradientNode()
		{
		}

        [XmlAttribute("coordinateSpace")]
        public Node.CoordinateSpace CoordinateSpaceUnits
        {
            get { return this.coordspace; }
            set { this.coordspace = value; }
        }

		[XmlElement("gradientTransform")]
		public Matrix2D GradientTransform
		{
			get { return this.mtxGradient; }
			set { this.mtxGradient = value; }
		}
		
		public enum TileMethodEnum {Repeat, Hold, Reflect};
		TileMethodEnum tileMethod = TileMethodEnum.Hold;
		
		ArrayList stops = new ArrayList();

		/// <summary>
		/// The list is untyped. The attribute tells the XML serializer that each gradientStop
		/// element is a GradientStop, so items of other types do not fit that mapping.
		/// </summary>
		[XmlElement("gradientStop", typeof(GradientStop))]
		public ArrayList Stops
		{
			get { return this.stops; }
			set { this.stops = value; }
		}

		[XmlAttribute("tileMethod")]
		public TileMethodEnum TileMethod
		{
			get { return this.tileMethod; }
			set { this.tileMethod = value; }
		}
	}
}
