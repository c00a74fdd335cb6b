/*
 * Filters that transform an image lock and report how they change bounds.
 */
using System.Drawing;

using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics
{
    public interface IStandardFilter : IFilter
    {
        ImageLock Process(ImageLock image, double pixelaspect);
        RectangleF ModifyBoundingRect(RectangleF rect, double pixelAspect);
    }
}
