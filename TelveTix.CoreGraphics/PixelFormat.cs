/*
 * Image formats: premultiplied ARGB at 32 bits or float, and masks at 8 bits or float.
 */
namespace TelveTix.CoreGraphics
{
    public enum PixelFormat : int
    {
        PArgb32bpp = 0,
        Mask8bpp = 1,
        PArgbFloat = 2,
        MaskFloat = 3,
    }
}
