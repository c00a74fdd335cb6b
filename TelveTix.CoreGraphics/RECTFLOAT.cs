using System.Drawing;
using System.Runtime.InteropServices;

namespace TelveTix.CoreGraphics
{
	/// <summary>
	/// A rectangle by its edges, as the native library reads it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct RECTFLOAT
	{
		public float Left;
		public float Top;
		public float Right;
		public float Bottom;

		public static RECTFLOAT FromRectangleF(RectangleF rectf)
		{
			RECTFLOAT rect;
			rect.Left = rectf.Left;
			rect.Top = rectf.Top;
			rect.Right = rectf.Right;
			rect.Bottom = rectf.Bottom;
			return rect;
		}
	}
}
