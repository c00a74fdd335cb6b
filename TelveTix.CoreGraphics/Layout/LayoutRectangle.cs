/*
 * Describes a box through optional top, bottom, left, right, width and height LayoutValues, which
 * serialise as XML elements, and resolves it to a pixel rectangle on a canvas. GetRectangle
 * converts each defined value to pixels against the canvas width or height. A pair of opposite
 * edges overrides the size, a missing edge is filled in from the other edge and the size, and the
 * box is centred on any axis where no edge is given. Unset values stay null.
 */
using System;
using System.Drawing;
using System.Xml.Serialization;

namespace TelveTix.CoreGraphics.Layout
{
	/// <summary>
	/// Summary description for LayoutRectangle.
	/// </summary>
	public class LayoutRectangle
	{
		public enum Preset
		{
			Full
		}

		#region Construction...
		public LayoutRectangle()
		{}

		public LayoutRectangle(Preset preset)
		{
			applyPreset(preset);
		}

		/// <summary>
		/// The Full preset, with pixel offsets added to width and height.
		/// </summary>
		public LayoutRectangle(Preset preset, double xepsilon, double yepsilon)
		{
			applyPreset(preset);
			this.width.Offset = xepsilon;
			this.width.OffsetType = LayoutValue.UnitType.Pixel;
			this.height.Offset = yepsilon;
			this.height.OffsetType = LayoutValue.UnitType.Pixel;
		}

		/// <summary>
		/// Only Full is handled: it sets width and height to 100 percent and leaves all edges null.
		/// </summary>
		void applyPreset(Preset preset)
		{
			switch (preset)
			{
				case Preset.Full:
			        this.width = new LayoutValue(1.0, LayoutValue.UnitType.Percent);
			        this.height = new LayoutValue(1.0, LayoutValue.UnitType.Percent);
			        break;
			}
		}
		#endregion

		#region Attributes...
		[XmlElementAttribute("top")]
		public LayoutValue Top
		{
			get	{ return this.top;	}
			set	{ this.top = value;	}
		}

		[XmlElementAttribute("bottom")]
		public LayoutValue Bottom
		{
			get	{ return this.bottom;	}
			set	{ this.bottom = value;	}
		}

		[XmlElementAttribute("left")]
		public LayoutValue Left
		{
			get	{ return this.left;	}
			set	{ this.left = value;	}
		}

		[XmlElementAttribute("right")]
		public LayoutValue Right
		{
			get	{ return this.right;	}
			set	{ this.right = value;	}
		}

		[XmlElementAttribute("width")]
		public LayoutValue Width
		{
			get	{ return this.width;	}
			set	{ this.width = value;	}
		}

		[XmlElementAttribute("height")]
		public LayoutValue Height
		{
			get	{ return this.height;	}
			set	{ this.height = value;	}
		}
		
		[XmlIgnore]
		public bool HasDefinedPosition
		{
		    get
		    {
		        return this.left != null || this.right != null || this.top != null || this.bottom != null;
		    }
		}
		#endregion
		
		#region Methods...
		/// <summary>
		/// Returns undefinedValue when no width is set, or when a percentage width would be taken
		/// of an infinite or NaN reference. Otherwise it returns the width in pixels.
		/// </summary>
		public double GetWidth(double em, double referenceWidth, double undefinedValue)
		{
		    if (this.Width != null)
		    {
				if ((double.IsInfinity(referenceWidth) || double.IsNaN(referenceWidth)) && (this.Width.Type == LayoutValue.UnitType.Percent))
				{
					return undefinedValue;
				}
		        return this.Width.GetValue(LayoutValue.UnitType.Pixel, em, referenceWidth);
		    }
		    return undefinedValue;
		}

		/// <summary>
		/// Same rules as GetWidth, applied to the height and the reference height.
		/// </summary>
		public double GetHeight(double em, double referenceHeight, double undefinedValue)
		{
		    if (this.Height != null)
		    {
				if ((double.IsInfinity(referenceHeight) || double.IsNaN(referenceHeight)) && (this.Height.Type == LayoutValue.UnitType.Percent))
				{
					return undefinedValue;
				}
		        return this.Height.GetValue(LayoutValue.UnitType.Pixel, em, referenceHeight);
		    }
		    return undefinedValue;
		}

		public RectangleF GetRectangle(double em, double canvasWidth, double canvasHeight, SizeF contentSize)
		{
			LayoutValue.UnitType pixel = LayoutValue.UnitType.Pixel;
			bool hasDefinedTop = this.top != null;
			bool hasDefinedRight = this.right != null;
			bool hasDefinedBottom = this.bottom != null;
			bool hasDefinedLeft = this.left != null;
			
			// Edges are coordinates from the canvas's top-left corner, not margins. Right is the x
			// of the right edge, which is why width = right - left.
			double top = hasDefinedTop ? this.top.GetValue(pixel, em, canvasHeight) : 0.0;
			double right = hasDefinedRight ? this.right.GetValue(pixel, em, canvasWidth) : 0.0;
			double bottom = hasDefinedBottom ? this.bottom.GetValue(pixel, em, canvasHeight) : 0.0;
			double left = hasDefinedLeft ? this.left.GetValue(pixel, em, canvasWidth) : 0.0;
			// The content size is the fallback size. An explicit width or height overrides it, and
			// a pair of opposite edges overrides both.
			double height = contentSize.Height;
			double width = contentSize.Width;
			
			if (this.height != null)
			{
				height = this.height.GetValue(pixel, em, canvasHeight);
			}
			if (this.width != null)
			{
				width = this.width.GetValue(pixel, em, canvasWidth);
			}
			if (hasDefinedTop && hasDefinedBottom)
			{
				height = bottom - top;
			}
			if (hasDefinedLeft && hasDefinedRight)
			{
				width = right - left;
			}
			// For example, on an 800×600 canvas with only left = 100 px set and content of 200×50:
			// width is 200, top is (600 - 50)/2 = 275, and the result is (100, 275, 200, 50).
			if (!hasDefinedLeft)
			{
				left = hasDefinedRight ? (right - width) : ((canvasWidth - width) / 2.0);
			}
			if (!hasDefinedRight)
			{
				right = hasDefinedLeft ? (left + width) : ((canvasWidth - width) / 2.0);
			}
			if (!hasDefinedTop)
			{
				top = hasDefinedBottom ? (bottom - height) : ((canvasHeight - height) / 2.0);
			}
			if (!hasDefinedBottom)
			{
				bottom = hasDefinedTop ? (top + height) : ((canvasHeight - height) / 2.0);
			}

			// Only left, top, width and height make up the result.
			return new RectangleF((float)left, (float)top, (float)width, (float)height);
		}
		#endregion
		
		#region Data...
		LayoutValue	top;
		LayoutValue	left;
		LayoutValue	bottom;
		LayoutValue	right;
		LayoutValue	width;
		LayoutValue	height;
		#endregion
	}
}
