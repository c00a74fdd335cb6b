/*
 * A point or vector in doubles. The operators build new values through FromXY, while Scale changes
 * the value in place.
 */
using System;
using System.Drawing;

namespace TelveTix.CoreGraphics
{
	/// <summary>
	/// A point or vector in double precision.
	/// </summary>
	public struct PointD
	{
		public double X;
		public double Y;

		public static PointD FromXY(double x, double y)
		{
			PointD pt;
			pt.X = x;
			pt.Y = y;
			return pt;
		}

		public static PointD FromPointF(PointF pt)
		{
			return FromXY(pt.X, pt.Y);
		}

		/// <summary>
		/// Length of the vector.
		/// </summary>
		public double Magnitude { get { return Math.Sqrt(X * X + Y * Y); } }

		/// <summary>
		/// Narrowing to float can lose precision for large or finely divided coordinates.
		/// </summary>
		public PointF PointFloat { get { return new PointF((float)X, (float)Y); } }

		/// <summary>
		/// Changes this struct in place, so calling it on a copy, such as one returned by a
		/// property, leaves the original unchanged.
		/// </summary>
		public void Scale(double sx, double sy)
		{
			X *= sx;
			Y *= sy;
		}

		public static PointD operator +(PointD a, PointD b)
		{
			return FromXY(a.X + b.X, a.Y + b.Y);
		}

		public static PointD operator -(PointD a, PointD b)
		{
			return FromXY(a.X - b.X, a.Y - b.Y);
		}

		public static PointD operator *(PointD a, double k)
		{
			return FromXY(a.X * k, a.Y * k);
		}

		/// <summary>
		/// Dividing by zero follows double rules and gives infinity or NaN.
		/// </summary>
		public static PointD operator /(PointD a, double k)
		{
			return FromXY(a.X / k, a.Y / k);
		}
	}
}
