/*
 * Evaluator that produces a sine wave of the given phase and frequency. Both constructors register
 * the same synthesis handler.
 */
namespace TelveTix.CoreGraphics.ParamLibrary {
  public class SineEvaluator : Evaluator {
    private double phase = 0.0;
    private double frequency = 1.0;
    public SineEvaluator() {
      Synthesizer += new SynthesisHandler(SineEvaluator_Synthesizer);
    }

    public SineEvaluator(double phase, double freq) {
      Synthesizer += new SynthesisHandler(SineEvaluator_Synthesizer);
      this.phase = phase;
      this.frequency = freq;
    }

    public double Phase {
      get { return phase; }
      set { phase = value; }
    }

    public double Frequency {
      get { return frequency; }
      set { frequency = value; }
    }

    private double SineEvaluator_Synthesizer(double dt) {
      // Phase is in the same units as dt and is added before scaling, so frequency 1, phase 0.25
      // and dt 0 give sin(π/2) = 1.
      return System.Math.Sin((dt + phase) * 2.0 * System.Math.PI * frequency);
    }
  }
}
