using TelveTix.CorePrimitives;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace TelveTix.CoreGraphics.FilterLibrary
{
	/// <summary>
	/// Radial blur filter
	/// </summary>
	public class RadialBlur : StandardFilter
	{

		#region Constructors

		/// <summary>
		/// Quality is read only by the Zoom branch; Spin takes its step count from the angle alone.
		/// </summary>
		private double amount = 0.4, centerX = 0.5, centerY = 0.5, quality=0.5;
		private BlurType type;
		/// <summary>
		/// int.MaxValue leaves the step count computed from the image as the only limit.
		/// </summary>
		private int maxsteps = int.MaxValue;

		/// <summary>
		/// Constructor
		/// </summary>
		public RadialBlur()
		{
			ProcessCore += new ProcessCallback(RadialBlur_ProcessCore);
		}
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="amount">Amount of blur to apply</param>
		/// <param name="centerX">X position</param>
		/// <param name="centerY">Y position</param>
		/// <param name="type">Type of blur</param>
		public RadialBlur(double amount, double centerX, double centerY, BlurType type)
		{
			this.amount = amount;
			this.centerX = centerX;
			this.centerY = centerY;
			this.type = type;
			ProcessCore += new ProcessCallback(RadialBlur_ProcessCore);
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets a double value that specifies the amount of blurring
		/// &lt;data min="0.0" default="0.4" max="1.0" decimalplaces="0.5" /&gt;
		/// </summary>
		[Number(0.0, 1.0, 0.4, 0.0, 100.0)]
		[Display("Blur amount", 0)]
		public double Amount
		{
			get { return amount; }
			set { amount = value; }
		}

		/// <summary>
		/// Gets or sets a double value that specifies the x position of the center of the blur effect
		/// &lt;data min="0.0" default="0.5" max="1.0" decimalplaces="0.5" /&gt;
		/// </summary>
		[Display("X position", 1)]
		[Number(0.0, 1.0, 0.5, 0.0, 100.0)]
		public double CenterX
		{
			get { return centerX; }
			set { centerX = value; }
		}

		/// <summary>
		/// Gets or sets a double value that specifies the y position of the center of the blur effect
		/// &lt;data min="0.0" default="0.5" max="1.0" decimalplaces="0.5" /&gt;
		/// </summary>
		[Number(0.0, 1.0, 0.5, 0.0, 100.0)]
		[Display("Y position", 1)]
		public double CenterY
		{
			get { return centerY; }
			set { centerY = value; }
		}

		/// <summary>
		/// Gets or sets the type of blur
		/// </summary>
		[Display("Blur type", 2)]
		public BlurType Type
		{
			get { return type; }
			set { type = value; }
		}

		/// <summary>
		/// Gets or sets the quality of the radial blur (trial and error setting)
		/// </summary>
		public double Quality
		{
			get { return quality; }
			set { quality = value; }
		}

		/// <summary>
		/// Gets or sets the maximum number of steps that will be performed to do the blur (speed up by reducing)
		/// </summary>
		public int MaxSteps
		{
			get { return maxsteps; }
			set { maxsteps=value; }
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Get a string corresponding to the render object type
		/// </summary>
		/// <returns>Returns the render object type as a string</returns>
		public override string ToString()
		{
			return "Radial Blur";
		}

		/// <summary>
		/// Bounding calculation respecting the drawing context
		/// </summary>
		/// <param name="rect"></param>
		/// <param name="pixelAspect">The pixel aspect ratio at rendering time</param>
		/// <returns>Returns the bounding rect unchanged</returns>
		public override RectangleF ModifyBoundingRect(RectangleF rect, double pixelAspect)
		{
			// The blurred copies are drawn into a buffer the size of the source, so anything
			// rotated or scaled past the edges is clipped and the bounds never grow.
			return rect;
		}

		/// <summary>
		/// Whether or not the filter will have an effect
		/// </summary>
		public override bool HasEffect
		{
			get { return amount > 0; }
		}

		#endregion

		#region Private Methods

		private ImageLock RadialBlur_ProcessCore(ImageLock imageSrc, double pixelAspect)
		{
			RectangleF renderBounds = new RectangleF(0, 0, imageSrc.Width, imageSrc.Height);

			// Centre fractions become pixels, e.g. 0.5 on an 800-pixel-wide image gives cX = 400.
			float cX = (float)(centerX * imageSrc.Width);
			float cY = (float)(centerY * imageSrc.Height);

			if (type == BlurType.Spin)
			{
				// perform our blur
				double blurAmount = (amount - 0.5) * 2.0 * 180.0;   // -180 to 180

				// Degrees to radians, e.g. amount 1.0 gives 180 degrees, which is pi.
				double radians = blurAmount * 2.0 * Math.PI / 360.0;
				double maxDimension = Macro.max(imageSrc.Width, imageSrc.Height);
				double range = maxDimension * Math.Abs(radians);
				// Passes are log2 of the arc swept at the far edge, e.g. 1024 px at pi gives about
				// 3217 px and 12 steps. A sweep under one pixel gives zero or fewer steps and no
				// pass runs.
				double stepsd = Math.Log(range, 2.0);
				int steps = (int)Math.Round(stepsd);

				// Starts at half the total angle and halves each pass (90, 45, 22.5 for 180), so
				// the offsets add up towards the full angle. A MaxSteps cap drops the smallest
				// angles.
				double angle = blurAmount / 2.0;
				using (ImageLock imageBlurred = ImageManager.Instance.GetImageLock(imageSrc.Width, imageSrc.Height, imageSrc.PixelFormat))
				{
					for (int i = 0, threshold = Macro.min(steps, this.maxsteps); i < threshold; i++)
					{
						Matrix2D mtxImage = new Matrix2D();
						// Each pass averages a rotated copy into a clone of the current image, so
						// later passes blur an already blurred result.
						ImageLock imageDst = ImageManager.Instance.Clone(imageSrc);
						mtxImage.RotateAt((float)angle, cX, cY);

						// SourceCopy only replaces the covered pixels, so the buffer is cleared
						// first or corners left from the previous pass would leak in.
						Composite.Fill(imageBlurred, Color.FromArgb(0,0,0,0));
						Composite.Draw(imageBlurred, imageSrc, renderBounds, mtxImage,
							System.Drawing.Drawing2D.CompositingMode.SourceCopy, System.Drawing.Drawing2D.InterpolationMode.Bilinear);

						Composite.CompositeOp(imageDst, imageBlurred, Composite.CompositeMode.Average, 1.0);

						angle = angle / 2.0;

						// memory manager dispose
						imageSrc.Dispose();
						// The incoming lock is disposed once any pass runs; callers must use the
						// returned lock, not the one they passed in.
						imageSrc = imageDst;
					}
				}
			}
			else
			{
				// perform our blur
				// simple pow base 1.5 to 2.0 (for just the this amount to blur left and right to)
				double pow = (1.5 + (0.5*(1.0-quality)));

				double maxDimension = Macro.max(imageSrc.Width, imageSrc.Height);
				// Example: 1000 px at amount 0.4 gives range 1000 × 1.6 × 1.414 ≈ 2263.
				double range = maxDimension * amount * 4.0 * Math.Sqrt(2.0);
				double stepsd = Math.Log(range, pow);
				// Steps are log base pow of the range; quality 0.5 gives pow 1.75 and
				// log1.75(2263) ≈ 13.8, so 14 steps.
				int steps = (int)Math.Round(stepsd);

				// mx grows by pow each pass, so the last of n passes scales by 1 + amount × 4 /
				// pow, about 1.91 in the example. A MaxSteps cap drops the largest zooms.
				double mx = (amount * 4.0) / Math.Pow(pow, steps);

				using (ImageLock imageBlurred = ImageManager.Instance.GetImageLock(imageSrc.Width, imageSrc.Height, imageSrc.PixelFormat))
				{
					for (int i = 0, threshold = Macro.min(steps, this.maxsteps); i < threshold; i++)
					{
						Matrix2D mtxImage = new Matrix2D();
						ImageLock imageDst = ImageManager.Instance.Clone(imageSrc);

						mtxImage.Translate(cX, cY);
						mtxImage.Scale((float)(1.0+mx), (float)(1.0+mx));
						mtxImage.Translate(-cX, -cY);

						Composite.Fill(imageBlurred, Color.FromArgb(0, 0, 0, 0));
						Composite.Draw(imageBlurred, imageSrc, renderBounds, mtxImage,
							System.Drawing.Drawing2D.CompositingMode.SourceCopy, System.Drawing.Drawing2D.InterpolationMode.Bilinear);

						Composite.CompositeOp(imageDst, imageBlurred, Composite.CompositeMode.Average, 0.6);

						mx = mx * pow;

						// memory manager dispose
						imageSrc.Dispose();
						imageSrc = imageDst;
					}
				}
			}

			return imageSrc;
		}

		#endregion

		#region Types

		/// <summary>
		/// Defines the type of Radial blur - Spin or Zoom
		/// </summary>
		public enum BlurType
		{
			/// <summary>
			/// Rotating radial blur
			/// </summary>
			Spin,

			/// <summary>
			/// Scaling radial blur
			/// </summary>
			Zoom
		}

		#endregion
	}
}
