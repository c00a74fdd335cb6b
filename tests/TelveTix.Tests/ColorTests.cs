/*
 * Xunit tests for colour maths: ColorSpaceConverter between sRGB and other spaces, ColorScheme
 * harmonies built in Lch, ColorMatrixClass transforms, and parsing and writing XmlColor strings.
 * Convert builds a converter for one pair of spaces and returns three floats. Near compares
 * component by component with an absolute tolerance, and Luminance uses the 0.299, 0.587, 0.114
 * weights that the matrix tests check against.
 */
using System;
using System.Drawing;
using TelveTix.CoreGraphics;
using Xunit;
using Space = TelveTix.CoreGraphics.ColorSpaceConverter.ColorSpace;

namespace TelveTix.Tests
{
	public class ColorTests
	{
		static float[] Convert(Space from, Space to, params float[] c)
		{
			float[] result = new float[3];
			new ColorSpaceConverter(from, to).Convert(c[0], c[1], c[2], out result[0], out result[1], out result[2]);
			return result;
		}

		static void Near(float[] expected, float[] actual, double tolerance)
		{
			for (int i = 0; i < 3; i++)
			{
				Assert.True(Math.Abs(expected[i] - actual[i]) <= tolerance, string.Format("component {0}: expected {1}, got {2}", i, expected[i], actual[i]));
			}
		}

		static float[] Rgb(XmlColorFloat c)
		{
			return new float[] { c.Red, c.Green, c.Blue };
		}

		static double Luminance(XmlColorFloat c)
		{
			return 0.299 * c.Red + 0.587 * c.Green + 0.114 * c.Blue;
		}

		[Fact]
		public void ConverterGivesKnownValues()
		{
			// sRGB white maps to the D65 white point in XYZ on a 0..100 scale.
			Near(new float[] { 95.05f, 100f, 108.9f }, Convert(Space.sRGBPrime, Space.XYZ, 1, 1, 1), 1e-2);
			Assert.Equal(53.2, Convert(Space.sRGBPrime, Space.Lab, 1, 0, 0)[0], 1);
			Near(new float[] { 0f, 1f, 1f }, Convert(Space.sRGBPrime, Space.HSV, 1, 0, 0), 1e-4);
			Near(new float[] { 120f, 1f, 1f }, Convert(Space.sRGBPrime, Space.HSV, 0, 1, 0), 1e-3);
			Near(new float[] { 0.214f, 0, 1 }, Convert(Space.sRGBPrime, Space.sRGBLinear, 0.5f, 0, 1), 1e-3);
			// 0.02 is below the sRGB curve's threshold, so it takes the linear segment and is
			// divided by 12.92.
			Near(new float[] { 0.02f / 12.92f, 0, 1 }, Convert(Space.sRGBPrime, Space.sRGBLinear, 0.02f, 0, 1), 1e-6);
			Near(new float[] { 1f, 1f, 1f }, Convert(Space.sRGBPrime, Space.sRGBPrime, 1, 1, 1), 0);

			// white has no chroma
			foreach (Space space in new Space[] { Space.Lab, Space.Luv })
			{
				float[] white = Convert(Space.sRGBPrime, space, 1, 1, 1);
				Assert.InRange(Math.Abs(white[1]) + Math.Abs(white[2]), 0, 0.05);
				Assert.Equal(100, white[0], 1);
				Assert.True(white[0] > Convert(Space.sRGBPrime, space, 0.5f, 0.5f, 0.5f)[0]);
			}
			Assert.Throws<ArgumentException>(() => new ColorSpaceConverter(Space.sRGBPrime, Space.Undefined));
		}

		[Theory]
		[InlineData(Space.sRGBLinear)]
		[InlineData(Space.HSV)]
		[InlineData(Space.XYZ)]
		[InlineData(Space.Lab)]
		[InlineData(Space.Lch)]
		[InlineData(Space.Luv)]
		[InlineData(Space.Lsh)]
		public void ConversionsRoundTrip(Space space)
		{
			// The list includes black, white and a channel of 0.02 on the linear segment, all of
			// which must come back within 2e-3.
			float[][] colors = { new float[] { 1, 1, 1 }, new float[] { 1, 0, 0 }, new float[] { 0.02f, 0.5f, 0.9f }, new float[] { 0.2f, 0.6f, 0.3f }, new float[] { 0, 0, 0 } };
			foreach (float[] color in colors)
			{
				float[] there = Convert(Space.sRGBPrime, space, color);
				Near(color, Convert(space, Space.sRGBPrime, there), 2e-3);
			}
		}

		[Fact]
		public void SchemeRotatesHueInLchAndStepsLightness()
		{
			ColorScheme scheme = new ColorScheme();
			scheme.PrimaryColor = XmlColorFloat.FromArgb(1f, 0.5f, 0.4f, 0.4f);
			float[] primary = Convert(Space.sRGBPrime, Space.Lch, 0.5f, 0.4f, 0.4f);

			// Two hue steps give four colours per row: index 0 at the primary's lightness and
			// index 3 at a quarter of it.
			scheme.HueSteps = 2;
			scheme.Harmony = ColorScheme.HarmonyPreset.Triadic;
			XmlColorFloat[][] colors = scheme.Scheme;

			Assert.Equal(3, colors.Length);
			Near(Rgb(scheme.PrimaryColor), Rgb(colors[0][0]), 2e-3);
			for (int i = 0; i < 3; i++)
			{
				Assert.Equal(4, colors[i].Length);
				float[] lch = Convert(Space.sRGBPrime, Space.Lch, Rgb(colors[i][0]));
				Assert.Equal(primary[0], lch[0], 2);
				// Adding 900 keeps the value positive before % 360, and subtracting 180 folds the
				// hue difference into −180..180. For a difference of exactly 120 × i the result is
				// 0.
				Assert.InRange((lch[2] - primary[2] - 120 * i + 900) % 360 - 180, -0.5, 0.5);
				Assert.Equal(primary[0] * 0.25f, Convert(Space.sRGBPrime, Space.Lch, Rgb(colors[i][3]))[0], 2);
			}

			scheme.Harmony = ColorScheme.HarmonyPreset.Analogous;
			scheme.HueSteps = 1;
			colors = scheme.Scheme;
			Assert.Equal(3, colors.Length);
			// Analogous with one step still gives three rows, and the primary sits in the middle
			// row.
			Assert.DoesNotContain(null, colors);
			Near(Rgb(scheme.PrimaryColor), Rgb(colors[1][0]), 2e-3);
		}

		[Fact]
		public void HueRotationTurnsRedToGreen()
		{
			ColorMatrixClass matrix = new ColorMatrixClass();
			// A third of a turn, in radians, turns red to green. The second argument, when true,
			// keeps luminance, and a full turn is then the identity.
			matrix.HueRotate((float)(2 * Math.PI / 3), false);
			Near(new float[] { 0, 1, 0 }, Rgb(matrix.TransformColor(XmlColorFloat.FromArgb(1f, 1f, 0f, 0f))), 1e-4);

			ColorMatrixClass full = new ColorMatrixClass();
			full.HueRotate((float)(2 * Math.PI), true);
			Near(new float[] { 0.2f, 0.6f, 0.3f }, Rgb(full.TransformColor(XmlColorFloat.FromArgb(1f, 0.2f, 0.6f, 0.3f))), 1e-4);
		}

		[Fact]
		public void HueRotationCanKeepLuminance()
		{
			XmlColorFloat color = XmlColorFloat.FromArgb(1f, 0.2f, 0.6f, 0.9f);
			for (int degrees = 30; degrees < 360; degrees += 90)
			{
				ColorMatrixClass matrix = new ColorMatrixClass();
				matrix.HueRotate((float)(degrees * Math.PI / 180), true);
				Assert.Equal(Luminance(color), Luminance(matrix.TransformColor(color)), 4);
			}
		}

		[Fact]
		public void SaturationAndColorizeWorkFromLuminance()
		{
			ColorMatrixClass grey = new ColorMatrixClass();
			grey.Saturation(0);
			// Saturation 0 gives the red's luminance, 0.299, in every channel.
			Near(new float[] { 0.299f, 0.299f, 0.299f }, Rgb(grey.TransformColor(XmlColorFloat.FromArgb(1f, 1f, 0f, 0f))), 1e-5);

			ColorMatrixClass same = new ColorMatrixClass();
			same.Saturation(1);
			Near(new float[] { 0.2f, 0.6f, 0.3f }, Rgb(same.TransformColor(XmlColorFloat.FromArgb(1f, 0.2f, 0.6f, 0.3f))), 1e-5);

			// colorize reads the grey level, tints it with the hue and keeps its luminance
			ColorMatrixClass red = new ColorMatrixClass();
			red.Colorize(0, 1);
			Near(new float[] { 1, 0, 0 }, Rgb(red.TransformColor(XmlColorFloat.FromArgb(1f, 0.299f, 0.299f, 0.299f))), 1e-4);
			ColorMatrixClass green = new ColorMatrixClass();
			// The hue argument is a fraction of a turn: 1/3 is green, and the luminance of 0.4 is
			// kept.
			green.Colorize(1f / 3, 1);
			XmlColorFloat tinted = green.TransformColor(XmlColorFloat.FromArgb(1f, 0.4f, 0.4f, 0.4f));
			Assert.True(tinted.Green > tinted.Red && tinted.Green > tinted.Blue);
			Assert.Equal(0.4, Luminance(tinted), 4);
			ColorMatrixClass untinted = new ColorMatrixClass();
			untinted.Colorize(0.7f, 0);
			Near(new float[] { 0.4f, 0.4f, 0.4f }, Rgb(untinted.TransformColor(XmlColorFloat.FromArgb(1f, 0.4f, 0.4f, 0.4f))), 1e-4);
		}

		[Fact]
		public void TransformImageAndTransformColorApplyTheStepsInOrder()
		{
			ColorMatrixClass matrix = new ColorMatrixClass();
			// The second argument acts on red. 255 is scaled to 0.5, shifted to 0.75 and stored as
			// 191, while green and blue 128 stay.
			matrix.Scale(1, 0.5f, 1, 1);
			matrix.Translate(0, 0.25f, 0, 0);
			using (ImageLock source = ImageManager.Instance.GetFilledImageLock(4, 4, TelveTix.CoreGraphics.PixelFormat.PArgb32bpp, Color.FromArgb(255, 255, 0, 128)))
			using (ImageLock result = matrix.TransformImage(source, false))
			using (Bitmap bmp = NodePixels.Copy(result))
			{
				// scaled, then offset: 1 * 0.5 + 0.25
				NodePixels.Is(bmp, 2, 2, 191, 0, 128);
				Assert.Equal(255, bmp.GetPixel(2, 2).A);
			}

			XmlColorFloat color = matrix.TransformColor(XmlColorFloat.FromArgb(1f, 1f, 0f, 0.5f));
			Near(new float[] { 0.75f, 0f, 0.5f }, Rgb(color), 1e-4);
			Assert.Equal(1f, color.Alpha, 4);
		}

		[Theory]
		[InlineData("none", 0, 0, 0, 0, null)]
		[InlineData("#f80", 255, 255, 136, 0, null)]
		[InlineData("#00FF7f", 255, 0, 255, 127, null)]
		[InlineData("#800000ff", 128, 0, 0, 255, null)]
		[InlineData("red", 255, 255, 0, 0, null)]
		[InlineData(" url(#ramp) ", 255, 0, 0, 0, "ramp")]
		public void XmlColorReadsSvgColourStrings(string text, int a, int r, int g, int b, string url)
		{
			XmlColor color = new XmlColor();
			color._colorstring = text;
			Assert.Equal(Color.FromArgb(a, r, g, b).ToArgb(), color.Color.ToArgb());
			Assert.Equal(url, color.Url);

			XmlColor copy = new XmlColor();
			// Writing back the string read from the first colour must rebuild the same colour and
			// url.
			copy._colorstring = color._colorstring;
			Assert.Equal(color.Color.ToArgb(), copy.Color.ToArgb());
			Assert.Equal(url, copy.Url);
		}

		[Fact]
		public void XmlColorWritesAlphaFirstHex()
		{
			// The hex puts alpha first, as #AARRGGBB.
			Assert.Equal("#12345678", XmlColor.FromArgb(0x12, 0x34, 0x56, 0x78)._colorstring);
			Assert.Equal("#00000000", XmlColor.FromArgb(0, 0, 0, 0)._colorstring);
			// Each FromArgb call returns a new instance, even for equal values.
			Assert.NotSame(XmlColor.FromArgb(0, 0, 0, 0), XmlColor.FromArgb(0, 0, 0, 0));
		}
	}
}
