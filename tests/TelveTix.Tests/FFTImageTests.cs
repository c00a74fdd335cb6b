/*
 * Checks FFT convolution through the Defocus, Starburst and Glare filters and directly through
 * FFTImage tiles. Filter tests draw bright blocks on opaque black 128x128 images and measure total
 * light, centroids, outlines, ring colours and ray directions using rounded and bilinear sampling.
 * The Convolve helper lets a test draw the kernel by hand, so results can be compared pixel by
 * pixel with hand-computed values or with a direct convolution over clamped coordinates. Bgra
 * reads and writes channels in blue, green, red, alpha order.
 */
using System;
using System.Drawing;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.FilterLibrary;
using Xunit;
using PixelFormat = TelveTix.CoreGraphics.PixelFormat;

namespace TelveTix.Tests
{
	/// <summary>
	/// FFT convolution: the three filters built on it, and its rules through FFTImage itself.
	/// </summary>
	public class FFTImageTests
	{
		static ImageLock Image(int width, int height)
		{
			// Opaque black canvas in the premultiplied 32-bit format.
			return ImageManager.Instance.GetFilledImageLock(width, height, PixelFormat.PArgb32bpp, Color.Black);
		}

		static void Block(ImageLock image, int x0, int y0, int size, int grey)
		{
			// Fills the size×size square whose top-left is (x0, y0) with opaque grey in all three
			// colour channels.
			for (int y = y0; y < y0 + size; y++)
				for (int x = x0; x < x0 + size; x++)
					Bgra.Set(image, x, y, grey, grey, grey, 255);
		}

		static int Get(ImageLock image, double x, double y, int channel)
		{
			// Rounds to the nearest pixel; Math.Round sends halves to the even neighbour, so 63.5
			// reads pixel 64 and 31.5 reads 32.
			return Bgra.At(image, (int) Math.Round(x), (int) Math.Round(y))[channel];
		}

		/// <summary> Channel 0 linearly interpolated </summary>
		static double Sample(ImageLock image, double x, double y)
		{
			// Example: x = 10.25 gives x0 = 10 and fx = 0.25, weighting pixel 10 by 0.75 and pixel
			// 11 by 0.25, and likewise along y; pixel x0 + 1 must lie inside the image.
			int x0 = (int) Math.Floor(x), y0 = (int) Math.Floor(y);
			double fx = x - x0, fy = y - y0;
			return (Get(image, x0, y0, 0) * (1 - fx) + Get(image, x0 + 1, y0, 0) * fx) * (1 - fy)
				+ (Get(image, x0, y0 + 1, 0) * (1 - fx) + Get(image, x0 + 1, y0 + 1, 0) * fx) * fy;
		}

		/// <summary> Runs the tile jobs the way the filters do, but on this thread </summary>
		static ImageLock Convolve(ImageLock src, double radius, Action<ImageLock, int> drawKernel, FFTImage.ImageType srcType, FFTImage.ImageType kernelType)
		{
			// The kernel image is n×n with its centre at n / 2, so drawKernel places kernel
			// offsets relative to that pixel.
			int n = FFTImage.GetBestTileSize(radius, src.Width, src.Height);
			// The odd translucent fill makes any pixel no tile writes fail the exact checks.
			ImageLock dst = ImageManager.Instance.GetFilledImageLock(src.Width, src.Height, PixelFormat.PArgb32bpp, Color.FromArgb(99, 7, 7, 7));
			using (ImageLock kernelImage = ImageManager.Instance.GetFilledImageLock(n, n, PixelFormat.PArgb32bpp, Color.FromArgb(0, 0, 0, 0)))
			{
				drawKernel(kernelImage, n / 2);
				using (FFTImage kernel = new FFTImage(kernelImage, 0, 0, n, n, true, kernelType, 0))
				{
					// Each tile is loaded at (ix, iy), multiplied by the kernel, and written back
					// with overlap / 2 as offsets and size − overlap as extent, so only inner
					// parts land and neighbouring tiles meet; the kernel's using encloses the
					// iteration because every tile needs it.
					FFTImage.IterateThroughTiles(src, radius, delegate(ImageLock img, int ix, int iy, int size, int overlap, object[] args)
					{
						using (FFTImage tile = new FFTImage())
						{
							tile.SetImage(img, ix, iy, size, size, false, 1.0, 1.0, srcType, 0);
							tile.Multiply(kernel);
							tile.GetImage(dst, ix, iy, overlap / 2, overlap / 2, size - overlap, size - overlap, 0);
						}
					});
				}
			}
			return dst;
		}

		[Theory]
		[InlineData(Defocus.IrisShape.Circle)]
		[InlineData(Defocus.IrisShape.Pentagon)]
		[InlineData(Defocus.IrisShape.Hexagon)]
		[InlineData(Defocus.IrisShape.Heptagon)]
		[InlineData(Defocus.IrisShape.Octagon)]
		public void Defocus_SpreadsABrightSpotIntoTheIrisShape(Defocus.IrisShape iris)
		{
			ImageLock image = Image(128, 128);
			// A 2x2 white block at 63 to 64, centred on 63.5.
			Block(image, 63, 63, 2, 255);
			Defocus defocus = new Defocus { Iris = iris, ApertureRadius = 0.15, BloomThreshold = 0.99, BloomStrength = 50 };
			using (ImageLock result = defocus.Process(image, 1.0))
			{
				// all the light (bloomed 50 times) is kept, centred on the spot
				double sum = 0, sx = 0, sy = 0;
				for (int y = 0; y < 128; y++)
					for (int x = 0; x < 128; x++)
					{
						int v = Get(result, x, y, 0);
						sum += v; sx += v * x; sy += v * y;
						Assert.Equal(255, Get(result, x, y, 3));
					}
				// Channel 0 must total 4 pixels × 255 × 50 = 51000 within 2%, with the centroid
				// within a pixel of 63.5 and every pixel opaque.
				Assert.InRange(sum, 4 * 50 * 255 * 0.98, 4 * 50 * 255 * 1.02);
				Assert.InRange(sx / sum, 62.5, 64.5);
				Assert.InRange(sy / sum, 62.5, 64.5);

				// outline: distance to the half-brightness edge all round, and its harmonics
				double cx = sx / sum, cy = sy / sum, half = Sample(result, cx, cy) / 2;
				double[] rho = new double[360];
				for (int a = 0; a < 360; a++)
				{
					double t = a * Math.PI / 180, d = 0;
					while (Sample(result, cx + d * Math.Cos(t), cy + d * Math.Sin(t)) > half)
						d += 0.05;
					rho[a] = d;
				}
				double mean = 0;
				foreach (double d in rho)
					mean += d / 360;
				int strongest = 0;
				double strongestAmp = 0;
				// Takes the harmonics 3 to 9 of the outline radius; a regular k-gon's outline
				// repeats k times round the circle, so its k-th harmonic should be strongest.
				for (int k = 3; k <= 9; k++)
				{
					double re = 0, im = 0;
					for (int a = 0; a < 360; a++)
					{
						re += rho[a] * Math.Cos(k * a * Math.PI / 180) / 360;
						im += rho[a] * Math.Sin(k * a * Math.PI / 180) / 360;
					}
					double amp = Math.Sqrt(re * re + im * im);
					if (amp > strongestAmp)
					{
						strongest = k;
						strongestAmp = amp;
					}
				}

				// 0.15 × 128 = 19.2 px, so the mean outline radius must lie between 15.36 and
				// 20.16.
				double radius = 0.15 * 128;
				Assert.InRange(mean, radius * 0.8, radius * 1.05);
				// A circle must keep every harmonic below 0.15 px; for polygons the assertion
				// requires each IrisShape's numeric value to equal its number of sides.
				if (iris == Defocus.IrisShape.Circle)
					Assert.True(strongestAmp < 0.15, "a round disc, not a " + strongest + "-gon: " + strongestAmp);
				else
					Assert.Equal((int) iris, strongest);
			}
		}

		[Fact]
		public void Defocus_BloomsOnlyAboveTheThresholdAndKeepsTheRestOfTheLight()
		{
			ImageLock image = Image(128, 128);
			// Only the full-white spot should pass BloomThreshold 0.99; the 240 spot should not.
			Block(image, 30, 30, 4, 255);
			Block(image, 90, 90, 4, 240);
			Defocus defocus = new Defocus { ApertureRadius = 0.05, BloomThreshold = 0.99, BloomStrength = 4 };
			using (ImageLock result = defocus.Process(image, 1.0))
			{
				double bright = 0, dim = 0;
				// Sums green over a 28x28 window reaching 12 px beyond each 4x4 block.
				for (int y = -12; y < 16; y++)
					for (int x = -12; x < 16; x++)
					{
						bright += Get(result, 30 + x, 30 + y, 1);
						dim += Get(result, 90 + x, 90 + y, 1);
					}
				// Expected totals: bright 16 × 255 × 4 = 16320 and dim unchanged at 16 × 240 =
				// 3840, each within 3%.
				Assert.InRange(bright, 16 * 255 * 4 * 0.97, 16 * 255 * 4 * 1.03);
				Assert.InRange(dim, 16 * 240 * 0.97, 16 * 240 * 1.03);
				// Both probes round to pixels inside their blocks, so values below the original
				// show the light was spread.
				Assert.True(Get(result, 31.5, 31.5, 1) < 255 && Get(result, 91.5, 91.5, 1) < 240, "both spots are spread");
			}
		}

		[Fact]
		public void Defocus_SoftensAnEdgeButKeepsFlatPartsAndBorders()
		{
			ImageLock image = Image(128, 128);
			for (int y = 0; y < 128; y++)
				for (int x = 0; x < 128; x++)
					Bgra.Set(image, x, y, x < 64 ? 200 : 40, x < 64 ? 150 : 30, x < 64 ? 100 : 20, 255);
			using (ImageLock result = new Defocus { ApertureRadius = 0.05, BloomStrength = 1 }.Process(image, 1.0))
			{
				for (int y = 0; y < 128; y++)
				{
					double row = 0;
					for (int x = 0; x < 128; x++)
					{
						row += Get(result, x, y, 0);
						Assert.Equal(255, Get(result, x, y, 3));
						// Pixels more than nine columns from the step, borders included, must keep
						// their exact blue and red, so the black beyond the image does not leak
						// in.
						if (x < 54 || x > 73)
						{
							Assert.Equal(x < 64 ? 200 : 40, Get(result, x, y, 0));
							Assert.Equal(x < 64 ? 100 : 20, Get(result, x, y, 2));
						}
					}
					// Each row's blue mean must be (64 × 200 + 64 × 40) / 128 = 120 within 1, so
					// light is neither lost nor gained.
					Assert.InRange(row / 128, 119, 121);
				}
				// Across columns 59 to 68 on row 64 each pixel must be strictly brighter than the
				// next, a gradual step.
				for (int x = 59; x < 68; x++)
					Assert.True(Get(result, x, 64, 0) > Get(result, x + 1, 64, 0), "a gradual step at x=" + x);
			}
		}

		[Fact]
		public void Starburst_PutsRaysOnBrightSpotsOnly()
		{
			ImageLock image = Image(128, 128);
			Block(image, 62, 62, 4, 255);
			// A white 4x4 block centred on 63.5 and a dimmer 200 block at (20, 100).
			Block(image, 20, 100, 4, 200);
			using (ImageLock result = new Starburst().Process(image, 1.0))
			{
				// four points turned by 45 degrees: rays on the diagonals, dark along the axes
				for (int d = 5; d <= 11; d++)
				{
					// Offsetting d·√0.5 on each axis puts the diagonal probe d pixels from the
					// centre, the same distance as its paired axis probe.
					double s = d * Math.Sqrt(0.5);
					int[] rays = { Get(result, 63.5 + s, 63.5 - s, 1), Get(result, 63.5 - s, 63.5 - s, 1), Get(result, 63.5 - s, 63.5 + s, 1), Get(result, 63.5 + s, 63.5 + s, 1) };
					int[] axes = { Get(result, 63.5 + d, 63.5, 1), Get(result, 63.5, 63.5 - d, 1), Get(result, 63.5 - d, 63.5, 1), Get(result, 63.5, 63.5 + d, 1) };
					for (int i = 0; i < 4; i++)
						Assert.True(rays[i] >= 20 && rays[i] > 3 * axes[i], string.Format("d={0}: ray {1}, axis {2}", d, rays[i], axes[i]));
				}
				// About 28 px out along a diagonal the ray must have ended.
				Assert.Equal(0, Get(result, 63.5 + 20, 63.5 - 20, 1));
				// The 200 block keeps its value and gets no ray along its diagonal, so it does not
				// count as bright under default settings.
				Assert.Equal(200, Get(result, 21, 101, 1));
				for (int d = 3; d < 12; d++)
					Assert.Equal(0, Get(result, 21.5 + d, 101.5 - d, 1));
			}
		}

		[Fact]
		public void Glare_PutsARainbowDiscWithRaysOnBrightSpotsOnly()
		{
			ImageLock image = Image(128, 128);
			Block(image, 63, 63, 2, 255);
			Block(image, 20, 100, 2, 200);
			using (ImageLock result = new Glare { Radius = 0.2, Brilliance = 20 }.Process(image, 1.0))
			{
				// the ring, averaged all round: blue inside, then green, red outside
				double[,] ring = new double[27, 3];
				// Averages each colour channel over 72 angles, every 5 degrees, at distances 0 to
				// 26.
				for (int a = 0; a < 360; a += 5)
					for (int d = 0; d < 27; d++)
						for (int c = 0; c < 3; c++)
							ring[d, c] += Get(result, 63.5 + d * Math.Cos(a * Math.PI / 180), 63.5 + d * Math.Sin(a * Math.PI / 180), c) / 72.0;
				// Each channel's peak distance is searched from 8 to 26.
				int[] peak = { 8, 8, 8 };
				for (int c = 0; c < 3; c++)
					for (int d = 8; d < 27; d++)
						if (ring[d, c] > ring[peak[c], c])
							peak[c] = d;
				// Rings must be ordered blue, green, red outward, and at the outer and inner peaks
				// the dominant channel must exceed 20 and twice the other.
				Assert.True(peak[0] < peak[1] && peak[1] < peak[2], string.Format("blue {0}, green {1}, red {2}", peak[0], peak[1], peak[2]));
				Assert.True(ring[peak[2], 2] > 20 && ring[peak[2], 2] > 2 * ring[peak[2], 0], "the outer ring is red");
				Assert.True(ring[peak[0], 0] > 20 && ring[peak[0], 0] > 2 * ring[peak[0], 2], "the inner ring is blue");

				// eight rays across the disc
				double rays = 0, between = 0;
				// Rays sit at multiples of 45 degrees and the comparison directions halfway
				// between them, sampled on channel 0 from 5 to 12 px.
				for (int k = 0; k < 8; k++)
					for (int d = 5; d <= 12; d++)
					{
						rays += Sample(result, 63.5 + d * Math.Cos(k * Math.PI / 4), 63.5 + d * Math.Sin(k * Math.PI / 4));
						between += Sample(result, 63.5 + d * Math.Cos((k + 0.5) * Math.PI / 4), 63.5 + d * Math.Sin((k + 0.5) * Math.PI / 4));
					}
				Assert.True(rays > 1.5 * between, string.Format("rays {0}, between {1}", rays, between));

				// The dimmer spot is kept exactly, with nothing to its right for 19 px.
				Assert.Equal(200, Get(result, 20, 100, 1));
				for (int d = 3; d < 20; d++)
					Assert.Equal(0, Get(result, 21 + d, 100, 1));
			}
		}

		[Theory]
		[InlineData(FFTImage.ImageType.MergedChannels, FFTImage.ImageType.SingleChannel)]
		[InlineData(FFTImage.ImageType.AllChannels, FFTImage.ImageType.AllChannels)]
		public void Convolve_StampsTheKernelUnmirroredOnAPoint(FFTImage.ImageType srcType, FFTImage.ImageType kernelType)
		{
			using (ImageLock src = Image(48, 40))
			{
				// A single white pixel at (20, 17), so the result is a scaled copy of the kernel
				// placed at its drawn offsets.
				Bgra.Set(src, 20, 17, 255, 255, 255, 255);
				// three dots: centre (blue), 3 right (green), 1 left and 2 down (red); grey for the single channel kernel
				bool grey = kernelType == FFTImage.ImageType.SingleChannel;
				using (ImageLock result = Convolve(src, 4, delegate(ImageLock k, int c)
				{
					Bgra.Set(k, c, c, 100, grey ? 100 : 0, grey ? 100 : 0, 100);
					Bgra.Set(k, c + 3, c, grey ? 200 : 0, 200, grey ? 200 : 0, 200);
					Bgra.Set(k, c - 1, c + 2, grey ? 50 : 0, grey ? 50 : 0, 50, 50);
				}, srcType, kernelType))
				{
					// unit gain for the brightest channel: 350 in grey, 200 (green) in colour
					int[,] expected = new int[48 * 40, 3];
					// Grey kernel: each channel sums to 350, gain 255 / 350 turns 100, 200, 50
					// into about 73, 146, 36. Colour kernel: gain 255 / 200 gives blue 127.5 ≈
					// 128, green 255, red 63.75 ≈ 64. Index is y × 48 + x, so dots land at (20,
					// 17), (23, 17) and (19, 19), unmirrored.
					if (grey)
					{
						for (int ch = 0; ch < 3; ch++)
						{
							expected[17 * 48 + 20, ch] = 73;
							expected[17 * 48 + 23, ch] = 146;
							expected[19 * 48 + 19, ch] = 36;
						}
					}
					else
					{
						expected[17 * 48 + 20, 0] = 128;
						expected[17 * 48 + 23, 1] = 255;
						expected[19 * 48 + 19, 2] = 64;
					}
					for (int y = 0; y < 40; y++)
						for (int x = 0; x < 48; x++)
						{
							for (int ch = 0; ch < 3; ch++)
								Assert.True(Math.Abs(expected[y * 48 + x, ch] - Get(result, x, y, ch)) <= 1, string.Format("({0},{1}) channel {2} is {3}", x, y, ch, Get(result, x, y, ch)));
							Assert.Equal(255, Get(result, x, y, 3));
						}
				}
			}
		}

		[Fact]
		public void Convolve_ManyTilesMatchDirectConvolutionWithoutSeams()
		{
			// A fixed seed gives the same pixels on every run.
			Random random = new Random(5);
			using (ImageLock src = Image(150, 110))
			{
				for (int y = 0; y < 110; y++)
					for (int x = 0; x < 150; x++)
						Bgra.Set(src, x, y, random.Next(256), random.Next(256), random.Next(256), 255);
				// Guards that the comparison crosses tile seams.
				Assert.True(FFTImage.GetBestTileSize(4, 150, 110) < 110, "more than one tile each way");

				// weight (dx+4)*(dy+3) on a 7x5 window: lopsided both ways
				using (ImageLock result = Convolve(src, 4, delegate(ImageLock k, int c)
				{
					// Weights dx + 4 run 1 to 7 (sum 28) and dy + 3 run 1 to 5 (sum 15), so 420 in
					// all, the divisor used below; only channel 0 is drawn, with zero alpha.
					for (int dy = -2; dy <= 2; dy++)
						for (int dx = -3; dx <= 3; dx++)
							Bgra.Set(k, c + dx, c + dy, (dx + 4) * (dy + 3), 0, 0, 0);
				}, FFTImage.ImageType.MergedChannels, FFTImage.ImageType.SingleChannel))
				{
					for (int y = 0; y < 110; y++)
						for (int x = 0; x < 150; x++)
							for (int ch = 0; ch < 3; ch++)
							{
								double sum = 0;
								for (int dy = -2; dy <= 2; dy++)
									for (int dx = -3; dx <= 3; dx++)
										sum += (dx + 4) * (dy + 3) * Get(src, Math.Min(Math.Max(x - dx, 0), 149), Math.Min(Math.Max(y - dy, 0), 109), ch);
								Assert.True(Math.Abs(sum / 420 - Get(result, x, y, ch)) <= 1, string.Format("({0},{1}) channel {2}: {3} instead of {4:F1}", x, y, ch, Get(result, x, y, ch), sum / 420));
							}
				}
			}
		}

		[Theory]
		[InlineData(FFTImage.ImageType.AllChannels, FFTImage.ImageType.AllChannels)]
		public void Convolve_FlatImageStaysFlat(FFTImage.ImageType srcType, FFTImage.ImageType kernelType)
		{
			using (ImageLock src = ImageManager.Instance.GetFilledImageLock(200, 70, PixelFormat.PArgb32bpp, Color.FromArgb(255, 200, 120, 60)))
			using (ImageLock result = Convolve(src, 9, delegate(ImageLock k, int c)
			{
				// A disc of radius 8 (dx² + dy² ≤ 64) under convolution radius 9.
				for (int dy = -8; dy <= 8; dy++)
					for (int dx = -8; dx <= 8; dx++)
						if (dx * dx + dy * dy <= 64)
							Bgra.Set(k, c + dx, c + dy, 90, 90, 90, 90);
			}, srcType, kernelType))
			{
				for (int y = 0; y < 70; y++)
					for (int x = 0; x < 200; x++)
					{
						// Every pixel, next to borders and seams too, must come back exactly blue
						// 60, green 120, red 200, alpha 255.
						Assert.Equal(60, Get(result, x, y, 0));
						Assert.Equal(120, Get(result, x, y, 1));
						Assert.Equal(200, Get(result, x, y, 2));
						Assert.Equal(255, Get(result, x, y, 3));
					}
			}
		}
	}
}
