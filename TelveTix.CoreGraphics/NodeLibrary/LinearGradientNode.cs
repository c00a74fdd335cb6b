/*
 * Holds the two endpoints of a linear gradient as floats written to XML as the attributes x1, y1,
 * x2 and y2. The defaults describe a horizontal line from (0,0) to (1,0).
 */
using System.Drawing.Drawing2D;
using System.Xml.Serialization;
using TelveTix.CoreGraphics.ParamLibrary;

namespace TelveTix.CoreGraphics.NodeLibrary
{
	public class LinearGradientNode : GradientNode
	{
		float x1 = 0f;
		[XmlAttribute("x1")]
		public float X1
		{
			get {return this.x1;}
			set {this.x1 = value;}
		}
		
		float y1 = 0f;
		[XmlAttribute("y1")]
		public float Y1
		{
			get {return this.y1;}
			set {this.y1 = value;}
		}
		
		float x2 = 1f;
		[XmlAttribute("x2")]
		public float X2
		{
			get {return this.x2;}
			set {this.x2 = value;}
		}
		
		float y2 = 0f;
		[XmlAttribute("y2")]
		public float Y2
		{
			get {return this.y2;}
			set {this.y2 = value;}
		}
		
		/// <summary>
		/// Scales x coordinates by scaleX and y by scaleY, for example scaleX 2 moves x2 from 1 to
		/// 2, and always returns Continue.
		/// </summary>
		public override ResizeResult ResizeNode (float scaleX, float scaleY)
		{
			this.x1 *= scaleX;
			this.x2 *= scaleX;
			this.y1 *= scaleY;
			this.y2 *= scaleY;
			return ResizeResult.Continue;
		}
		
		public LinearGradientNode()	{}

		/// <summary>
		/// Sets the node Id together with both endpoints.
		/// </summary>
		public LinearGradientNode(string id, float x1, float y1, float x2, float y2)
		{
			this.Id = id;
			this.x1 = x1;
			this.y1 = y1;
			this.x2 = x2;
			this.y2 = y2;
		}
	}
}
