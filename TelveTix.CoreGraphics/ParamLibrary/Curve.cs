using System.Collections;

namespace TelveTix.CoreGraphics.ParamLibrary
{
	/// <summary>
	/// Evaluator which interpolates a Bezier curve through a sorted list of BezierValue nodes.
	/// </summary>
	public class Curve : Evaluator
	{
		SortedList sortedList = new SortedList();

		public Curve()
		{
			this.Synthesizer += new SynthesisHandler(Curve_Synthesizer);
		}

		/// <summary>
		/// Add a BezierValue to the internal sorted list.
		/// </summary>
		/// <param name="dt"></param>
		/// <param name="bzPt"></param>
		public void AddValue(double dt, BezierValue bzPt)
		{
			// Keys must be unique; adding an existing dt throws ArgumentException.
			sortedList.Add(dt, bzPt);
		}

		public SortedList CurveValues
		{
			get { return sortedList; }
		}

		/// <summary>
		/// For now, just interpolate the values for a Bezier curve.
		/// </summary>
		/// <param name="dt"></param>
		/// <returns></returns>
		private double Curve_Synthesizer(double dt)
		{
			int hiseg;
			double tseg;

			// find two index points i(low) and i(hi), and find dt which locates them within the range 0..1
			int index = GetSegment(this.sortedList, dt, out hiseg, out tseg);

			// index is negative only when the list is empty. Before the first key or after the
			// last one, hiseg is -1, so the curve stays flat at the end value.
			if (index >= 0)
			{
				BezierValue bzLow = (BezierValue)sortedList.GetByIndex(index);

				// we can shortcut here
				if (hiseg < 0)
				{
					return bzLow.Value;
				}

				BezierValue bzHigh = (BezierValue)sortedList.GetByIndex(hiseg);

				double tlow = (double)sortedList.GetKey(index);
				double thigh = (double)sortedList.GetKey(hiseg);

				// dt <= hiseg && dt >= index must hold true in here
				double v0 = bzLow.Value;
				// The handles become absolute control points. Values 0 and 1 with handles +0.3 and
				// -0.3 give c1 = 0.3 and c2 = 0.7.
				double c1 = v0 + bzLow.RightControl;
				double c2 = bzHigh.Value + bzHigh.LeftControl;
				double v3 = bzHigh.Value;

				// evaluate the Bezier curve between these two points
				return BezierValue.Evaluate(v0, c1, c2, v3, tseg);
			}

			return 0.0;
		}

	}
}
