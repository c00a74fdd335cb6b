/*
 * Holds four resolved float offsets, one per side, that can be summed and used to grow a rectangle
 * outward.
 */
using System.Drawing;

namespace TelveTix.CoreGraphics.Layout {
	/// <summary>
	/// A CookedMargin object manages 4 different LayoutValues logically, however
	/// this class only stores 4 floats useful for scaling and offsetting
	/// </summary>

	public class CookedMargin {
		public float Top;
		public float Right;
		public float Bottom;
		public float Left;

		public CookedMargin (float top, float right, float bottom, float left)
		{
			this.Top = top;
			this.Right = right;
			this.Bottom = bottom;
			this.Left = left;
		}

		public CookedMargin ()
		{
		}

		/// <summary>
		/// Adds side by side, for example (1,2,3,4) + (1,1,1,1) gives (2,3,4,5).
		/// </summary>
		public static CookedMargin operator + (CookedMargin op1, CookedMargin op2)
		{
			return new CookedMargin (op1.Top + op2.Top,
		                                 op1.Right + op2.Right,
		                                 op1.Bottom + op2.Bottom,
		                                 op1.Left + op2.Left);
		}

		/// <summary>
		/// Any nonzero side counts, negative ones included, so only an all-zero margin is
		/// undefined.
		/// </summary>
		public bool Defined {
			get {
				return Top != 0 ||
					Right != 0 ||
					Bottom != 0 ||
					Left != 0;
			}
		}

		/// <summary>
		/// Moves the origin up and left and widens both axes. For example, (10,10,100,50) with Left
		/// 5, Right 5, Top 2 and Bottom 2 becomes (5,8,110,54).
		/// </summary>
		public RectangleF ApplyToRectangle (RectangleF rect)
		{
			return new RectangleF (rect.Left - Left, rect.Top - Top,
			                       rect.Width + Left + Right,
			                       rect.Height + Top + Bottom);
		}
	}
}
