using TelveTix.CorePrimitives;
using TelveTix.CoreGraphics.ParamLibrary;
using System;
using System.Runtime.InteropServices;

namespace TelveTix.CoreGraphics.FilterLibrary
{
	/// <summary>
	/// Applies a Sepia effect to an image
	/// </summary>
	public class Sepia : StandardFilter
	{
		#region Unmanaged methods

		/// <summary>
		/// The blend covers imageDst's width and height, so the source and mask buffers must be at
		/// least that size; each buffer passes its own stride.
		/// </summary>
		[DllImport("CoreGraphics.Native.dll", EntryPoint="MaskedBlend")]
		private static extern bool MaskedBlendNative
			(IntPtr ptr0, int cbScan0,
			 IntPtr maskPtr, int cbScanMask,
			 IntPtr ptr1, int cbScan1,
			 int width, int height, ARGBPACKED[] masklut);

		#endregion

		#region Constructors

		/// <summary>
		/// biasRange scales Bias into a midpoint shift, e.g. bias -0.5 places the midpoint at 0.5 -
		/// 0.1 = 0.4; the full -1 to 1 range spans 0.3 to 0.7.
		/// </summary>
		private double hue = 0.59, saturation = 0.1, bias = -0.5, biasRange = 0.2;

		/// <summary>
		/// Contructor - set up event handlers here
		/// </summary>
		public Sepia()
		{
			ProcessCore += new ProcessCallback(Sepia_ProcessCore);
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the hue (colour) of the image
		/// </summary>
		[Number(0.0, 1.0, 0.59, 0.0, 360.0, NumberAttribute.NumericCategory.Angle)]
		[Display("Hue", 0)]
		public double Hue
		{
			get { return hue; }
			set { hue = value; }
		}

		/// <summary>
		/// Gets or sets the saturation of the image
		/// </summary>
		[Display("Saturation", 1)]
		[Number(0.0, 0.2, 0.1, 0.0, 100.0)]
		public double Saturation
		{
			get { return saturation; }
			set { saturation = value; }
		}

		/// <summary>
		/// Gets or sets the luminosity bias
		/// </summary>
		[Display("Midpoint Bias", 2)]
		[Number(-1.0, 1.0, -0.5, 0.0, 100.0, NumberAttribute.NumericCategory.Generic)]
		public double Bias
		{
			get { return bias; }
			set { bias = value; }
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Return the name of the filter
		/// </summary>
		/// <returns>Returns the render object type as a string</returns>
		public override string ToString()
		{
			return "Sepia";
		}

		#endregion

		#region Private Methods

		private ImageLock Sepia_ProcessCore(ImageLock imageSrc, double pixelAspect)
		{
			// first desaturate the image we are sepia'ing
			Desaturate desaturate = new Desaturate();
			// Everything below works from the grey image, so both the colorized copy and the mask
			// follow luminance.
			imageSrc = desaturate.Process(imageSrc, pixelAspect);

			// create our coloured image from the desaturated source, using our settings
			ColorMatrixClass cmc = new ColorMatrixClass();
			cmc.Colorize((float)hue, (float)saturation);
			ImageLock imageDst = cmc.TransformImage(imageSrc, false);

			// create our mask image from the source
			ImageLock mask = ImageManager.Instance.Clone(imageSrc);

			// create our mask LUT from the source, with the midpoint set to bias
			Curve curve = new Curve();
			curve.AddValue(0.0, new BezierValue(0.0, 0.0, 0.0));
			// The curve is 0 at black and white and 0.5 at the biased midpoint, so mid tones take
			// the most colour.
			curve.AddValue(0.5 + (bias * biasRange), new BezierValue(0.5, 0.0, 0.0));
			curve.AddValue(1.0, new BezierValue(0.0, 0.0, 0.0));
			Gradient gradient = new Gradient();
			for(int i=0; i<256; i++)
			{
				// Samples one value per grey level; i = 255 gives pos exactly 1.0.
				double pos = (double)i / 255.0;
				double eval = curve.Evaluate(pos);
				gradient.AddGradientPoint(pos, XmlColorFloat.FromArgb(1.0f,
					(float)eval, (float)eval, (float)eval));
			}
			// The 256 entries map each mask level to a blend weight for the native call.
			ARGBPACKED[] masklut = gradient.GetLUT(256);
			
			// now blend from source to dest, based on the mask, and store result in source
			MaskedBlendNative(
				imageSrc.Scan0, imageSrc.Stride,
				mask.Scan0, mask.Stride,
				imageDst.Scan0, imageDst.Stride,
				imageDst.Width, imageDst.Height,
				masklut);

			// Only the temporaries are released; imageSrc holds the blended result and is
			// returned.
			imageDst.Dispose();
			mask.Dispose();

			return imageSrc;
		}

		#endregion
	}
}
