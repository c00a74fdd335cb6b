/*
 * Holds a keyed value with tension, continuity and bias, and evaluates one Kochanek-Bartels
 * segment between two such keys. Evaluate builds the outgoing tangent at c1 and the incoming
 * tangent at c2 from the neighbouring values. It then mixes values and tangents with cubic Hermite
 * weights.
 */
namespace TelveTix.CoreGraphics.ParamLibrary {
	/// <summary>
	/// describes a tension, continuity, bias scalar
	/// and provides a static method to evalute a cardinal spline
	/// </summary>
	public class TCBValue {
		public double Value;
		public double Tension;
		public double Continuity;
		public double Bias;

		public TCBValue(double val, double tension, double continuity, double bias) {
			Value = val;
			Tension = tension;
			Continuity = continuity;
			Bias = bias;
		}

		public static double Evaluate(double d0, TCBValue c1, TCBValue c2, double d3, double progress) {
			double a = (1 - c1.Tension) * (1 + c1.Continuity) * (1 + c1.Bias) / 2 * (c1.Value - d0) + (1 - c1.Tension) * (1 - c1.Continuity) * (1 - c1.Bias) / 2 * (c2.Value - c1.Value);
			double b = (1 - c2.Tension) * (1 - c2.Continuity) * (1 + c2.Bias) / 2 * (c2.Value - c1.Value) + (1 - c2.Tension) * (1 + c2.Continuity) * (1 - c2.Bias) / 2 * (d3 - c2.Value);
			double t = progress;
			double t2 = t * progress;
			double t3 = t * t2;
			// At progress 0 only h1 is nonzero, so c1.Value is returned, and at 1 only h2 remains.
			// With all three parameters zero, the tangents reduce to Catmull-Rom halves such as
			// (c2.Value - d0)/2.
			double h1 = 2 * t3 - 3 * t2 + 1;
			double h2 = -2 * t3 + 3 * t2;
			double h3 = 1 * t3 - 2 * t2 + t;
			double h4 = 1 * t3 - 1 * t2;
			return h1 * c1.Value + h2 * c2.Value + h3 * a + h4 * b;
		}

		public TCBValue Clone() {
			return new TCBValue(Value, Tension, Continuity, Bias);
		}



	}
}
