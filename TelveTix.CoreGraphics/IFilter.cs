/*
 * Common filter switches: enabled state, effect flag, bounding-box expansion and preset
 * descriptions.
 */
namespace TelveTix.CoreGraphics
{
    public interface IFilter
    {
        bool Enabled
        {
            get;
            set;
        }

        bool HasEffect
        {
            get;
        }

        bool ExpandBoundingBox
        {
            get;
            set;
        }

        string[] PresetDescriptions
        {
            get;
        }
    }
}
