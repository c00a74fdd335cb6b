/*
 * Re-exposure filter. It converts the source to premultiplied float ARGB, lets the native
 * ClipRestore routine remap the pixels in place using the upper and lower cutoffs and limits, and
 * then applies a Gaussian blur if one is set. Finally it converts the result back to premultiplied
 * 32-bit ARGB. The work happens in the ProcessCore callback registered by the constructor.
 */
using System;
using System.Runtime.InteropServices;

using TelveTix.CoreGraphics.ParamLibrary;
using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics.FilterLibrary
{
	public class ClipRestore : StandardFilter
	{
		#region Construction...
		public ClipRestore()
		{
			ProcessCore += new FilterLibrary.StandardFilter.ProcessCallback(this.ClipRestore_ProcessCore);
		}
		#endregion
		
		#region Filter Parameters...
		

		
		[DisplayAttribute( "Upper Cutoff", 0)]
		public double Upper
		{
			get { return this.upper; }
			set { this.upper = value; }
		}

		[DisplayAttribute( "Upper Limit", 1)]
		public double UpperLimit
		{
			get { return this.upperLimit; }
			set { this.upperLimit = value; }
		}

		[DisplayAttribute( "Lower Cutoff", 2)]
		public double Lower
		{
			get { return this.lower; }
			set { this.lower = value; }
		}

		[DisplayAttribute( "Lower Limit", 0)]
		public double LowerLimit
		{
			get { return this.lowerLimit; }
			set { this.lowerLimit = value; }
		}

		public double Scale
		{
			get { return this.scale; }
			set { this.scale = value; }
		}

		public double Offset
		{
			get { return this.offset; }
			set { this.offset = value; }
		}

		public double Blur
		{
			get { return this.blur; }
			set { this.blur = value; }
		}

		#endregion
		
		#region Methods... 
		
		public override string ToString()
		{
            		return "Re-Expose";
		}

		/// <summary>
		/// The blur runs only when blur is above 0.5. At or below that, the native result goes
		/// straight to the final conversion.
		/// </summary>
		private ImageLock ClipRestore_ProcessCore(ImageLock imageSrc, double pixelAspect)
		{
			ImageLock image = ImageManager.Instance.Convert(imageSrc, PixelFormat.PArgbFloat);
			ClipRestoreNative(image.Scan0, image.Stride, image.Width, image.Height, upper, upperLimit, lower, lowerLimit);
			if (blur > 0.50)
			{
				GaussianBlur gaussian = new GaussianBlur(blur, blur, ColorChannel.All);
				image = gaussian.Process(image, pixelAspect);
			}
            		return ImageManager.Instance.Convert(image, PixelFormat.PArgb32bpp);
		}

		/// <summary>
		/// Works directly on the buffer at Scan0, with Stride as the row length in bytes, so the
		/// image must already be in the float format produced by the conversion.
		/// </summary>
		[DllImport("CoreGraphics.Native.dll", EntryPoint = "ClipRestore")]
		static extern bool ClipRestoreNative(IntPtr ptr, int cbScan, int width, int height, double dUpper, double dUpperLimit,double dLower, double dLowerLimit);
		#endregion
		
		#region Data...
		
		double lower;
		double lowerLimit;
		double offset = 0.0;
		/// <summary>
		/// By default the upper cutoff and limit are both 1, and the lower ones are both 0.
		/// </summary>
		double upper = 1.0;	
		double upperLimit = 1.0; 
		double scale = 1.0;
		double blur; 
		#endregion
	}

}
