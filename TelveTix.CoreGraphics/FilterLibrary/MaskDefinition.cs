/*
 * Base class for mask filters. The XmlInclude attributes let the XML serializer read and write the
 * four mask subclasses through this base type. Create maps the Type enum to a new subclass
 * instance and returns null for any value outside the four names.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace TelveTix.CoreGraphics.FilterLibrary
{
	[XmlInclude(typeof(RectangleMask))]
	[XmlInclude(typeof(BarMask))]
	[XmlInclude(typeof(WipeMask))]
	[XmlInclude(typeof(EllipseMask))]
	
	
	public class MaskDefinition : StandardFilter
	{
		/// <summary>
		/// This is protected so subclasses can call it directly with raw scan pointers, strides, a
		/// channel index, and a scale and offset for the mask.
		/// </summary>
		[DllImport("CoreGraphics.Native.dll", EntryPoint="MaskMultiply")]
		extern static protected bool MaskMultiply(IntPtr ptr, int cbScan, IntPtr ptrMask, int cbScanMask, int width, int height, int ixChannel, double maskScale, double maskOffset);

		public enum Type {Rectangle, Bar, Wipe, Ellipse};
		
		public static MaskDefinition Create(Type type)
		{
			switch (type)
			{
				case Type.Rectangle:
				return new RectangleMask();
				case Type.Bar:
				return new BarMask();
				case Type.Wipe:
				return new WipeMask();
				case Type.Ellipse:
				return new EllipseMask();
			}
			
			return null;
		}
		
		public MaskDefinition()
		{
		}
	}
}
