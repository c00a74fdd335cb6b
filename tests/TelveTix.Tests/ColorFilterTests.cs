/*
 * Xunit tests for the colour, tone and mask filters. Each filter runs at scale 1.0 on a tiny image
 * from Bgra.Make, and the result is read back with Bgra.At as bytes in B, G, R, A order, as the
 * expected arrays show. Run calls the image factory anew for every check and disposes only the
 * result after reading one pixel. So a single filter object can be run on many inputs, and
 * Interpolate can be checked by running the changed object. Expected values are either exact bytes
 * or a few levels wide, and several are traced from the input numbers below.
 */
using System;
using System.Drawing;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.FilterLibrary;
using Xunit;

namespace TelveTix.Tests
{
	public class ColorFilterTests
	{
		static readonly Color Clear = Color.FromArgb(0, 0, 0, 0);

		/// <summary>opaque greys 0, 64, 128, 192 and a half transparent orange (straight 200,100,50)</summary>
		static ImageLock Ramp()
		{
			// The greys are x × 64: 0, 64, 128 and 192.
			return Bgra.Make(5, 1, (x, y) => x == 4 ? Color.FromArgb(128, 200, 100, 50) : Color.FromArgb(x * 64, x * 64, x * 64));
		}

		static ImageLock Colours()
		{
			return Bgra.Make(3, 1, (x, y) => new[] { Color.Red, Color.Lime, Color.FromArgb(255, 200, 100, 50) }[x]);
		}

		static byte[] Run(StandardFilter filter, Func<ImageLock> make, int x, int y = 0)
		{
			using (ImageLock result = filter.Process(make(), 1.0))
			{
				return Bgra.At(result, x, y);
			}
		}

		static ImageLock White()
		{
			return Bgra.Make(40, 40, (x, y) => Color.White);
		}

		[Theory]
		[InlineData(false, 255)]
		[InlineData(true, 76)]
		public void Desaturate_SetsColourChannelsToLumaAndAlphaOnlyForAMask(bool lumaMask, int alpha)
		{
			// Luma of pure red is 0.299 × 255 ≈ 76 and of lime 0.587 × 255 ≈ 150. The luma mask
			// also writes that value into alpha.
			Bgra.Near(new[] { 76, 76, 76, alpha }, Run(new Desaturate(lumaMask), Colours, 0));
			Bgra.Near(new[] { 150, 150, 150, lumaMask ? 150 : 255 }, Run(new Desaturate(lumaMask), Colours, 1));
		}

		[Fact]
		public void Sepia_TintsMidtonesButKeepsBlackAndWhite()
		{
			// Greys 0, 127 and 255; black and white must come back unchanged.
			Func<ImageLock> greys = () => Bgra.Make(3, 1, (x, y) => Color.FromArgb(x * 255 / 2, x * 255 / 2, x * 255 / 2));
			Bgra.Near(new[] { 0, 0, 0, 255 }, Run(new Sepia(), greys, 0));
			Bgra.Near(new[] { 255, 255, 255, 255 }, Run(new Sepia(), greys, 2));

			byte[] mid = Run(new Sepia(), greys, 1);
			// With the default hue, blue (index 0) ends above red. Hue 0.1 turns that around.
			Assert.True(mid[0] > mid[2] + 10, string.Join(",", mid));
			byte[] warm = Run(new Sepia { Hue = 0.1 }, greys, 1);
			Assert.True(warm[2] > warm[0] + 10, string.Join(",", warm));
		}

		[Fact]
		public void HslAdjust_TintGivesTheTintHueOrGreyWithoutSaturation()
		{
			byte[] grey = Run(new HslAdjust { Mode = HslAdjust.AdjustmentMode.Tint }, Colours, 0);
			// Without tint saturation the result is the source's luma grey, 76 for red.
			Bgra.Near(new[] { 76, 76, 76, 255 }, grey);

			HslAdjust orange = new HslAdjust { Mode = HslAdjust.AdjustmentMode.Tint, TintHue = 0.1f, TintSaturation = 1f };
			byte[] red = Run(orange, Colours, 0), green = Run(orange, Colours, 1);
			// A hue of 0.1 gives red > green > blue, an orange; lime, being lighter than red,
			// gives a brighter tint.
			Assert.True(red[2] > red[1] && red[1] > red[0], string.Join(",", red));
			Assert.True(green[2] > red[2] + 50, "brighter source gives a brighter tint");
		}

		[Fact]
		public void HslAdjust_RotateTurnsTheHueByRotation()
		{
			Func<ImageLock> orange = () => Bgra.Make(1, 1, (x, y) => Color.FromArgb(200, 100, 50));
			// Default rotation leaves 200, 100, 50 unchanged.
			Bgra.Near(new[] { 50, 100, 200, 255 }, Run(new HslAdjust { Mode = HslAdjust.AdjustmentMode.Rotate }, orange, 0));

			byte[] green = Run(new HslAdjust { Mode = HslAdjust.AdjustmentMode.Rotate, Rotation = 120 }, orange, 0);
			Assert.True(green[1] > green[2] + 50 && green[1] > green[0] + 50, string.Join(",", green));
		}

		[Fact]
		public void HslAdjust_ScaleOffsetScalesAndShiftsHueSaturationAndLightness()
		{
			Func<ImageLock> orange = () => Bgra.Make(1, 1, (x, y) => Color.FromArgb(200, 100, 50));
			Bgra.Near(new[] { 50, 100, 200, 255 }, Run(new HslAdjust { Mode = HslAdjust.AdjustmentMode.ScaleOffset }, orange, 0));
			// half a turn of hue gives the complement; no saturation and 0.2 more lightness a lighter grey
			Bgra.Near(new[] { 200, 150, 50, 255 }, Run(new HslAdjust { Mode = HslAdjust.AdjustmentMode.ScaleOffset, Offset = new Hsl(0.5, 0, 0) }, orange, 0));
			// Saturation scaled to 0 gives grey. The orange's lightness is (200 + 50) / 2 / 255 ≈
			// 0.49, plus 0.2 gives 0.69, and 0.69 × 255 ≈ 176.
			Bgra.Near(new[] { 176, 176, 176, 255 }, Run(new HslAdjust { Mode = HslAdjust.AdjustmentMode.ScaleOffset, Scale = new Hsl(1, 0, 1), Offset = new Hsl(0, 0, 0.2) }, orange, 0));
		}

		[Fact]
		public void FillLight_LiftsShadowsMoreThanHighlights()
		{
			FillLight fill = new FillLight { Strength = 1 };
			byte[] black = Run(fill, Ramp, 0), dark = Run(fill, Ramp, 1), light = Run(fill, Ramp, 3);
			Bgra.Near(new[] { 0, 0, 0, 255 }, black);
			// Grey 64 must rise by more than 20 levels beyond what 192 rises.
			Assert.True(dark[1] - 64 > light[1] - 192 + 20, dark[1] + " " + light[1]);
			Assert.True(light[1] >= 192);
			// Strength 0 returns the exact input bytes.
			Assert.Equal(new byte[] { 64, 64, 64, 255 }, Run(new FillLight { Strength = 0 }, Ramp, 1));
		}

		[Fact]
		public void FillLight_MaskOnlyReturnsTheLightThatIsAdded()
		{
			byte[] light = Run(new FillLight { Strength = 1, MaskOnly = true }, Ramp, 1);
			byte[] lit = Run(new FillLight { Strength = 1 }, Ramp, 1);
			Assert.True(light[1] > 30);
			// The lit grey is 64 plus half the mask-only value, within one level.
			Assert.InRange(lit[1], 64 + light[1] / 2 - 1, 64 + light[1] / 2 + 1);
		}

		[Fact]
		public void Softlight_RaisesContrastAroundTheMiddle()
		{
			Softlight soft = new Softlight();
			byte[] dark = Run(soft, Ramp, 1), mid = Run(soft, Ramp, 2), light = Run(soft, Ramp, 3);
			Assert.True(dark[1] < 60, "dark " + dark[1]);
			// The middle grey 128 stays near 128, while 64 drops below 60 and 192 rises above 200.
			Assert.InRange(mid[1], 126, 130);
			Assert.True(light[1] > 200, "light " + light[1]);

			byte[] trimmed = Run(new Softlight { LowTrim = 1, HighTrim = 1 }, Ramp, 1);
			// Trimming both ends pulls the dark grey back up toward 64.
			Assert.True(trimmed[1] > dark[1] && trimmed[1] < 64, "trim softens the contrast " + trimmed[1]);
		}

		[Fact]
		public void Softlight_StretchBrightensButNeverAboveAlpha()
		{
			Softlight stretch = new Softlight { Strength = 0, Stretch = 1 };
			// With strength 0 only the stretch acts: 64 becomes about 77, roughly × 1.2.
			Bgra.Near(new[] { 77, 77, 77, 255 }, Run(stretch, Ramp, 1));

			// At alpha 128, straight 240, 200, 200 is stored near 120, 100, 100. Stretching lifts
			// blue to about 120, but red stops at 128, the alpha.
			byte[] pale = Run(stretch, () => Bgra.Make(1, 1, (x, y) => Color.FromArgb(128, 240, 200, 200)), 0);
			Assert.Equal(128, pale[3]);
			Assert.Equal(128, pale[2]);
			Assert.InRange(pale[0], 119, 121);
		}

		[Fact]
		public void ColorBlend_LaysTheColourOverByTheBlendAmount()
		{
			ColorBlend blend = new ColorBlend { Blend = 0.5, Color = XmlColor.FromArgb(255, 255, 0, 0) };
			// Half red over grey 64: blue and green 32, red 32 + 127.5 ≈ 160.
			Bgra.Near(new[] { 32, 32, 160, 255 }, Run(blend, Ramp, 1), 2);
		}

		[Fact]
		public void Opacity_ScalesEveryChannelOnlyBelowOne()
		{
			// In premultiplied storage every byte halves: 64 becomes 32 and alpha 255 becomes 128.
			Bgra.Near(new[] { 32, 32, 32, 128 }, Run(new Opacity { Value = 0.5 }, Ramp, 1));
			Assert.False(new Opacity().HasEffect);
			Assert.Equal(new byte[] { 64, 64, 64, 255 }, Run(new Opacity { Value = 1 }, Ramp, 1));
		}

		[Fact]
		public void ClipRestore_DefaultsLeaveTheImageAlone()
		{
			for (int x = 0; x < 5; x++)
			{
				using (ImageLock src = Ramp())
				{
					Assert.Equal(Bgra.At(src, x, 0), Run(new ClipRestore(), Ramp, x));
				}
			}
		}

		[Fact]
		public void ClipRestore_UpperAndLowerCutoffsRemapOnlyTheirEnd()
		{
			ClipRestore upper = new ClipRestore { Upper = 0.5, UpperLimit = 0.75 };
			// Above Upper 0.5 the range maps into 0.5..0.75. 192/255 ≈ 0.753 becomes 0.5 + 0.253 ×
			// 0.5 ≈ 0.626, that is 160, while 64 lies below and is kept.
			Bgra.Near(new[] { 160, 160, 160, 255 }, Run(upper, Ramp, 3));
			Bgra.Near(new[] { 64, 64, 64, 255 }, Run(upper, Ramp, 1));

			ClipRestore lower = new ClipRestore { Lower = 0.5, LowerLimit = 0.25 };
			Bgra.Near(new[] { 64, 64, 64, 255 }, Run(lower, Ramp, 0));
			// Below Lower 0.5 the range maps into 0.25..0.5: 0 becomes 64, and 64/255 ≈ 0.251
			// becomes 0.375, that is 96. 192 is kept.
			Bgra.Near(new[] { 96, 96, 96, 255 }, Run(lower, Ramp, 1));
			Bgra.Near(new[] { 192, 192, 192, 255 }, Run(lower, Ramp, 3));
		}

		[Fact]
		public void ClipRestore_BlursOnlyAboveHalf()
		{
			Func<ImageLock> edge = () => Bgra.Make(8, 1, (x, y) => x < 4 ? Color.Black : Color.White);
			// Pixel 3 is the last black one; it stays 0 at blur 0.5 and is lifted above 20 at 0.6.
			Assert.Equal(0, Run(new ClipRestore { Blur = 0.5 }, edge, 3)[1]);
			Assert.True(Run(new ClipRestore { Blur = 0.6 }, edge, 3)[1] > 20);
		}

		[Fact]
		public void Focus_HighlightStrengthSpreadsBrightSpots()
		{
			Func<ImageLock> dot = () => Bgra.Make(21, 21, (x, y) => x == 10 && y == 10 ? Color.White : Color.FromArgb(40, 40, 40));
			// The default Focus leaves the grey three pixels from the dot at 40.
			Assert.Equal(new byte[] { 40, 40, 40, 255 }, Run(new Focus(), dot, 13, 10));

			byte[] plain = Run(new Focus { Blur = 0.5 }, dot, 12, 10);
			byte[] strong = Run(new Focus { Blur = 0.5, Upper = 0.8, UpperLimit = 20 }, dot, 12, 10);
			Assert.True(plain[1] > 40, "blurred " + plain[1]);
			// Raising Upper and UpperLimit makes the spread dot brighter by more than 20 levels.
			Assert.True(strong[1] > plain[1] + 20, plain[1] + " " + strong[1]);
		}

		[Fact]
		public void Vignette_DarkensCornersNotCentre()
		{
			Vignette black = new Vignette { ExteriorEffectType = Vignette.EffectType.Black };
			Bgra.Near(new[] { 255, 255, 255, 255 }, Run(black, White, 20, 20));
			// The centre stays white while both opposite corners fall below 30.
			Assert.True(Run(black, White, 0, 0)[1] < 30);
			Assert.True(Run(black, White, 39, 39)[1] < 30);
		}

		[Fact]
		public void Vignette_RulesOfStrengthShapeAndExterior()
		{
			byte[] half = Run(new Vignette { ExteriorEffectType = Vignette.EffectType.Black, Strength = 0.5 }, White, 0, 0);
			Assert.InRange(half[1], 110, 150);

			byte[] clear = Run(new Vignette { ExteriorEffectType = Vignette.EffectType.Transparent }, White, 0, 0);
			Assert.True(clear[3] < 30);

			// EffectType None returns the exact white bytes.
			Assert.Equal(new byte[] { 255, 255, 255, 255 }, Run(new Vignette { ExteriorEffectType = Vignette.EffectType.None }, White, 0, 0));

			Vignette rect = new Vignette { ExteriorEffectType = Vignette.EffectType.Black };
			Vignette oval = new Vignette { ExteriorEffectType = Vignette.EffectType.Black, MaskType = Vignette.VignetteMaskType.Ellipse };
			// At (8,8), near the corner, the ellipse mask darkens more than the default rectangle.
			Assert.True(Run(oval, White, 8, 8)[1] + 30 < Run(rect, White, 8, 8)[1]);
		}

		[Fact]
		public void MaskGenerator_KeepsTheLumaBandAsWhite()
		{
			Func<ImageLock> greys = () => Bgra.Make(4, 1, (x, y) => new[] { Color.White, Color.FromArgb(242, 242, 242), Color.FromArgb(128, 128, 128), Color.Red }[x]);
			MaskGenerator gen = new MaskGenerator();
			Bgra.Near(new[] { 255, 255, 255, 255 }, Run(gen, greys, 0));
			byte[] ramp = Run(gen, greys, 1);
			Assert.InRange(ramp[3], 100, 155);
			Assert.Equal(ramp[3], ramp[0]);
			// Grey 128 lies outside the default band and comes back all zero.
			Assert.Equal(new byte[4], Run(gen, greys, 2));

			MaskGenerator band = new MaskGenerator { Start = 0.1, End = 0.3, StartRamp = 0, EndRamp = 0.1 };
			// The band 0.1–0.3 holds red's luma of about 0.299, while white falls outside it.
			Bgra.Near(new[] { 255, 255, 255, 255 }, Run(band, greys, 3), 8);
			Assert.Equal(new byte[4], Run(band, greys, 0));
		}

		[Fact]
		public void SimpleMask_ShowsTheMaskOnlyOrAppliesIt()
		{
			SimpleMask show = new SimpleMask { Mode = SimpleMask.MaskMode.MaskOnly };
			Func<ImageLock> red = () => Bgra.Make(40, 20, (x, y) => Color.Red);
			Bgra.Near(new[] { 255, 255, 255, 255 }, Run(show, red, 5, 10), 0);
			Bgra.Near(new[] { 0, 0, 0, 255 }, Run(show, red, 35, 10), 0);

			SimpleMask effect = new SimpleMask { Mode = SimpleMask.MaskMode.Effect };
			Bgra.Near(new[] { 0, 0, 255, 255 }, Run(effect, red, 5, 10), 0);
			// Effect mode keeps red inside the default mask on the left and clears every byte at x
			// 35.
			Assert.Equal(new byte[4], Run(effect, red, 35, 10));
			// the default mode, Disabled, leaves the image alone
			Bgra.Near(new[] { 0, 0, 255, 255 }, Run(new SimpleMask(), red, 35, 10), 0);

			// Setting Type replaces the Mask object, which clears the corner.
			effect.Type = MaskDefinition.Type.Ellipse;
			Assert.IsType<EllipseMask>(effect.Mask);
			Assert.Equal(new byte[4], Run(effect, red, 0, 0));
		}

		[Theory]
		[InlineData(0, 0.5, 1, 5, 10, 35, 10)]
		[InlineData(180, 0.5, 1, 35, 10, 5, 10)]
		[InlineData(90, 0.5, 1, 20, 2, 20, 17)]
		[InlineData(0, 0.25, 1, 5, 10, 15, 10)]
		[InlineData(0, 0.5, 0.5, 5, 10, 35, 10)]
		public void WipeMask_KeepsTheSideBeforeTheProgressLine(double angle, double progress, double strength, int xIn, int yIn, int xOut, int yOut)
		{
			WipeMask wipe = new WipeMask { Angle = angle, Progress = progress, Strength = strength };
			Func<ImageLock> img = () => Bgra.Make(40, 20, (x, y) => Color.White);
			Assert.Equal(255, Run(wipe, img, xIn, yIn)[3]);
			// Outside the line alpha is 255 × (1 − strength): 0 at strength 1 and about 127 at
			// 0.5. Angle 180 swaps the sides, 90 keeps the top, and progress 0.25 moves the line
			// left of x 15.
			Assert.InRange(Run(wipe, img, xOut, yOut)[3], 255 * (1 - strength) - 1, 255 * (1 - strength) + 1);
		}

		[Theory]
		[InlineData(0, 0, 0, 0)]
		[InlineData(1, 0, 255, 0)]
		[InlineData(0, 1, 0, 255)]
		public void BarMask_KeepsTheBarAndTheChosenRegions(double leading, double trailing, int after, int before)
		{
			BarMask bar = new BarMask { LeadingRegion = leading, TrailingRegion = trailing };
			Func<ImageLock> img = () => Bgra.Make(40, 20, (x, y) => Color.White);
			Assert.Equal(255, Run(bar, img, 19, 10)[3]);
			// Leading 1 keeps the right side (x 35) and trailing 1 the left (x 3); the bar at x 19
			// stays either way.
			Assert.Equal(after, Run(bar, img, 35, 10)[3]);
			Assert.Equal(before, Run(bar, img, 3, 10)[3]);
		}

		[Fact]
		public void RectangleMask_KeepsTheRectangleWhereItIsPlaced()
		{
			Func<ImageLock> img = () => Bgra.Make(40, 20, (x, y) => Color.White);
			RectangleMask rect = new RectangleMask();
			Assert.Equal(255, Run(rect, img, 20, 10)[3]);
			Assert.Equal(0, Run(rect, img, 3, 10)[3]);
			Assert.Equal(0, Run(rect, img, 20, 2)[3]);

			// XPosition 0.25 moves the rectangle left, taking in x 3 and leaving out x 25.
			RectangleMask moved = new RectangleMask { XPosition = 0.25 };
			Assert.Equal(255, Run(moved, img, 3, 10)[3]);
			Assert.Equal(0, Run(moved, img, 25, 10)[3]);

			RectangleMask inverted = new RectangleMask { Inverted = true, Blur = 0.1 };
			// Inverted, the centre goes nearly clear and the corner stays nearly opaque despite
			// the blur.
			Assert.True(Run(inverted, img, 20, 10)[3] < 10);
			Assert.True(Run(inverted, img, 0, 0)[3] > 245);
		}

		[Fact]
		public void EllipseMask_CutsTheCornersOfItsBox()
		{
			Func<ImageLock> img = () => Bgra.Make(40, 40, (x, y) => Color.White);
			EllipseMask ellipse = new EllipseMask { Width = 1, Height = 1 };
			Assert.Equal(255, Run(ellipse, img, 20, 20)[3]);
			Assert.Equal(255, Run(ellipse, img, 2, 20)[3]);
			// Relative to the half sizes of 20 px, (2,20) is 0.9 from the centre and inside, while
			// (3,3) is about 0.85 on each axis, 0.85² × 2 ≈ 1.45, and outside.
			Assert.Equal(0, Run(ellipse, img, 3, 3)[3]);

			EllipseMask inverted = new EllipseMask { Width = 1, Height = 1, Inverted = true };
			Assert.Equal(0, Run(inverted, img, 20, 20)[3]);
			Assert.Equal(255, Run(inverted, img, 3, 3)[3]);

			EllipseMask soft = new EllipseMask { Blur = 0.2 };
			Assert.InRange(Run(soft, img, 20, 10)[3], 20, 235);
		}

		[Fact]
		public void Interpolate_MovesDisplayedNumbersOfTheSameFilterType()
		{
			Opacity from = new Opacity { Value = 1 };
			// Halfway between 1 and 0 gives opacity 0.5, so the grey halves as above.
			from.Interpolate(new Opacity { Value = 0 }, 0.5);
			Bgra.Near(new[] { 32, 32, 32, 128 }, Run(from, Ramp, 1));

			Vignette a = new Vignette { Strength = 0 };
			Vignette b = new Vignette { Strength = 1 };
			((RectangleMask)b.VignetteMask).Width = 0.4;
			a.Interpolate(b, 0.25);
			Assert.Equal(0.25, a.Strength, 6);
			// The mask width moves a quarter of the way from a's default to 0.4. So 0.7 implies a
			// default of 0.8: 0.8 + (0.4 − 0.8) × 0.25.
			Assert.Equal(0.7, ((RectangleMask)a.VignetteMask).Width, 6);

			// A filter of another type leaves a unchanged.
			a.Interpolate(new Opacity { Value = 0 }, 1);
			Assert.Equal(0.25, a.Strength, 6);

			ClipRestore c = new ClipRestore { Upper = 0, Scale = 0 };
			c.Interpolate(new ClipRestore { Upper = 1, Scale = 1 }, 0.5);
			Assert.Equal(0.5, c.Upper, 6);
			// Upper is interpolated but Scale is not, and Glint's Streaks below stay at 2.
			Assert.Equal(0, c.Scale);

			Glint g = new Glint { Streaks = 2 };
			g.Interpolate(new Glint { Streaks = 4 }, 0.75);
			Assert.Equal(2, g.Streaks);
		}
	}
}
