using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.ComponentModel;
using System.Xml.Serialization;

namespace TelveTix.CoreGraphics.NodeLibrary
{
    /// <summary>
    /// A node which draws a string, using the current brush.
    /// </summary>
    public class TextNode : ShapeNode
    {
        /// <summary>
        /// Drawing is hooked to the Draw event. Width and height resize independently.
        /// </summary>
        public TextNode () 
        {
            Draw += new DrawHandler(TextNode_Draw);
            ProportionalResizing = false;
        }

        private bool antialias;

        /// <summary>
        /// When AntiAlias is true, this text will be rendered
        /// using antialiased text.  This roughly halves the
        /// drawing speed when rendered in software.
        /// </summary>
        [XmlAttribute("antialias")]
        public bool Antialias { get { return antialias; } set { antialias = value; } }
        
        private string text = string.Empty;

        /// <summary>
        /// Contained string, which will be drawn within the
        /// specified rectangle.
        /// </summary>
        [XmlElement("text")]
        public string Text { get { return text; } set { text = value; } }

        private StringAlignment horizontalAlignment = StringAlignment.Center;

        /// <summary>
        /// A stringAlignment which describes the horizonal alignment of this
        /// text node within its bounding rectangle.
        /// </summary>
        [XmlAttribute("horizontalAlignment")]
        public StringAlignment HorizontalAlignment { get { return horizontalAlignment; } set { horizontalAlignment = value; } }

        private StringAlignment verticalAlignment = StringAlignment.Center;

        /// <summary>
        /// A stringAlignment which describes the vertical alignment of this
        /// text node within its bounding rectangle.
        /// </summary>
        [XmlAttribute("verticalAlignment")]
        public StringAlignment VerticalAlignment { get { return verticalAlignment; } set { verticalAlignment = value; } }

        /// <summary>
        /// The size is in pixels, so text keeps the same pixel height whatever the device
        /// resolution.
        /// </summary>
        private Font font = new Font("arial",10.0f,FontStyle.Bold,GraphicsUnit.Pixel);

        /// <summary>
        /// Descriptor for this node's font, created using a TypeConverter.
        /// </summary>
        [XmlElement("font")]
        public string FontDescriptor 
        {
            // The invariant form keeps the serialized text the same on every culture.
            get 
            {
                if (font != null)
                {
                    TypeConverter conv = TypeDescriptor.GetConverter (typeof(Font));
                    return conv.ConvertToInvariantString(font);
                }
                else
                    return null;
            }
            set
            {
                TypeConverter conv = TypeDescriptor.GetConverter (typeof(Font));
                
                // The old font is disposed only after the new descriptor converts. A descriptor
                // that fails to convert is ignored and leaves the current font in place.
                try {
                    Font font = (Font)conv.ConvertFromInvariantString(value);

                    if (this.font != null)
                    {
                        this.font.Dispose();
                    }
                    this.font = null;
                    this.font = font;
                }
                catch (Exception) {}
            }
        }

        /// <summary>
        /// Font used to draw this TextNode.
        /// </summary>
        [XmlIgnore]
        public Font Font { get { return font; } }

        private void TextNode_Draw(GraphicsState gs)
        {
            // NoWrap keeps the text on one line. The rectangle and the two alignments only place
            // it.
            StringFormat sf = new StringFormat (StringFormatFlags.NoWrap);
            sf.Alignment = horizontalAlignment;
            sf.LineAlignment = verticalAlignment;

            // Copied once, so the push and pop below stay paired even if Antialias changes during
            // the draw.
            bool fAntialias = antialias;

            if (fAntialias)
            {
                gs.PushTextRenderingHint (TextRenderingHint.AntiAlias);
            }

            // A fully transparent fill or stroke skips that pass. When both are visible, the
            // outline is drawn over the filled text.
            if (Style.Fill.Color.A != 0)
            {
                // Draw unoutlined text
                using (Brush b = new SolidBrush (Style.Fill.Color))
                {
                    gs.Graphics.DrawString (text, font, b, RectangleF, sf);
                }
            }

            if (Style.Stroke.Color.A != 0)
            {
                // Draw outlined text
                using (Pen p = new Pen(Style.Stroke.Color, Style.StrokeThickness))
                {
                    using (GraphicsPath gp = new GraphicsPath())
                    {
                        // The FontStyle flags are cast to the int that AddString takes. font.Size
                        // is the em size in the font's own unit, which is pixels for the default
                        // font.
                        gp.AddString(text , font.FontFamily, (int) font.Style, font.Size , RectangleF, sf);
                        gs.Graphics.DrawPath(p, gp);
                    }
                }
            }
            
            if (fAntialias)
            {

                gs.PopTextRenderingHint();
            }

            sf.Dispose();
        }
    }
}
