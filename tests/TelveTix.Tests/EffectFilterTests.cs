/*
 * Runs each effect filter on a small generated image and checks chosen pixels for colour, alpha or
 * channel sums, with probe points placed inside, just outside or well away from the drawn shape.
 * Each test builds a filter, sets its properties, passes it to Px.Run with an image inside a using
 * block, and asserts on the result. Bounds growth is checked separately through ModifyBoundingRect
 * without rendering anything.
 */
using System;
using System.Drawing;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.FilterLibrary;
using Xunit;

namespace TelveTix.Tests
{
	public class EffectFilterTests
	{
		/// <summary>
		/// Fully transparent black background; all four channels are zero, so tests read only its
		/// alpha.
		/// </summary>
		static readonly Color Clear = Color.FromArgb(0, 0, 0, 0);
		/// <summary>
		/// 120 is the channel sum of a (40, 40, 40) pixel, which the GlowPro test expects for
		/// untouched background, so a sum of exactly Grey means the filter left a pixel alone and
		/// Grey + 15 or more means it brightened it.
		/// </summary>
		static readonly int Grey = 3 * 40;

		/// <summary>a white opaque square of 16 px at (16, 16) on a 48x48 transparent image</summary>
		static ImageLock Square()
		{
			// White covers columns and rows 16 to 31, so x = 32 is the first pixel outside the
			// right edge.
			return Px.Make(48, 48, (x, y) => x >= 16 && x < 32 && y >= 16 && y < 32 ? Color.White : Clear);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void GlowTintsTheEdgeOfTheShapeOnItsSide(bool inner)
		{
			Glow glow = new Glow();
			glow.Amount = 0.2;
			glow.InnerGlow = inner;
			// (33, 24) is two pixels right of the square, (30, 24) two pixels inside its edge,
			// (24, 24) its centre and (44, 24) twelve pixels out.
			using (ImageLock img = Px.Run(glow, Square()))
			{
				Color outside = Px.At(img, 33, 24);
				// In both modes the pixel just outside must gain alpha and be warm, with blue at
				// least 21 below red.
				Assert.True(outside.A > 0 && outside.B < outside.R - 20);
				// Only the inner glow may recolour the pixel just inside the edge, and neither
				// mode may touch the centre.
				Assert.Equal(!inner, Px.At(img, 30, 24) == Px.White);
				Assert.Equal(Px.White, Px.At(img, 24, 24));
				// At Amount 0.2 the outer glow must not reach twelve pixels past the edge; inner
				// glow is not checked there.
				if (!inner)
					Assert.Equal(0, Px.At(img, 44, 24).A);
			}
		}

		[Theory]
		[InlineData(0.1, true)]
		[InlineData(0.0, false)]
		public void DropShadowFallsBelowAndRightOfTheShape(double amount, bool shadow)
		{
			DropShadow drop = new DropShadow();
			drop.Amount = amount;
			drop.HorizontalOffset = 0.1;
			drop.VerticalOffset = 0.1;
			using (ImageLock img = Px.Run(drop, Square()))
			{
				// (34, 34) is three pixels past the square's bottom-right corner at (31, 31); with
				// offsets of 0.1 it gets alpha above 60 only when Amount is nonzero, and its
				// colour channels must be zero either way.
				Color below = Px.At(img, 34, 34);
				Assert.Equal(shadow, below.A > 60);
				Assert.Equal(0, below.R | below.G | below.B);
				// Nothing may land up and left at (13, 13), and the square's own corner stays
				// white, so the shadow is drawn beneath the shape.
				Assert.Equal(0, Px.At(img, 13, 13).A);
				Assert.Equal(Px.White, Px.At(img, 31, 31));
			}
		}

		[Fact]
		public void EffectFiltersGrowTheirBoundsByTheirReach()
		{
			RectangleF rect = new RectangleF(0, 0, 48, 48);
			Glow glow = new Glow();
			glow.Amount = 0.2;
			DropShadow drop = new DropShadow();
			drop.Amount = 0.1;
			drop.HorizontalOffset = 0.1;
			drop.VerticalOffset = 0.1;

			RectangleF glowRect = glow.ModifyBoundingRect(rect, 1.0), dropRect = drop.ModifyBoundingRect(rect, 1.0);
			// The glow grows 10.8 past every edge of the 48-unit rectangle, giving Left −10.8 and
			// Bottom 48 + 10.8.
			Assert.Equal(-10.8f, glowRect.Left, 3);
			Assert.Equal(58.8f, glowRect.Bottom, 3);
			// The shadow grows 3.6 on the top and left but 13.2 on the right, leaning toward its
			// positive offsets.
			Assert.Equal(-3.6f, dropRect.Left, 3);
			Assert.Equal(-3.6f, dropRect.Top, 3);
			Assert.Equal(61.2f, dropRect.Right, 3);
			// With ExpandBoundingBox off the rectangle must come back unchanged.
			drop.ExpandBoundingBox = false;
			Assert.Equal(rect, drop.ModifyBoundingRect(rect, 1.0));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void GlowProHaloesTheBrightAreas(bool effectOnly)
		{
			GlowPro glow = new GlowPro();
			glow.EffectOnly = effectOnly;
			using (ImageLock img = Px.Run(glow, Px.Block(64, 64, 44, 8, 8)))
			{
				// (53, 12) is the halo probe and (4, 4) a far background probe.
				Color halo = Px.At(img, 53, 12), far = Px.At(img, 4, 4);
				if (effectOnly)
				{
					// Effect-only output holds just the halo, so the background must be fully
					// transparent.
					Assert.True(halo.A > 0);
					Assert.Equal(0, far.A);
				}
				else
				{
					Assert.True(Px.Sum(halo) > Grey + 15);
					// Composited output keeps the opaque (40, 40, 40) background exactly.
					Assert.Equal(Color.FromArgb(40, 40, 40).ToArgb(), far.ToArgb());
				}
			}
		}

		[Fact]
		public void GlowProWithoutAmountLeavesTheImage()
		{
			GlowPro glow = new GlowPro();
			glow.Amount = 0;
			using (ImageLock img = Px.Run(glow, Px.Block(64, 64, 44, 8, 8)))
			{
				// With Amount 0 the halo probe keeps exactly the background sum.
				Assert.Equal(Grey, Px.Sum(Px.At(img, 53, 12)));
			}
		}

		// one streak from a white dot: vertical at rotation 0, horizontal at 90
		[Theory]
		[InlineData(0, false, false)]
		[InlineData(90, false, false)]
		[InlineData(90, true, false)]
		[InlineData(0, false, true)]
		public void GlintStreaksBrightSpotsAlongItsOrientation(double rotation, bool reduceFlicker, bool effectOnly)
		{
			Glint glint = new Glint();
			glint.Streaks = 1;
			glint.HorizontalRadius = 0.5;
			glint.VerticalRadius = 0.5;
			glint.Rotation = rotation;
			glint.ReduceFlicker = reduceFlicker;
			glint.EffectOnly = effectOnly;
			using (ImageLock img = Px.Run(glint, Px.Block(41, 41, 19, 19, 3)))
			{
				// (20, 24) and (24, 20) lie four pixels below and right of (20, 20); the along
				// probe follows the streak for the rotation, the across probe the perpendicular.
				bool vertical = rotation == 0;
				Color along = vertical ? Px.At(img, 20, 24) : Px.At(img, 24, 20);
				Color across = vertical ? Px.At(img, 24, 20) : Px.At(img, 20, 24);
				// Effect-only output leaves untouched pixels transparent black, so the across sum
				// and the corner's alpha are 0; otherwise the across probe keeps Grey and the
				// corner stays opaque.
				Assert.True(Px.Sum(along) > (effectOnly ? 15 : Grey + 15));
				Assert.Equal(effectOnly ? 0 : Grey, Px.Sum(across));
				Assert.Equal(effectOnly ? 0 : 255, Px.At(img, 2, 2).A);
			}
		}

		// a white block right of the centre casts rays outward (to the right), never back past the centre
		[Theory]
		[InlineData(true, false, 0.0)]
		[InlineData(false, false, 0.0)]
		[InlineData(false, true, 0.0)]
		[InlineData(true, true, 0.3)]
		public void RaysShineOutwardFromTheCentre(bool fast, bool reduceFlicker, double noise)
		{
			Rays rays = new Rays();
			rays.UseFastMethod = fast;
			rays.ReduceFlicker = reduceFlicker;
			rays.Noise = noise;
			using (ImageLock img = Px.Run(rays, Px.Block(64, 64, 40, 28, 8)))
			{
				// (56, 31) lies right of the block, (24, 31) left of the centre and (44, 8) above
				// the block; in all four cases, noise included, only the first may brighten and
				// the other two keep the background sum.
				Assert.True(Px.Sum(Px.At(img, 56, 31)) > Grey + 30);
				Assert.Equal(Grey, Px.Sum(Px.At(img, 24, 31)));
				Assert.Equal(Grey, Px.Sum(Px.At(img, 44, 8)));
			}
		}

		// keyed on alpha, an opaque black block on a clear image casts rays; keyed on luma it is dark and casts none
		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void RaysKeyOnAlphaOrLuma(bool alpha)
		{
			Rays rays = new Rays();
			rays.Alpha = alpha;
			rays.EffectOnly = true;
			using (ImageLock img = Px.Run(rays, Px.Make(64, 64, (x, y) => x >= 40 && x < 48 && y >= 28 && y < 36 ? Color.Black : Clear)))
			{
				// In effect-only output the probe right of the block gets alpha above 30 only when
				// keyed on alpha, and the far corner stays transparent in both cases.
				Assert.Equal(alpha, Px.At(img, 56, 31).A > 30);
				Assert.Equal(0, Px.At(img, 4, 4).A);
			}
		}

		// blue above the line at half height with a white block on it, red below: the block shows mirrored below the line
		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void ReflectionMirrorsTheImageBelowItsOffset(bool preserveBackground)
		{
			Reflection reflection = new Reflection();
			reflection.VerticalOffset = 0.5;
			reflection.PreserveBackground = preserveBackground;
			using (ImageLock img = Px.Run(reflection, Px.Make(32, 32, (x, y) => y >= 16 ? Color.Red : (x >= 8 && x < 16 && y >= 10 && y < 14 ? Color.White : Color.Blue))))
			{
				// Mirrored about row 16, rows 10 to 13 land around rows 18 to 21, so (12, 18) must
				// pick up green, which only the white block has, while (24, 18) mirrors plain
				// blue.
				Assert.True(Px.At(img, 12, 18).G > 40);
				Assert.Equal(0, Px.At(img, 24, 18).G);
				Assert.True(Px.At(img, 24, 18).B > 40);
				// Above the line the block itself stays white.
				Assert.Equal(Px.White, Px.At(img, 12, 12));
				// Near the bottom the pixel is either the kept red or all zero, by
				// PreserveBackground.
				Assert.Equal(preserveBackground ? Color.Red.ToArgb() : 0, Px.At(img, 24, 30).ToArgb());
			}
		}

		[Fact]
		public void ReflectionAtOffsetZeroIsAllBackground()
		{
			Reflection reflection = new Reflection();
			reflection.VerticalOffset = 0;
			using (ImageLock img = Px.Run(reflection, Px.Make(8, 8, (x, y) => Color.Red)))
			{
				// Offset 0 keeps nothing of the image, so even solid red becomes all-zero.
				Assert.Equal(0, Px.At(img, 4, 4).ToArgb());
			}
		}

		[Fact]
		public void StrokeDrawsItsCurveOnTheImage()
		{
			using (ImageLock img = Px.Run(new Stroke(), Px.Make(64, 64, (x, y) => Clear)))
			{
				// A default Stroke on a clear canvas must cover (48, 44) above half alpha, touch
				// (8, 32), and leave (32, 8) and (32, 40) empty.
				Assert.True(Px.At(img, 48, 44).A > 128);
				Assert.True(Px.At(img, 8, 32).A > 0);
				Assert.Equal(0, Px.At(img, 32, 8).A);
				Assert.Equal(0, Px.At(img, 32, 40).A);
			}
		}

		[Fact]
		public void StrokeWidthSetsTheThicknessOfItsStrokes()
		{
			// Counts pixels with any alpha for widths 0.01 and 0.1; the thicker stroke must cover
			// over 100 more.
			int[] covered = new int[2];
			for (int i = 0; i < 2; i++)
			{
				Stroke stroke = new Stroke();
				stroke.StrokeWidth = i == 0 ? 0.01 : 0.1;
				using (ImageLock img = Px.Run(stroke, Px.Make(64, 64, (x, y) => Clear)))
				{
					for (int y = 0; y < 64; y++)
						for (int x = 0; x < 64; x++)
							covered[i] += Px.At(img, x, y).A > 0 ? 1 : 0;
				}
			}
			Assert.True(covered[1] > covered[0] + 100);
		}

		// SvgShape is left out: its constructor loads a fixed file from the original developer's disk
		[Theory]
		[InlineData(ShapeDefinition.Shape.Ellipse, 32, 32)]
		[InlineData(ShapeDefinition.Shape.Rectangle, 32, 32)]
		[InlineData(ShapeDefinition.Shape.Heart, 32, 32)]
		[InlineData(ShapeDefinition.Shape.Star, 32, 32)]
		[InlineData(ShapeDefinition.Shape.CaptionBubble, 32, 32)]
		[InlineData(ShapeDefinition.Shape.Text, 2, 28)]
		public void ShapesDrawTheirShapeScaledToTheImage(ShapeDefinition.Shape type, int x, int y)
		{
			Shapes shapes = new Shapes();
			shapes.Type = type;
			using (ImageLock img = Px.Run(shapes, Px.Make(64, 64, (px, py) => Clear)))
			{
				// Each shape must reach its probe, the centre or (2, 28) near the left edge for
				// text, while opposite corners stay transparent, so it fits within the 64x64
				// image.
				Assert.True(Px.At(img, x, y).A > 0);
				Assert.Equal(0, Px.At(img, 0, 0).A);
				Assert.Equal(0, Px.At(img, 63, 63).A);
			}
		}

		[Fact]
		public void ShapesDrawAShapeSetOnThemAndFollowItsChanges()
		{
			Shapes shapes = new Shapes();
			StarShape star = new StarShape();
			shapes.Shape = star;
			// InnerRadius is set after the star is handed to Shapes, so the assertion holds only
			// if Shapes draws with the star's current value.
			star.InnerRadius = 1;
			using (ImageLock img = Px.Run(shapes, Px.Make(64, 64, (px, py) => Clear)))
			{
				// between two points of the star, above the rectangle that Shapes starts with
				Assert.True(Px.At(img, 45, 14).A > 0);
			}
		}
	}
}
