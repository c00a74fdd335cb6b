using System.Xml.Serialization;

namespace TelveTix.CoreGraphics.Layout
{
	/// <summary>
	/// A layout frame is a four-way border which can be applied to things.  It can be
	/// directly assigned by client code, or used by higher level classes.
	/// </summary>
	public class LayoutFrame
	{
		/// <summary>
		/// Leaves all four sides null. XmlSerializer needs a parameterless constructor.
		/// </summary>
		public LayoutFrame()
		{
		}

		/// <summary>
		/// Arguments run clockwise from the top, and all four sides share one unit type.
		/// </summary>
		public LayoutFrame(double top, double right, double bottom, double left, LayoutValue.UnitType type)
		{
			Top = new LayoutValue(top, type);
			Right = new LayoutValue(right, type);
			Bottom = new LayoutValue(bottom, type);
			Left = new LayoutValue(left, type);
		}

		/// <summary>
		/// IsNullable writes a null side as an explicit nil element instead of leaving it out.
		/// </summary>
		[XmlElement(ElementName="top", IsNullable=true)]
		public LayoutValue Top { get { return top; } set { top = value; } }
		
		[XmlElement(ElementName="right", IsNullable=true)]
		public LayoutValue Right { get { return right; } set { right = value; } }
		
		[XmlElement(ElementName="bottom", IsNullable=true)]
		public LayoutValue Bottom { get { return bottom; } set { bottom = value; } }
		
		[XmlElement(ElementName="left", IsNullable=true)]
		public LayoutValue Left { get { return left; } set { left = value; } }

		LayoutValue top;
		LayoutValue right;
		LayoutValue bottom;
		LayoutValue left;
	}
}
