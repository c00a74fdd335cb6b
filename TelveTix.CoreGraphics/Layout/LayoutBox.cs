/*
 * Describes a box for layout: a content rectangle, optional min and max sizes, margin, border and
 * padding frames, and flags. It resolves those frames into pixel CookedMargins and can shift the
 * content rectangle's origin by them.
 */
using System.Drawing;
using System.Xml;

using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics.Layout {
	public class LayoutBox {
		public enum MarginType { Margin, Border, Padding };

		public LayoutBox ()
		{
		}

		[System.Xml.Serialization.XmlElement (ElementName = "content", IsNullable = true)]
		public LayoutRectangle ContentRectangle {
			get {
				return contentRectangle;
			}
			
			set {
				if (value != null) {
					if (value.Width != null) {
						double dp = value.Width.Value;
					}
				}

				contentRectangle = value;
			}
		}

		/// <summary>
		/// True only when a content rectangle exists and that rectangle reports a defined position.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public bool IsExplicitlyPositioned {
			get {
				return ContentRectangle != null && ContentRectangle.HasDefinedPosition;
			}
		}

		[System.Xml.Serialization.XmlAttribute ("inlined")]
		public bool Inlined {
			get {
				return inlined;
			}

			set {
				inlined = value;
			}
		}

		[System.Xml.Serialization.XmlAttribute ("scaleonly")]
		public bool ScaleOnly {
			get {
				return scaleOnly;
			}

			set {
				scaleOnly = value;
			}
		}

		/// <summary>
		/// Min, Max, Border and Overlay carry XmlIgnore, so they can only be set in code and do not
		/// round-trip through XML.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public LayoutSize Min {
			get {
				return min;
			}

			set {
				min = value;
			}
		}

		[System.Xml.Serialization.XmlIgnore]
		public LayoutSize Max {
			get { 
				return max;
			}

			set {
				max = value;
			}
		}

		/// <summary>
		/// Padding and margin are written as nullable "padding" and "margin" elements.
		/// </summary>
		[System.Xml.Serialization.XmlElement (ElementName = "padding", IsNullable = true)]
		public LayoutFrame Padding {
			get {
				return padding;
			}

			set {
				padding = value;
			}
		}

		/// <summary>
		/// Border of the object.
		/// </summary>

		[System.Xml.Serialization.XmlIgnore]
		public LayoutFrame Border {
			get {
				return border;
			}

			set {
				border = value;
			}
		}

		[System.Xml.Serialization.XmlElement (ElementName = "margin", IsNullable = true)]
		public LayoutFrame Margin {
			get {
				return margin;
			}

			set {
				margin = value;
			}
		}

	        [System.Xml.Serialization.XmlIgnore]
	        public bool Overlay {
		        get {
			        return overlay;
		        }

		        set {
			        overlay = value;
		        }
	        }

		/// <summary>
		/// Construct a cooked margin by only refering to one
		/// set of LayoutValues (specified in the frame variable).
		/// </summary>
		
		private static CookedMargin getCookedMargin (LayoutFrame frame, LayoutValue.UnitType unit, double em, double width, double height, bool zeroMin)
		{
			// A side whose LayoutValue is null stays at 0.
			CookedMargin result = new CookedMargin ();

			if (frame.Left != null) {
				// Left and Right are resolved against width, while Top and Bottom are resolved
				// against height.
				result.Left = (float)(frame.Left.GetValue (unit, em, width));
				// With zeroMin set, a negative result such as -3 is clamped to 0.
				if (zeroMin)
					result.Left = Macro.max (result.Left, 0.0f);
			}

			if (frame.Right != null) {
				result.Right = (float)(frame.Right.GetValue (unit, em, width));
				if (zeroMin)
					result.Right = Macro.max (result.Right, 0.0f);
			}

			if (frame.Top != null) {
				result.Top = (float)(frame.Top.GetValue (unit, em, height));
				if (zeroMin)
					result.Top = Macro.max (result.Top, 0.0f);
			}

			if (frame.Bottom != null) {
				result.Bottom = (float)(frame.Bottom.GetValue (unit, em, height));
				if (zeroMin)
					result.Bottom = Macro.max (result.Bottom, 0.0f);
			}

			return result;
		}

		/// <summary>
		/// Margins keep negative values, while border and padding are clamped at zero. A missing
		/// frame, or an unhandled type, yields an all-zero margin.
		/// </summary>
		public CookedMargin GetCookedMargin (LayoutValue.UnitType unit, double em,
		                                     double width, double height, MarginType type)
		{
			CookedMargin result = new CookedMargin ();

			switch (type) {
			case MarginType.Margin:
				if (Margin != null)
					result = getCookedMargin (Margin, unit, em, width, height, false);
				break;

			case MarginType.Border:
			case MarginType.Padding:
				// Border and Padding share one case, and the type test picks which frame is
				// resolved.
				if (type == MarginType.Padding && Padding != null)
					result = getCookedMargin (Padding, unit, em, width, height, true);
				else if (type == MarginType.Border && Border != null)
					result = getCookedMargin (Border, unit, em, width, height, true);
				break;
			}

			return result;
		}
		
		/// <summary>
		/// Resolves the content rectangle against em, width and height, falling back to
		/// defaultSize.
		/// </summary>
		public RectangleF GetContentRectangle (double em, double width, double height, SizeF defaultSize, bool includeMarginAdjustments)
		{
		        if (ContentRectangle != null) {
			        RectangleF result = ContentRectangle.GetRectangle (em, width, height, defaultSize);

			        // Only the top-left corner moves and the size is left unchanged. For example,
			        // Left 10 with margin 5, padding 2 and border 1 becomes 18. All three frames
			        // are resolved in pixels.
			        if (includeMarginAdjustments) {
				        CookedMargin padding, border, margin;
				        margin = GetCookedMargin (LayoutValue.UnitType.Pixel, em, width, height, MarginType.Margin);
				        border = GetCookedMargin (LayoutValue.UnitType.Pixel, em, width, height, MarginType.Border);
				        padding = GetCookedMargin (LayoutValue.UnitType.Pixel, em, width, height, MarginType.Padding);

				        double topLeftX, topLeftY;
				        topLeftX = result.Left;
				        topLeftY = result.Top;

				        topLeftX += margin.Left;
				        topLeftY += margin.Top;

				        topLeftX += padding.Left;
				        topLeftY += padding.Top;

				        topLeftX += border.Left;
				        topLeftY += border.Top;

				        result.Location = new PointF ((float)topLeftX, (float)topLeftY);
			        }

			        return result;
		        } else {
			        // A box with no content rectangle yields an empty rectangle at the origin.
			        return new RectangleF (0f, 0f, 0f, 0f);
                        }
                }

		private LayoutRectangle contentRectangle = null;

		private LayoutSize min = null;
		private LayoutSize max = null;

		private LayoutFrame padding = null;
		private LayoutFrame border = null;
		private LayoutFrame margin = null;

		private bool inlined = false;
		private bool scaleOnly = false;
		private bool overlay = false;
	}

}
