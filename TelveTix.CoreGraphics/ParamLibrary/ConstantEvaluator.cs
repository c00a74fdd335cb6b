/*
 * An evaluator whose synthesizer ignores the elapsed time and returns the fixed value. Both
 * constructors register that handler, and the second also sets the value and PeerCombiner.
 */
using System.Xml.Serialization;

using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics.ParamLibrary {
	public class ConstantEvaluator : Evaluator {
	    
		private double val;

		public ConstantEvaluator ()
		{
			this.Synthesizer += new SynthesisHandler (ConstantEvaluator_Synthesizer);
		}

		public ConstantEvaluator (double val, Evaluator.CombineMode peerCombiner)
		{
			this.Synthesizer += new SynthesisHandler (ConstantEvaluator_Synthesizer);
			this.val = val;
			this.PeerCombiner = peerCombiner;
		}

		private double ConstantEvaluator_Synthesizer (double dt)
		{
			return val;
		}

	}
}
