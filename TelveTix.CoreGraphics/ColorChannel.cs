/*
 * Channel selectors numbered 0 to 3, with All (-1) selecting every channel.
 */
namespace TelveTix.CoreGraphics
{
    public enum ColorChannel : int
    {
        Blue = 0,
        Green = 1,
        Red = 2,
        Alpha = 3,
        All = -1,
    }
}
