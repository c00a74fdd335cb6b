namespace TelveTix.CorePrimitives
{
	/// <summary>
	/// A collection of static utility methods
	/// </summary>
	public class Macro
	{
		// Utility methods for math

		/// <summary>
		/// Limits a value between a min and max
		/// </summary>
		/// <param name="val">The value to constrain</param>
		/// <param name="min">Minimum constraint bound</param>
		/// <param name="max">Maximum constraint bound</param>
		/// <returns>The constrained value</returns>
		static public double bound(double val, double min, double max)
		{
			// min is tested first, so if min is greater than max a val below min yields min. A NaN
			// val fails both tests and comes back unchanged. Example: bound(15, 0, 10) returns 10.
			if (val < min)
			{
				val = min;
			}
			else if (val > max)
			{
				val = max;
			}

			return val;
		}

		/// <summary>
		/// Limits a value between a min and max
		/// </summary>
		/// <param name="val">The value to constrain</param>
		/// <param name="min">Minimum constraint bound</param>
		/// <param name="max">Maximum constraint bound</param>
		/// <returns>The constrained value</returns>
		static public float bound(float val, float min, float max)
		{
			if (val < min)
			{
				val = min;
			}
			else if (val > max)
			{
				val = max;
			}

			return val;
		}

		/// <summary>
		/// Limits a value between a min and max
		/// </summary>
		/// <param name="val">The value to constrain</param>
		/// <param name="min">Minimum constraint bound</param>
		/// <param name="max">Maximum constraint bound</param>
		/// <returns>The constrained value</returns>
		static public int bound(int val, int min, int max)
		{
			if (val < min)
			{
				val = min;
			}
			else if (val > max)
			{
				val = max;
			}

			return val;
		}

		/// <summary>
		/// Determines which value is smaller
		/// </summary>
		/// <param name="val1">The first value to compare</param>
		/// <param name="val2">The second value to compare</param>
		/// <returns>Returns the smaller of the two values</returns>
		static public double min(double val1, double val2)
		{
			// Ties return val1. A comparison with NaN is false, so min(NaN, 1) returns 1 but
			// min(1, NaN) returns NaN.
			return (val1 <= val2) ? val1 : val2;
		}

		/// <summary>
		/// Determines which value is smaller
		/// </summary>
		/// <param name="val1">The first value to compare</param>
		/// <param name="val2">The second value to compare</param>
		/// <returns>Returns the smaller of the two values</returns>
		static public int min(int val1, int val2)
		{
			return (val1 <= val2) ? val1 : val2;
		}

		/// <summary>
		/// Determines which value is smaller
		/// </summary>
		/// <param name="val1">The first value to compare</param>
		/// <param name="val2">The second value to compare</param>
		/// <returns>Returns the smaller of the two values</returns>
		static public long min(long val1, long val2)
		{
			return (val1 <= val2) ? val1 : val2;
		}

		/// <summary>
		/// Determines which value is smaller
		/// </summary>
		/// <param name="val1">The first value to compare</param>
		/// <param name="val2">The second value to compare</param>
		/// <returns>Returns the smaller of the two values</returns>
		static public float min(float val1, float val2)
		{
			return (val1 <= val2) ? val1 : val2;
		}
		
		/// <summary>
		/// Determines which value is greater
		/// </summary>
		/// <param name="val1">The first value to compare</param>
		/// <param name="val2">The second value to compare</param>
		/// <returns>Returns the greater of the two values</returns>
		static public double max(double val1, double val2)
		{
			// As with min, ties return val1, and a NaN in val1 makes the result val2.
			return (val1 >= val2) ? val1 : val2;
		}
		
		/// <summary>
		/// Determines which value is greater
		/// </summary>
		/// <param name="val1">The first value to compare</param>
		/// <param name="val2">The second value to compare</param>
		/// <returns>Returns the greater of the two values</returns>
		static public int max(int val1, int val2)
		{
			return (val1 >= val2) ? val1 : val2;
		}

		/// <summary>
		/// Determines which value is greater
		/// </summary>
		/// <param name="val1">The first value to compare</param>
		/// <param name="val2">The second value to compare</param>
		/// <returns>Returns the greater of the two values</returns>
		static public float max(float val1, float val2)
		{
			return (val1 >= val2) ? val1 : val2;
		}

		/// <summary>
		/// Determines if a value falls within epsilon of the specified target
		/// </summary>
		/// <param name="val">The value to compare</param>
		/// <param name="target">The target to compare with</param>
		/// <param name="epsilon">The value to compare by</param>
		/// <returns>Returns a boolean value indicating whether the val is within the epsilon of the target.</returns>
		static public bool IsWithinEpsilon(double val, double target, double epsilon)
		{
			// The range is half-open: with target 2 and epsilon 0.5, a val of 1.5 is within but
			// 2.5 is not.
			return (val >= (target - epsilon) && val < (target + epsilon));
		}

		/// <summary>
		/// Aligns val on alignment pow 2 boundary.
		/// Example: alignPow2(7, 4) == 8
		/// 
		/// NOTE: This takes advantage of the fact that alignment is a power of 2!!
		/// </summary>	
		static public int alignPow2(int val, int alignment)
		{
			// The mask is all low-order ones only when alignment is a power of two, e.g. 8 gives 7
			// (binary 111).
			int alignmentMask = alignment - 1;

			// Adding the mask and then clearing the low bits rounds up to a multiple: alignPow2(9,
			// 8) is 16 & ~7 = 16, and alignPow2(8, 8) stays 8. Negative values also round upward:
			// alignPow2(-7, 4) is -4. A val within the mask of int.MaxValue wraps to a negative
			// result in an unchecked context.
			return ((val + alignmentMask) & ~alignmentMask);
		}
	}
}
