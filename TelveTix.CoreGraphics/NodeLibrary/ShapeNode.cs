using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;

namespace TelveTix.CoreGraphics.NodeLibrary
{

	/// <summary>
	/// A node whose geometry is a single rectangle, which also serves for hit testing and bounds.
	/// </summary>
	public class ShapeNode : Node
	{
		/// <summary>
		/// Default constructor.
		/// </summary>
		public ShapeNode()
		{

		}


		/// <summary>
		/// The node style determines how the node is eventually rendered.
		/// </summary>
		[XmlElement("style")]
		public ShapeNodeStyle Style { get { return style; } set { style = value; } }
		
		/// <summary>
		/// The rectangle of this node.
		/// </summary>
		[XmlElement("rect")] 
		public virtual RectangleF RectangleF { get { return rectf; } set { rectf = value; } }
		

		/// <summary>
		/// If true, resizing is left to the base node.
		/// If false, the rectangle of this node is scaled directly.
		/// </summary>
		[XmlAttribute("proportionalresizing")] 
		public bool ProportionalResizing { get { return proportionalResizing; } set { proportionalResizing = value; } }


		// Internals ................................................................

		
		/// <summary>
		/// The collection of properties that determine the visual appearance of this node.
		/// </summary>
		private ShapeNodeStyle style = new ShapeNodeStyle();
		
		/// <summary>
		/// Contains the rectangle of this node.
		/// </summary>
		private RectangleF rectf = new RectangleF(0,0,0,0);
		

		/// <summary>
		/// Set to true or false to determine whether to resize this node in a proportional
		/// manner. Default is true.
		/// </summary>
		private bool proportionalResizing = true;

		/// <summary>
		/// The bounding box of this node.
		/// </summary>
		public override RectangleF BoundingBox
		{
			get 
			{
				// The bounding box is the rectangle itself.
				return RectangleF;
			}
		}

		/// <summary>
		/// Determines whether the specified point is within the rectangle of this node.
		/// </summary>
		public override bool Contains(float x, float y)
		{
			// Hit testing uses the plain rectangle, so the cut-off corners of rounded or bevelled
			// subclasses still count as inside. The right and bottom edges are outside.
			return RectangleF.Contains(x, y);
		}


		/// <summary>
		/// Called by a parent object to resize this node. Shape node conditionally calls base.
		/// </summary>
		/// <param name="scaleX">Horizontal scale factor.</param>
		/// <param name="scaleY">Vertical scale factor.</param>
		public override ResizeResult ResizeNode(float scaleX, float scaleY)
		{
			if (ProportionalResizing == true)
				return base.ResizeNode (scaleX, scaleY);
		    
			// Position scales along with size, relative to the origin. Example: (10, 20, 30, 40)
			// scaled by 2 and 0.5 gives (20, 10, 60, 20).
			RectangleF = new RectangleF(RectangleF.Left * scaleX, RectangleF.Top * scaleY, RectangleF.Width * scaleX, RectangleF.Height * scaleY);
			return ResizeResult.Continue;
		}
	}
}
