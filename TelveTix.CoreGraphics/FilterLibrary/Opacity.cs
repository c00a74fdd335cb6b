using System.Drawing.Drawing2D;
using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics.FilterLibrary
{
	/// <summary>
	/// Applies an opacity effect to an image - internal use for rendering only
	/// </summary>
	public class Opacity : StandardFilter
	{
		#region Constructors

		private double opacity = 1.0;

		/// <summary>
		/// Contructor - set up event handlers here
		/// </summary>
		public Opacity()
		{
			// Registers this filter's per-image work with the base filter as its ProcessCore
			// callback.
			ProcessCore += new ProcessCallback(Opacity_ProcessCore);
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the opacity value
		/// </summary>
		[Display("Opacity", 0)]
		public double Value
		{
			get { return opacity; }
			set { opacity = value; }
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Return the name of the filter
		/// </summary>
		/// <returns>Returns the render object type as a string</returns>
		public override string ToString()
		{
			return "Opacity";
		}

		/// <summary>
		/// True if the opacity value is less than one
		/// </summary>
		public override bool HasEffect
		{
			get
			{
				// Only values below 1.0 report an effect; 1.0 and anything above count as no
				// change.
				return (opacity < 1.0);
			}
		}

		#endregion

		#region Private Methods

		private ImageLock Opacity_ProcessCore(ImageLock imageSrc, double pixelAspect)
		{
			// The multiply works on the source lock itself, which is returned, so no second image
			// is allocated.
			Composite.Multiply(imageSrc, opacity);
			return imageSrc;
		}

		#endregion
	}
}
