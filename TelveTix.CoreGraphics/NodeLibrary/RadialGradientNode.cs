/*
 * Radial gradient described by a centre (cx, cy), a radius and a focal point (fx, fy), each
 * serialized as an XML attribute. The stops, transform, coordinate space and tiling come from
 * GradientNode. The parameterless constructor leaves every value at zero and lets the serializer
 * fill the values in afterwards.
 */
using System.Xml.Serialization;
using System.Drawing.Drawing2D;
using TelveTix.CorePrimitives;


namespace TelveTix.CoreGraphics.NodeLibrary
{
	public class RadialGradientNode : GradientNode
	{
		private float cx;
		private float cy;
		private float radius;
		private float fx;
		private float fy;

		public RadialGradientNode()
		{
		}

		public RadialGradientNode(string id, float cx, float cy, float radius, float fx, float fy)
		{
			// Id is inherited and names this gradient. The remaining arguments are stored exactly
			// as given.
			this.Id = id;
			this.cx = cx;
			this.cy = cy;
			this.radius = radius;
			this.fx = fx;
			this.fy = fy;
		}

		[XmlAttribute("cx")]
		public float Cx
		{
			get { return this.cx;}
			set {this.cx = value;}
		}
		
		[XmlAttribute("cy")]
		public float Cy
		{
			get { return this.cy;}
			set { this.cy = value;}
		}
		
		[XmlAttribute("radius")]
		public float Radius
		{
			get { return this.radius;}
			set { this.radius = value;}
		}
		
		[XmlAttribute("fx")]
		public float Fx
		{
			get { return this.fx;}
			set { this.fx = value;}
		}
		
		[XmlAttribute("fy")]
		public float Fy
		{
			get { return this.fy;}
			set { this.fy = value;}
		}
	}
}
