/*
 * Pairs an optional width and height LayoutValue, serialized as nullable "width" and "height"
 * elements.
 */
using System.Xml;


namespace TelveTix.CoreGraphics.Layout {
	public class LayoutSize {

		private LayoutValue lvWidth = null;
		private LayoutValue lvHeight = null;

		public LayoutSize ()
		{
		}

		/// <summary>
		/// Creates both values in the same unit type.
		/// </summary>
		public LayoutSize (double width, double height, LayoutValue.UnitType type)
		{
			lvWidth = new LayoutValue (width, type);
			lvHeight = new LayoutValue (height, type);
		}

		[System.Xml.Serialization.XmlElement (ElementName="width", IsNullable=true)]
		public LayoutValue Width {
			get {
				return lvWidth;
			}
			set {
				lvWidth = value;
			}
		}			

		[System.Xml.Serialization.XmlElement (ElementName="height", IsNullable=true)]
		public LayoutValue Height {
			get {
				return lvHeight;
			}
			set {
				lvHeight = value;
			}
		}
	}
}
