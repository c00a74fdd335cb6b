using System;
using System.Drawing;
using System.Globalization;
using System.Xml.Serialization;

namespace TelveTix.CoreGraphics
{
	/// <summary>
	/// A colour that serializes as an SVG style string: none, #RGB, #RRGGBB, #AARRGGBB, a colour name,
	/// or url(#id) naming a gradient node (drawn opaque black where the node is not found).
	/// It is written as #AARRGGBB, or url(#id).
	/// </summary>
	public class XmlColor
	{
		/// <summary>
		/// Transparent black, which reads as "none".
		/// </summary>
		private Color color = Color.FromArgb(0, 0, 0, 0);
		private string url = null;

		public XmlColor()
		{
		}

		/// <summary>
		/// A new colour from components in 0..255, not premultiplied.
		/// </summary>
		public static XmlColor FromArgb(int a, int r, int g, int b)
		{
			XmlColor xclr = new XmlColor();
			xclr.color = Color.FromArgb(a, r, g, b);
			return xclr;
		}

		[XmlIgnore]
		public Color Color { get { return color; } }

		/// <summary>
		/// Id of the node that paints with this colour, or null.
		/// </summary>
		[XmlIgnore]
		public string Url { get { return url; } }

		[XmlAttribute("value")]
		public string _colorstring
		{
			get
			{
				if (url != null)
				{
					return "url(#" + url + ")";
				}
				// Alpha comes first: opaque red is written as #FFFF0000.
				return "#" + color.ToArgb().ToString("X8", CultureInfo.InvariantCulture);
			}
			set
			{
				string text = (value == null) ? string.Empty : value.Trim();

				// Cleared first so a plain colour replaces an earlier url.
				url = null;

				if (text.StartsWith("url(", StringComparison.OrdinalIgnoreCase))
				{
					int close = text.IndexOf(')');
					// Takes the text up to ")" (or the end if ")" is missing) and drops a leading
					// "#". Black stands in until the node is looked up.
					url = text.Substring(4, (close < 0 ? text.Length : close) - 4).Trim().TrimStart('#');
					color = Color.Black;
				}
				else if (text.StartsWith("#"))
				{
					string hex = text.Substring(1);
					if (hex.Length == 3)
					{
						// Each digit is doubled: #F80 becomes #FF8800.
						hex = new string(new char[] { hex[0], hex[0], hex[1], hex[1], hex[2], hex[2] });
					}
					// Non-hex text throws FormatException here. Six digits get opaque alpha, and
					// lengths other than 3, 6 or 8 are rejected.
					int argb = int.Parse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
					if (hex.Length == 6)
					{
						argb |= unchecked((int)0xFF000000);
					}
					else if (hex.Length != 8)
					{
						throw new FormatException("bad colour: " + value);
					}
					color = Color.FromArgb(argb);
				}
				else if (text.Length == 0 || string.Compare(text, "none", StringComparison.OrdinalIgnoreCase) == 0)
				{
					color = Color.FromArgb(0, 0, 0, 0);
				}
				else
				{
					// Rebuilding from ToArgb drops the name, so the colour is always written back
					// as hex. An unknown name gives transparent black.
					color = Color.FromArgb(Color.FromName(text).ToArgb());
				}
			}
		}
	}
}
