/*
 * Adds a coloured glow made from the bright parts of an image. A copy of the input is kept as the
 * base, or a transparent layer is used when EffectOnly is set. The working image then goes through
 * these steps in order: the default Stroke canvas is drawn on it, it is desaturated, a threshold
 * lookup table removes the darker tones, it is Gaussian-blurred with a strength changed by Boost,
 * and a hue ramp turns brightness into colour. The glow is screened onto the base, the working
 * image is disposed, and the base is returned. The caller therefore gets back a different
 * ImageLock than the one it passed in.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;

using System.Drawing.Imaging;
using TelveTix.CorePrimitives;
using TelveTix.CoreGraphics.NodeLibrary;
using TelveTix.CoreGraphics.ParamLibrary;
using TelveTix.CoreGraphics.FilterLibrary;

namespace TelveTix.CoreGraphics.FilterLibrary
{
	public class GlowPro : StandardFilter
	{
		private double threshold = 0.9;
		/// <summary>
		/// Boost runs from -1 to 1 and is scaled differently on each side of zero; see the
		/// ChannelBlurScale calculation below.
		/// </summary>
		private double boostUpperScale = 6.0;
		private double boostLowerScale = 0.5;
		private double boost;
		private double amount = 0.1;
		private double hue = 45;
		private double hueSweep = 180;
		private double saturation = 0.6;
		private bool effectOnly = false;

		[DllImport("CoreGraphics.Native.dll", EntryPoint="ChannelMapEx")]
		extern static private bool ChannelMapExNative(IntPtr ptrDst, int cbScanDst, IntPtr ptr, int cbScan, int channel, int width, int height, ARGBPACKED[] lut);

		[DllImport("CoreGraphics.Native.dll", EntryPoint="ChannelMergeLut")]
		extern static private bool ChannelMergeLutNative(IntPtr ptr, int cbScan, int channels, int width, int height, ARGBPACKED[] lut);
		
		[DllImport("CoreGraphics.Native.dll", EntryPoint="Lut")]
		extern static private bool LutNative(IntPtr ptr, int cbScan, int width, int height, ARGBPACKED[] lut);
		
		public GlowPro()
		{
			this.ProcessCore+=new ProcessCallback(GlowPro_ProcessCore);
		}
		
		[Display("Threshold", 0), Number(0.5, 1.0, 0.9, 0, 100)]
		public double Threshold
		{
			get {return this.threshold; }
			set
			{
				this.threshold = value;
			}
		}

		[Number(-1, 1, 0.0, 0, 100, NumberAttribute.NumericCategory.Generic)]
		[Display("Boost", 0)]
		public double Boost
		{
			get {return this.boost; }
			set 
			{
				this.boost = value;
			}
		}
		
		[Display("Amount", 1), Number(0, 0.1, 0.1, 0, 100)]
		public double Amount
		{
			get {return this.amount; }
			set
			{
				this.amount = value;
			}
		}

		[Display("Hue", 3), Number(0, 360, 45, 0, 1, NumberAttribute.NumericCategory.Angle)]
		public double Hue
		{
			get {return this.hue; }
			set
			{
				this.hue = value;
			}
		}

		[Number(-180, 180, 0.0, 0, 1, NumberAttribute.NumericCategory.Generic)]
		[Display("Hue Sweep", 4)]
		public double HueSweep
		{
			get {return this.hueSweep; }
			set 
			{
				this.hueSweep = value;
			}
		}
	
		[Display("Saturation", 5), Number(0, 0.75, 0.6, 0, 100)]
		public double Saturation
		{
			get {return this.saturation; }
			set
			{
				this.saturation = value;
			}
		}

		[Display("Effect Only", 8)]
		public bool EffectOnly
		{
			get {return this.effectOnly; }
			set {this.effectOnly = value; }
		}
		
		public override string ToString()
		{
			return "GlowPro";
		}

		private ImageLock GlowPro_ProcessCore(ImageLock imageSrc, double pixelAspect)
		{
			ImageLock imgSource = null;
			
			// When Amount is zero or below, the input is returned untouched and no copies are
			// made.
			if (this.amount <= 0)
				return imageSrc;
			
			if (effectOnly)
			{
				imgSource = ImageManager.Instance.GetImageLock(imageSrc.Width, imageSrc.Height, imageSrc.PixelFormat);
				Composite.Fill(imgSource, Color.FromArgb(0, 0, 0, 0));
			}
			else
			{
				// The clone is taken before any later step changes imageSrc, so the base keeps the
				// original pixels.
				imgSource = ImageManager.Instance.Clone(imageSrc);
			}

			Stroke stroke = new Stroke();
			imageSrc = stroke.Process(imageSrc, pixelAspect);
			
			Desaturate desaturate = new Desaturate(true);
			imageSrc = desaturate.Process(imageSrc, pixelAspect);

			// Builds a ramp that is transparent up to threshold - 0.5, grey at the threshold, and
			// white at 1. For threshold 0.9, the points are 0.4 (clear), 0.9 (level 229) and 1
			// (white). The guards keep points from doubling up when the threshold is 0 or 1.
			Gradient strokeShade = new Gradient();
			double k = Macro.max(this.threshold - 0.5, 0);
			
			if (k < this.threshold)
				strokeShade.AddGradientPoint(k, XmlColorFloat.FromArgb(0, 0, 0, 0));
			
			// The value is truncated, not rounded: 0.9 * 255 = 229.5 becomes 229.
			int i = (int)(this.threshold * 255);
			
			strokeShade.AddGradientPoint(this.threshold, XmlColorFloat.FromArgb(i, i, i, i));
			
			if (this.threshold < 1)
				strokeShade.AddGradientPoint(1, XmlColorFloat.FromArgb(255, 255, 255, 255));
			
			ARGBPACKED[] thresholdLut = strokeShade.GetLUT(256);
			
			// The 256-entry table is applied to the working image in place.
			LutNative(imageSrc.Scan0, imageSrc.Stride, imageSrc.Width, imageSrc.Height, thresholdLut);
			
			if (this.amount > 0)
			{	
				GaussianBlur gaussianBlur = new GaussianBlur(amount, amount, ColorChannel.Blue);

				// Positive Boost is multiplied by 6 and negative Boost by 0.5. Boost 1 gives
				// ChannelBlurScale 7, and Boost -1 gives 0.5.
				double k2 = boost>0?boost*boostUpperScale:boost*boostLowerScale;

				gaussianBlur.ChannelBlurScale = 1 + k2;
					
				imageSrc = gaussianBlur.Process(imageSrc, pixelAspect);	
			}
			
			Gradient gradient2 = new Gradient();
			ColorSpaceConverter csc = new ColorSpaceConverter(ColorSpaceConverter.ColorSpace.HSV, ColorSpaceConverter.ColorSpace.sRGBPrime);

			// There is one colour stop for each 2.5 degrees of sweep, plus one. A sweep of 180
			// gives 73 stops, and a sweep of 0 gives a single stop at 1.
			int n = (((int)(Math.Abs(this.hueSweep) / 2.5)) + 1);

			Curve curve = new Curve();
			curve.AddValue(0, new BezierValue(0.0, 0, 0));
			curve.AddValue(0.2, new BezierValue(0.4, -0.15, 0.24));
			curve.AddValue(0.6, new BezierValue(0.9, -0.05, 0.05));
			curve.AddValue(1.0, new BezierValue(1.0, 0.0, 0.0));

			gradient2.AddGradientPoint(0, XmlColorFloat.FromArgb(0, 0, 0, 0));

			double hueEnd = this.hue + this.hueSweep;
				
				
			for (int i2 = 0; i2 < n; i2++)
			{

				double k4 = (double)(i2+1) / (double)n;
				
				k4 = Macro.bound(k4, 0, 1);
				
				float v = 0.6f + (float)(k4 * 0.4);
				float s = (float)(this.saturation) * (1f - (float)(k4 * .50f));
				
				// The hue moves from about Hue + HueSweep for faint glow to exactly Hue at full
				// strength (k4 = 1). Brightness rises from 0.6 to 1, and saturation drops to half
				// of Saturation.
				float h = (float)((hueEnd - (hueSweep*k4)));
				
				float r, g, b;

				csc.Convert(h, s, v, out r, out g, out b);

				float alpha = (float)k4;

				// The colour is multiplied by its alpha, so the entries are premultiplied and fade
				// to transparent black at the bottom of the ramp.
				gradient2.AddGradientPoint(k4, XmlColorFloat.FromArgb(alpha,
					r*alpha,
					g*alpha,
					b*alpha));
			}

		
			ARGBPACKED[] colorLut = gradient2.GetLUT(256);
			
			// Source and destination are the same buffer, so channel 0 of each pixel is mapped
			// through the colour table in place.
			ChannelMapExNative(imageSrc.Scan0, imageSrc.Stride, imageSrc.Scan0, imageSrc.Stride, 0, imageSrc.Width, imageSrc.Height, colorLut);
			
			// The glow is screened onto the base, which becomes the result. The working image is
			// no longer needed.
			Composite.CompositeOp(imgSource, imageSrc, Composite.CompositeMode.Screen, 1.0);

			imageSrc.Dispose();
			
			return imgSource;
		}
	}
}
