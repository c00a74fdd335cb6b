namespace TelveTix.CoreGraphics.ParamLibrary
{
	/// <summary>
	/// Describes a param-curve node which defines a particular value as well as the two Bezier
	/// curve handles used to describe the slope leading into and away from this node.
	/// </summary>
	public class BezierValue
	{
		/// <summary>
		/// LeftControl and RightControl are offsets from Value, not absolute values (Curve adds
		/// them to Value).
		/// </summary>
		public double Value;
		public double LeftControl;
		public double RightControl;

		public BezierValue(double val, double left, double right)
		{
			Value = val; LeftControl = left; RightControl = right;
		}

		/// <summary>
		/// Resolve the value at a particular point along this polybezier 
		/// with the four hard-control points c0... c3.
		/// </summary>
		/// <param name="c0"></param>
		/// <param name="c1"></param>
		/// <param name="c2"></param>
		/// <param name="c3"></param>
		/// <param name="t"></param>
		/// <returns></returns>
		public static double Evaluate(double c0, double c1, double c2, double c3, double t)
		{
			// evaluate Bezier polynomial components B0..n
			double u = 1.0 - t;
			double u3 = (u * u * u);
			double t3 = (t * t * t);

			double x0 = (u3 * c0);
			double x1 = 3.0 * t * (u * u) * c1;
			double x2 = 3.0 * (t * t) * u * c2;
			double x3 = t3 * c3;

			return x0 + x1 + x2 + x3;
		}
	}
}
