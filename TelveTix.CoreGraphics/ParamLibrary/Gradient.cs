/*
 * Turns a position into a color by blending linearly between color stops kept sorted by position,
 * and samples that blend into lookup tables. AddGradientPoint stores each stop in a SortedList
 * keyed by position. GetColor asks Evaluator.GetSegment for the stop indices around a position and
 * a blend fraction. GetPackedColor converts the blended color to bytes, and both LUT methods
 * sample positions spread evenly from 0 to 1.
 */
using System.Collections;

namespace TelveTix.CoreGraphics.ParamLibrary
{
    public class Gradient
    {
        private SortedList sortedList = new SortedList(2);

        public Gradient() {}

        public void AddGradientPoint(double position, XmlColorFloat color)
        {
            // SortedList.Add throws ArgumentException when a stop already exists at the same
            // position.
            sortedList.Add(position, color);
        }

        public ARGBPACKED[] GetLUT(int entries)
        {
            ARGBPACKED[] result = new ARGBPACKED[entries];
            for (int i = 0; i < entries; i++)
            {
                // With 5 entries, the sampled positions are 0, 0.25, 0.5, 0.75 and 1.
                result[i] = GetPackedColor((double)i / (double)(entries - 1));
            }
            return result;
        }

        public float[] GetFloatChannelLUT(int entries, ColorChannel channel)
        {
            float[] result = new float[entries];
            for (int i = 0; i < entries; i++)
            {
                XmlColorFloat color = GetColor((double)i / (double)(entries - 1));
                // A channel value outside these four cases leaves that entry at 0.
                switch (channel)
                {
                    case ColorChannel.Red:
                        result[i] = color.Red;
                        break;
                    case ColorChannel.Green:
                        result[i] = color.Green;
                        break;
                    case ColorChannel.Blue:
                        result[i] = color.Blue;
                        break;
                    case ColorChannel.Alpha:
                        result[i] = color.Alpha;
                        break;
                }
            }
            return result;
        }

        public ARGBPACKED GetPackedColor(double position)
        {
            XmlColorFloat color = GetColor(position);
            ARGBPACKED packed;
            // Adding 0.5 before the byte cast rounds to nearest, so 0.5 becomes 128. bound clamps
            // channels that fall outside 0 to 1.
            packed.b = (byte)CorePrimitives.Macro.bound(color.Blue * 255.0 + 0.5, 0.0, 255.0);
            packed.g = (byte)CorePrimitives.Macro.bound(color.Green * 255.0 + 0.5, 0.0, 255.0);
            packed.r = (byte)CorePrimitives.Macro.bound(color.Red * 255.0 + 0.5, 0.0, 255.0);
            packed.a = (byte)CorePrimitives.Macro.bound(color.Alpha * 255.0 + 0.5, 0.0, 255.0);
            return packed;
        }

        public XmlColorFloat GetColor(double position)
        {
            double fraction;
            int seg2;
            int seg = Evaluator.GetSegment(sortedList, position, out seg2, out fraction);
            if (seg >= 0)
            {
                XmlColorFloat color = (XmlColorFloat)sortedList.GetByIndex(seg);
                // A negative seg2 means there is no second stop to blend toward, so the color of
                // the first stop is returned unchanged.
                if (seg2 >= 0)
                {
                    XmlColorFloat color2 = (XmlColorFloat)sortedList.GetByIndex(seg2);
                    // A fraction of 0.25 gives a color three quarters of the way toward color and
                    // one quarter toward color2.
                    return color + ((color2 - color) * fraction);
                }
                return color;
            }
            // When GetSegment finds no stop, for example when the list is empty, the fixed color
            // built from (255, 255, 0, 0) is returned.
            return XmlColorFloat.FromArgb(255, 255, 0, 0);
        }
    }
}
