/*
 * Tints an image by drawing one rectangle over it that covers the whole image, filled with Color
 * at an opacity taken from Blend. The work runs in the callback hooked to ProcessCore, which draws
 * onto the source image in place and returns that same image.
 */
using System.Drawing;
using System.Drawing.Imaging;
using TelveTix.CoreGraphics.NodeLibrary;

using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics.FilterLibrary
{
	public class ColorBlend : StandardFilter
	{
		double blend = 0.5;
		XmlColor color = XmlColor.FromArgb(255, 0, 0, 0);
		
		public ColorBlend()
		{
			this.ProcessCore+=new ProcessCallback(Colorblend_ProcessCore);
		}

		public double Blend
		{
			get {return this.blend; }
			set {this.blend = value; }
		}

		public XmlColor Color
		{
			get {return this.color; }
			set {this.color = value; }
		}
		
		public override string ToString()
		{
			return "ColorBlend";
		}
		
		private ImageLock Colorblend_ProcessCore(ImageLock imageSrc, double pixelAspect)
		{
			RectangleNode rect = new RectangleNode();
			ShapeNodeStyle sn = new ShapeNodeStyle();
			// Blend from 0 to 1 becomes an alpha from 0 to 255, rounded rather than truncated:
			// 0.5*255 + 0.5 = 128. The RGB values come from Color, and Color's own alpha is
			// dropped.
			sn.Fill = XmlColor.FromArgb((int)(blend*255 + 0.5), color.Color.R, color.Color.G, color.Color.B);
			
			rect.Style = sn;
			rect.Visible = true;
			rect.RectangleF = new RectangleF(0, 0, imageSrc.Width, imageSrc.Height);
			rect.DrawTo(imageSrc, null);
			
			return imageSrc;
		}		
	}
}
