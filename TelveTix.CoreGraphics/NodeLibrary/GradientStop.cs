/*
 * Holds one colour stop of a gradient, an offset and a colour. Both are written as XML attributes,
 * with the colour going through XmlColor's string form, and the colour starts as transparent
 * black.
 */
using System.Xml.Serialization;

namespace TelveTix.CoreGraphics.NodeLibrary {
  public class GradientStop {
    private float offset;
    private XmlColor color = XmlColor.FromArgb(0, 0, 0, 0);

    public GradientStop() { }

    public GradientStop(float offset, XmlColor color) {
      this.offset = offset;
      this.color = color;
    }

    [XmlAttribute("offset")]
    public float Offset {
      get { return offset; }
      set { offset = value; }
    }

    [XmlAttribute("color")]
    public string _colorstring {
      get { return color._colorstring; }
      set { color._colorstring = value; }
    }

    [XmlIgnore]
    public XmlColor Color {
      get { return color; }
      set { color = value; }
    }
  }
}
