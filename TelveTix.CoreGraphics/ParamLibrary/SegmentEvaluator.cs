/*
 * Maps dt linearly from start to end. It is registered as the base evaluator's synthesizer.
 */
namespace TelveTix.CoreGraphics.ParamLibrary
{
    public class SegmentEvaluator : Evaluator
    {
        private double start = 0.0;
        private double end = 1.0;

        public SegmentEvaluator(double start, double end)
        {
            Synthesizer += new SynthesisHandler(SegmentEvaluator_Synthesizer);
            this.start = start;
            this.end = end;
        }

        /// <summary>
        /// Keeps the defaults 0 and 1, so the output equals dt.
        /// </summary>
        public SegmentEvaluator()
        {
            Synthesizer += new SynthesisHandler(SegmentEvaluator_Synthesizer);
        }

        public double Start
        {
            get { return start; }
            set { start = value; }
        }

        public double End
        {
            get { return end; }
            set { end = value; }
        }

        private double SegmentEvaluator_Synthesizer(double dt)
        {
            // Start 2, end 6 and dt 0.25 give 4 * 0.25 + 2 = 3. No clamping is done, so dt outside
            // 0 to 1 extrapolates.
            return (end - start) * dt + start;
        }
    }
}
