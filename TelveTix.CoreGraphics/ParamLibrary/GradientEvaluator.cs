/*
 * Interpolates linearly between values stored at sorted positions. It works as the base
 * evaluator's synthesizer.
 */
using System.Collections;

namespace TelveTix.CoreGraphics.ParamLibrary
{
    /// <summary>
    /// Provides single-dimensional gradient functionality for animation static parameters.
    /// </summary>
    public class GradientEvaluator : Evaluator
    {
        /// <summary>
        /// Keeps positions sorted so neighbouring indices bound each segment.
        /// </summary>
        private SortedList sortedList = new SortedList(2);

        public GradientEvaluator()
        {
            Synthesizer += new SynthesisHandler(GradientEvaluator_Synthesizer);
        }

        /// <summary>
        /// SortedList.Add throws if dt is already present, so each position takes only one value.
        /// </summary>
        public void AddValue(double dt, double val)
        {
            sortedList.Add(dt, val);
        }

        /// <summary>
        /// For lo value 2, hi value 6 and delta 0.25 this returns 2 + 4 * 0.25 = 3. A missing upper
        /// neighbour returns the lower value, and no segment returns 0.
        /// </summary>
        private double GradientEvaluator_Synthesizer(double dt)
        {
            double delta;
            int hiIndex;
            int loIndex = GetSegment(sortedList, dt, out hiIndex, out delta);

            if (loIndex >= 0)
            {
                double valLo = (double)sortedList.GetByIndex(loIndex);
                if (hiIndex < 0)
                    return valLo;

                double valHi = (double)sortedList.GetByIndex(hiIndex);
                return valLo + (valHi - valLo) * delta;
            }

            return 0.0;
        }
    }
}
