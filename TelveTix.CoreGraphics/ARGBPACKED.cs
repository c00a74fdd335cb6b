using System.Runtime.InteropServices;

namespace TelveTix.CoreGraphics
{
	/// <summary>
	/// One 32 bit colour in the byte order of a PArgb32bpp pixel, as the native lookup tables take it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct ARGBPACKED
	{
		/// <summary>
		/// Keep this field order; sequential layout makes it the byte order in memory.
		/// </summary>
		public byte b;
		public byte g;
		public byte r;
		public byte a;
	}
}
