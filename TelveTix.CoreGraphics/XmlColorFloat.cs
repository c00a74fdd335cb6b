using System;
using System.ComponentModel;
using System.Globalization;
using TelveTix.CorePrimitives;
using System.Drawing;

namespace TelveTix.CoreGraphics
{
	/// <summary>
	/// A colour with float components, 0..1 for full scale, not premultiplied.
	/// </summary>
	[TypeConverter(typeof(XmlColorFloat.Converter))]
	public struct XmlColorFloat
	{
		public float Alpha;
		public float Red;
		public float Green;
		public float Blue;

		/// <summary>
		/// Components in 0..255.
		/// </summary>
		public static XmlColorFloat FromArgb(int a, int r, int g, int b)
		{
			// 255 maps to 1.0 and 0 maps to 0.0.
			return FromArgb(a / 255.0f, r / 255.0f, g / 255.0f, b / 255.0f);
		}

		/// <summary>
		/// Components in 0..1, kept as given.
		/// </summary>
		public static XmlColorFloat FromArgb(float a, float r, float g, float b)
		{
			XmlColorFloat color;
			color.Alpha = a;
			color.Red = r;
			color.Green = g;
			color.Blue = b;
			return color;
		}

		public Color Color
		{
			get { return Color.FromArgb(ToByte(Alpha), ToByte(Red), ToByte(Green), ToByte(Blue)); }
		}

		private static int ToByte(float value)
		{
			// Rounds to nearest with Math.Round, so 0.5 gives 128. Values outside 0..1 clamp, so
			// 1.2 gives 255.
			return (int)Macro.bound(Math.Round(value * 255.0), 0.0, 255.0);
		}

		/// <summary>
		/// The colour as #AARRGGBB, as XmlColor writes it.
		/// </summary>
		public override string ToString()
		{
			// Goes through bytes, so components are quantised to 1/255 on output.
			Color c = Color;
			return XmlColor.FromArgb(c.A, c.R, c.G, c.B)._colorstring;
		}

		/// <summary>
		/// Reads the colour from any text XmlColor reads; writes it with ToString.
		/// </summary>
		public class Converter : TypeConverter
		{
			public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
			{
				return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
			}

			/// <summary>
			/// A url(...) value reads as opaque black and an unknown name as transparent. Malformed
			/// hex throws FormatException.
			/// </summary>
			public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
			{
				if (!(value is string))
					return base.ConvertFrom(context, culture, value);

				XmlColor color = new XmlColor();
				color._colorstring = (string)value;
				Color c = color.Color;
				return FromArgb(c.A, c.R, c.G, c.B);
			}
		}

		/// <summary>
		/// The operators never clamp, so intermediate results such as a Gradient difference can
		/// fall outside 0..1.
		/// </summary>
		public static XmlColorFloat operator +(XmlColorFloat x, XmlColorFloat y)
		{
			return FromArgb(x.Alpha + y.Alpha, x.Red + y.Red, x.Green + y.Green, x.Blue + y.Blue);
		}

		public static XmlColorFloat operator -(XmlColorFloat x, XmlColorFloat y)
		{
			return FromArgb(x.Alpha - y.Alpha, x.Red - y.Red, x.Green - y.Green, x.Blue - y.Blue);
		}

		public static XmlColorFloat operator *(XmlColorFloat x, double k)
		{
			return FromArgb((float)(x.Alpha * k), (float)(x.Red * k), (float)(x.Green * k), (float)(x.Blue * k));
		}
	}
}
