/*
 * Draws a soft shadow beneath an image's existing content. Process copies the image's alpha
 * channel into a scratch buffer, blurs it, recolours it through a gradient that runs from
 * transparent to Color, and composites the result under the original at the configured offset. It
 * changes the input image in place and returns it. ModifyBoundingRect predicts the same growth so
 * callers can size areas before processing. Both methods convert offsets through the inherited
 * GetPixelValue and build a GaussianBlur with the filter's DefaultUnitType.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Xml.Schema;
using System.Xml.Serialization;
using TelveTix.CoreGraphics.ParamLibrary;
using TelveTix.CorePrimitives;


namespace TelveTix.CoreGraphics.FilterLibrary {
	/// <summary>
	/// providesa basic drop shadow
	/// </summary>
	public class DropShadow: StandardFilter {
		#region private and serializable values
		private double amount;
		/// <summary>
		/// Offsets are in the filter's DefaultUnitType; in Percent units, 0.02 of a 500-pixel-wide
		/// image is 10 pixels before pixel-aspect correction.
		/// </summary>
		private double dxOffset = 0.02;
		private double dyOffset = 0.02;
		private XmlColorFloat color = XmlColorFloat.FromArgb(168,0,0,0);
		#endregion

		public DropShadow(){}

		#region overridden methods for Core routines
		[NumberAttribute(0, 0.2, 0, 0, 500),DisplayAttribute("Blur Amount", 0)]
		public double Amount {
			get { return amount; }
			set {
				amount = value;
			}
		}

		[DisplayAttribute("Horizontal Offset",1),NumberAttribute(0, 1, 0.02, 0, 100)]
		public double HorizontalOffset {
			get{ return dxOffset;}
			set{ dxOffset = value;}
		}
		[DisplayAttribute("Vertical Offset",2),NumberAttribute(0, 1, 0.02, 0, 100)]
		public double VerticalOffset {
			get{ return dyOffset; }
			set{ dyOffset = value;}
		}

		[DisplayAttribute("Shadow Color", 3)]
		public XmlColorFloat Color {
			get { return color; }
			set { color = value; }
		}
		public override string ToString() {
			return "Alpha Drop Shadow";
		}

		/// <summary>
		/// Rewrites the given channel of each pixel in the width-by-height buffer at ptr, whose
		/// rows are cbScan bytes apart, through the lookup table; the return value is not checked
		/// by the caller.
		/// </summary>
		[DllImport(@"CoreGraphics.Native.dll",EntryPoint="ChannelMap")]
		private static extern bool ChannelMapNative(IntPtr ptr, int cbScan, int channel, int width, int height, ARGBPACKED[] lut);

		public override ImageLock  Process(ImageLock image, double pixelAspect){
			ImageLock result = image;
			double blur = Amount;
			double dx = GetPixelValue(dxOffset, image.Width, image.Height, pixelAspect, false);
			double dy = GetPixelValue(dyOffset, image.Width, image.Height, pixelAspect, true);
			// A zero or negative blur draws no shadow at all, whatever the offsets.
			if (blur>0 && Enabled){
				ImageLock shadow = ImageManager.Instance.GetImageLock(image.Width, image.Height, PixelFormat.PArgb32bpp);
				try{
					// Only alpha is copied, so the shadow's shape follows the image's coverage
					// while its colour comes entirely from the gradient below.
					Composite.CopyChannel(shadow, ColorChannel.Alpha, 0, 0, image, ColorChannel.Alpha, new Rectangle(0,0,image.Width, image.Height));
					GaussianBlur gb = new GaussianBlur(blur, blur, ColorChannel.Alpha);
					gb.DefaultUnitType = DefaultUnitType;
					// Offset 0 and scale 1 leave the blurred alpha levels unscaled, so the
					// gradient lookup sees the true blurred coverage.
					gb.ChannelBlurOffset = 0d;
					gb.ChannelBlurScale = 1d;
					ImageLock blurred = null;
					try{
						blurred = gb.Process(shadow, pixelAspect);
						Gradient shadowColor = new Gradient();
						// Alpha 0 maps to fully transparent and alpha 255 maps to Color, so half
						// coverage yields the colour midway along the gradient.
						shadowColor.AddGradientPoint(0, XmlColorFloat.FromArgb(0f,0f,0f,0f));
						shadowColor.AddGradientPoint(1, color);
						ARGBPACKED[] gradient = shadowColor.GetLUT(256);
						ChannelMapNative(blurred.Scan0, blurred.Stride, (int)ColorChannel.Alpha, blurred.Width, blurred.Height, gradient);
						// When both offsets are within 0.0001 pixels of zero, the plain overload
						// is used and subpixel placement is skipped.
						if (Macro.IsWithinEpsilon(dx,0,0.0001) && Macro.IsWithinEpsilon(dy,0,0.0001)){
							Composite.Under(image,blurred);
						}
						else{
							Composite.Under(image, new RectangleF((float)dx,(float)dy, blurred.Width, blurred.Height), blurred, new RectangleF(0,0,blurred.Width,blurred.Height));
						}
					}
					finally{
						// The blurred image is disposed here whether or not recolouring and
						// compositing succeed; shadow gets the same treatment in the outer
						// finally.
						if (null!=blurred){
							blurred.Dispose();
						}
					}
					result = image;
				}
				finally{
					shadow.Dispose();
				}
			}

			return result;
		}

		public override RectangleF ModifyBoundingRect(RectangleF rect, double pixelAspect) {
			RectangleF ret = rect;
			if (Enabled && ExpandBoundingBox){

				// Offsets here are measured against the rectangle's own size. The shifted
				// rectangle is then grown by the blur's expansion and merged with the input.
				double dx = GetPixelValue(dxOffset, rect.Width, rect.Height, pixelAspect, false);
				double dy = GetPixelValue(dyOffset, rect.Width, rect.Height, pixelAspect, true);
				ret.Offset((float)dx, (float)dy);
				GaussianBlur gb = new GaussianBlur(amount, amount, ColorChannel.All);
				gb.DefaultUnitType = DefaultUnitType;
				ret = gb.ModifyBoundingRect(ret, pixelAspect);
			}
			return Node.MergeBoundingBox(rect, ret);
		}
		#endregion
	}

}
