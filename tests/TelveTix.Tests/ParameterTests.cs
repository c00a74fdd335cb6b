/*
 * Checks the evaluators and curves that turn a position into a number or a colour. An evaluator
 * folds each child's value into a running result by the child's peer combine mode, and Level
 * scales the result. A synthesizer also combines its own value with its children by ChildCombiner.
 * GradientEvaluator, Curve and Spline interpolate between values stored at positions. Gradient
 * does the same for colours and bakes them into lookup tables.
 */
using System;
using System.Runtime.InteropServices;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.ParamLibrary;
using Xunit;

namespace TelveTix.Tests
{
	public class ParameterTests
	{
		/// <summary>
		/// Sets the peer combine mode and returns the same evaluator, so a child can be built and
		/// added in one expression.
		/// </summary>
		static Evaluator With(Evaluator evaluator, Evaluator.CombineMode peer)
		{
			evaluator.PeerCombiner = peer;
			return evaluator;
		}

		[Fact]
		public void EvaluatorsCombineInOrderAndScaleByLevel()
		{
			Evaluator root = new Evaluator();
			root.Children.Add(new ConstantEvaluator(3, Evaluator.CombineMode.Add));
			root.Children.Add(With(new SegmentEvaluator(0, 10), Evaluator.CombineMode.Multiply));
			root.Children.Add(With(new SineEvaluator(0, 1), Evaluator.CombineMode.Subtract));
			root.Children.Add(new ConstantEvaluator(5, Evaluator.CombineMode.Min));
			GradientEvaluator ramp = new GradientEvaluator();
			ramp.AddValue(0, 10);
			ramp.AddValue(1, 20);
			root.Children.Add(With(ramp, Evaluator.CombineMode.Max));
			root.Level = 2;

			// 3 * 2.5 - sin(pi/2) = 6.5, min 5, max 12.5, times 2
			Assert.Equal(25, root.Evaluate(0.25), 9);
			// at 0, 1 and 2 the gradient (10, 20, 20) is the largest, times 2
			Assert.Equal(new double[] { 20, 40, 40 }, root.EvaluateRange(0, 2, 3));
			// A single sample is taken at the start of the range, giving 10 x 2 = 20; zero samples
			// give null rather than an empty array.
			Assert.Equal(new double[] { 20 }, root.EvaluateRange(0, 2, 1));
			Assert.Null(root.EvaluateRange(0, 2, 0));
		}

		[Theory]
		[InlineData(Evaluator.CombineMode.Multiply, 3, 4, 12)]
		[InlineData(Evaluator.CombineMode.Min, 3, 5, 3)]
		[InlineData(Evaluator.CombineMode.Max, -3, -5, -3)]
		public void TheFirstPeerStartsTheResult(Evaluator.CombineMode mode, double first, double second, double expected)
		{
			Evaluator root = new Evaluator();
			root.Children.Add(new ConstantEvaluator(first, mode));
			root.Children.Add(new ConstantEvaluator(second, mode));
			// The first child's value is taken as is, not combined with a zero start. Multiply
			// gives 3 x 4 = 12 instead of 0, and Max over -3 and -5 gives -3 instead of 0.
			Assert.Equal(expected, root.Evaluate(0), 9);
		}

		[Fact]
		public void ASynthesizerCombinesWithItsChildren()
		{
			ConstantEvaluator constant = new ConstantEvaluator(4, Evaluator.CombineMode.Add);
			constant.Children.Add(new SegmentEvaluator(0, 1));
			// The constant combines with its child by Add: 4 + 0.5 from the 0-to-1 segment at 0.5
			// = 4.5. With Multiply and Level 0.5, the result is 4 x 0.5 x 0.5 = 1.
			Assert.Equal(4.5, constant.Evaluate(0.5), 9);

			constant.ChildCombiner = Evaluator.CombineMode.Multiply;
			constant.Level = 0.5;
			Assert.Equal(1, constant.Evaluate(0.5), 9);
			Assert.True(constant.IsSynthesizer);
			Assert.False(new Evaluator().IsSynthesizer);

			SineEvaluator sine = new SineEvaluator();
			sine.Phase = 0.25;
			sine.Frequency = 2;
			// The expected -1 fits the phase shifting the position before the frequency scales it:
			// sin(2π x 2 x (0.125 + 0.25)) = sin(1.5π) = -1.
			Assert.Equal(-1, sine.Evaluate(0.125), 9);
		}

		[Theory]
		[InlineData(-1, 10)]
		[InlineData(0.25, 12.5)]
		[InlineData(1, 20)]
		[InlineData(1.5, 35)]
		[InlineData(3, 50)]
		public void GradientEvaluatorInterpolatesAndHoldsItsEnds(double at, double expected)
		{
			GradientEvaluator gradient = new GradientEvaluator();
			gradient.AddValue(2, 50);
			gradient.AddValue(0, 10);
			gradient.AddValue(1, 20);
			// Keys are added out of order and still sorted by position. Between keys, values
			// interpolate linearly: 0.25 gives 10 + 0.25 x 10 = 12.5, and 1.5 gives 20 + 0.5 x 30
			// = 35. Beyond either end the end value holds.
			Assert.Equal(expected, gradient.Evaluate(at), 9);
		}

		[Theory]
		[InlineData(0, 0, 0.5, 0.5)]
		[InlineData(1, 0, 0.5, 0.875)]
		[InlineData(0, -1, 0.5, 0.125)]
		[InlineData(0, 0, 2, 1)]
		[InlineData(0, 0, -1, 0)]
		public void CurveFollowsTheBezierHandles(double right, double left, double at, double expected)
		{
			Curve curve = new Curve();
			curve.AddValue(1, new BezierValue(1, left, 0));
			curve.AddValue(0, new BezierValue(0, 0, right));
			// The expected values fit a cubic Bézier whose control values are 0 + right and 1 +
			// left. At 0.5 this is (0 + 3 + 3 + 1) / 8 = 0.875 for right 1, and (0 + 0 + 0 + 1) /
			// 8 = 0.125 for left -1. Outside 0 to 1 the end values hold.
			Assert.Equal(expected, curve.Evaluate(at), 9);
		}

		[Theory]
		[InlineData(0, 0, 0, 0.5625)]
		[InlineData(1, 0, 0, 0.5)]
		[InlineData(0, 0, -1, 0.625)]
		public void SplinePassesItsKeysShapedByTensionContinuityAndBias(double tension, double continuity, double bias, double atHalf)
		{
			Spline spline = new Spline(Spline.SplineType.TCB);
			spline.AddValue(0, new TCBValue(0, tension, continuity, bias));
			spline.AddValue(1, 1);
			spline.AddValue(2, 0);

			// The spline passes exactly through its key values at key positions and holds the last
			// value past the last key. Tension, continuity and bias on the first key change the
			// shape between keys.
			Assert.Equal(atHalf, spline.Evaluate(0.5), 9);
			Assert.Equal(1, spline.Evaluate(1), 9);
			Assert.Equal(0, spline.Evaluate(5), 9);
		}

		[Fact]
		public void SplineReverseLookupFindsTheKeyOfAValue()
		{
			Spline spline = new Spline(Spline.SplineType.CatmullRom);
			spline.AddValue(0, 0);
			spline.AddValue(1, 1);
			spline.AddValue(2, 4);

			// The keys rise 0, 1, 4, so each value has one position. Looking up a key's value
			// returns that key exactly, and values between keys are found to two decimals.
			Assert.Equal(1, spline.ReverseLookup(1));
			Assert.Equal(1.5, spline.ReverseLookup(spline.Evaluate(1.5)), 2);
			Assert.Equal(0.25, spline.ReverseLookup(spline.Evaluate(0.25)), 2);
		}

		[Fact]
		public void GradientGivesColoursAndLookupTables()
		{
			Gradient gradient = new Gradient();
			gradient.AddGradientPoint(1, XmlColorFloat.FromArgb(255, 0, 0, 255));
			gradient.AddGradientPoint(0, XmlColorFloat.FromArgb(255, 255, 0, 0));

			XmlColorFloat middle = gradient.GetColor(0.5);
			// Halfway between red and blue, each of those channels is at half. The three-entry
			// table samples positions 0, 0.5 and 1, so red falls 1, 0.5, 0.
			Assert.Equal(0.5f, middle.Red, 5);
			Assert.Equal(0.5f, middle.Blue, 5);
			Assert.Equal(1f, middle.Alpha, 5);
			Assert.Equal(new float[] { 1, 0.5f, 0 }, gradient.GetFloatChannelLUT(3, ColorChannel.Red));

			ARGBPACKED[] lut = gradient.GetLUT(256);
			Assert.Equal(255, lut[0].r);
			Assert.Equal(0, lut[0].b);
			// Entry i stands for position i / 255. At entry 127, red is (1 - 127/255) x 255 = 128,
			// and at entry 128, blue is 128.
			Assert.Equal(128, lut[127].r);
			Assert.Equal(128, lut[128].b);
			Assert.Equal(255, lut[255].b);

			// the table is handed to native code as B,G,R,A bytes per entry
			byte[] bytes = new byte[8];
			// The array is pinned so its raw memory can be copied. Entry 1 reads B 1 and R 254,
			// one step in from pure red.
			GCHandle pin = GCHandle.Alloc(lut, GCHandleType.Pinned);
			Marshal.Copy(pin.AddrOfPinnedObject(), bytes, 0, 8);
			pin.Free();
			Assert.Equal(new byte[] { 0, 0, 255, 255, 1, 0, 254, 255 }, bytes);
		}

		[Fact]
		public void PackedColoursAreClamped()
		{
			Gradient gradient = new Gradient();
			gradient.AddGradientPoint(0, XmlColorFloat.FromArgb(0.5f, 2f, -1f, 0.5f));
			ARGBPACKED packed = gradient.GetPackedColor(0.3);
			// A single gradient point gives its colour at any position. Channels are clamped to
			// 0..1 and then scaled to bytes: alpha 0.5 becomes 128, red 2 becomes 255 and green -1
			// becomes 0.
			Assert.Equal(128, packed.a);
			Assert.Equal(255, packed.r);
			Assert.Equal(0, packed.g);
			Assert.Equal(128, packed.b);
		}
	}
}
