using System;
using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics
{
    /// <summary>
    /// An image tile held as its 2-D Fourier spectrum, for tiled (overlap-save) convolution
    /// </summary>
    public class FFTImage : IDisposable
    {
        ///<summary> How the channels of a PArgb32bpp image are laid into complex planes </summary>
        public enum ImageType
        {
            SingleChannel,      // one byte of each pixel, as a real plane
            MergedChannels,     // B+iG and R+iA, valid against a single channel kernel only
            AllChannels         // B, G, R and A, each in its own plane
        }

        ///<summary> Called once per tile; (ix, iy) is the top left of the whole tile, overlap included </summary>
        public delegate void TileHandler(ImageLock imageSrc, int ix, int iy, int tilesize, int overlap, params object[] args);

        private float[][] planes;   // interleaved re/im, width * height complex values each
        private ImageType type;
        private int width;
        private int height;

        public int Width { get { return width; } }
        public int Height { get { return height; } }

        public FFTImage()
        {
        }

        public FFTImage(ImageLock img, int x, int y, int w, int h, bool isKernel, ImageType type, int channel)
        {
            SetImage(img, x, y, w, h, isKernel, 1.0, 1.0, type, channel);
        }

        /// <summary>
        /// Read a w x h region (edges clamped) and take its spectrum. A kernel has its centre moved
        /// to the origin and is scaled to unit sum (of its brightest colour channel); an image has
        /// its bright pixels (threshold 0..1) multiplied by brilliance.
        /// w and h must be powers of two.
        /// </summary>
        public unsafe void SetImage(ImageLock img, int x, int y, int w, int h, bool isKernel, double threshold, double brilliance, ImageType type, int channel)
        {
            this.width = w;
            this.height = h;
            this.type = type;

            // 1, 2 or 4 planes to match ImageType.
            int count = (type == ImageType.SingleChannel ? 1 : (type == ImageType.MergedChannels ? 2 : 4));
            planes = new float[count][];
            for (int p = 0; p < count; p++)
            {
                // New arrays are zeroed, so the imaginary parts stay 0 wherever only the real part
                // is written.
                planes[p] = new float[2 * w * h];
            }

            // A kernel is rotated by half the tile so its centre lands on (0,0). For example, with
            // w = 8 the source column 4 goes to index 0 and column 0 goes to index 4.
            int shiftX = (isKernel ? w / 2 : 0);
            int shiftY = (isKernel ? h / 2 : 0);
            float gain = (float) brilliance;
            float[] c = new float[4];
            double[] sums = new double[4];
            byte* scan0 = (byte*) img.Scan0;

            for (int j = 0; j < h; j++)
            {
                // Clamping repeats the edge pixels for tiles that start at negative coordinates or
                // run past the image.
                int sy = Macro.bound(y + j, 0, img.Height - 1);
                // The long cast keeps sy * Stride from overflowing int on large images.
                byte* row = scan0 + (long) sy * img.Stride;
                int rowOut = ((j - shiftY + h) % h) * w;

                for (int i = 0; i < w; i++)
                {
                    int sx = Macro.bound(x + i, 0, img.Width - 1);
                    byte* px = row + 4 * sx;
                    int k = 2 * (rowOut + (i - shiftX + w) % w);

                    c[0] = px[0] / 255f;
                    c[1] = px[1] / 255f;
                    c[2] = px[2] / 255f;
                    c[3] = px[3] / 255f;

                    if (isKernel)
                    {
                        for (int n = 0; n < 4; n++)
                        {
                            sums[n] += c[n];
                        }
                    }
                    else if (Math.Max(c[0], Math.Max(c[1], c[2])) >= threshold)
                    {
                        // bloom: bright pixels get brighter (the whole premultiplied pixel, so colour stays within alpha)
                        c[0] *= gain;
                        c[1] *= gain;
                        c[2] *= gain;
                        c[3] *= gain;
                    }

                    switch (type)
                    {
                        case ImageType.SingleChannel:
                            // channel must be 0..3.
                            planes[0][k] = c[channel];
                            break;
                        case ImageType.MergedChannels:
                            // A real kernel spectrum keeps the real and imaginary parts apart
                            // under convolution, so two channels can share one plane.
                            planes[0][k] = c[0];
                            planes[0][k + 1] = c[1];
                            planes[1][k] = c[2];
                            planes[1][k + 1] = c[3];
                            break;
                        default:
                            planes[0][k] = c[0];
                            planes[1][k] = c[1];
                            planes[2][k] = c[2];
                            planes[3][k] = c[3];
                            break;
                    }
                }
            }

            if (isKernel)
            {
                // one factor for every channel, so that coloured kernels keep their colour ratios:
                // the brightest colour channel passes light at unit gain; alpha is only coverage
                double sum = (type == ImageType.SingleChannel ? sums[channel] : Math.Max(sums[0], Math.Max(sums[1], sums[2])));
                // An all-zero kernel is left unscaled, which avoids dividing by zero. Its spectrum
                // is zero, so the result is black.
                if (sum > 0.0)
                {
                    float scale = (float) (1.0 / sum);
                    foreach (float[] plane in planes)
                    {
                        for (int k = 0; k < plane.Length; k++)
                        {
                            plane[k] *= scale;
                        }
                    }
                }
            }

            foreach (float[] plane in planes)
            {
                Transform(plane, w, h, false);
            }
        }

        /// <summary>
        /// Convolve with a kernel: multiply by its spectrum. The kernel is only read.
        /// </summary>
        public void Multiply(FFTImage kernel)
        {
            for (int p = 0; p < planes.Length; p++)
            {
                float[] s = planes[p];
                // A one-plane kernel is applied to every plane. Otherwise plane p meets plane p,
                // and both images must have the same width and height.
                float[] k = kernel.planes[kernel.planes.Length == 1 ? 0 : p];

                for (int i = 0; i < s.Length; i += 2)
                {
                    // Both parts are computed before either is stored, because each one reads s[i]
                    // and s[i + 1].
                    float re = s[i] * k[i] - s[i + 1] * k[i + 1];
                    float im = s[i] * k[i + 1] + s[i + 1] * k[i];
                    s[i] = re;
                    s[i + 1] = im;
                }
            }
        }

        /// <summary>
        /// Transform back and write the tile pixels [offX, offX+w) x [offY, offY+h) to dst at (ix+offX, iy+offY)
        /// </summary>
        public unsafe void GetImage(ImageLock dst, int ix, int iy, int offX, int offY, int w, int h, int channel)
        {
            foreach (float[] plane in planes)
            {
                // This replaces the spectrum with pixels in place, so Multiply or a second
                // GetImage afterwards would work on pixel data.
                Transform(plane, width, height, true);
            }

            byte* scan0 = (byte*) dst.Scan0;

            for (int j = offY; j < offY + h; j++)
            {
                int dy = iy + j;
                if (dy < 0 || dy >= dst.Height)
                {
                    continue;
                }

                byte* row = scan0 + (long) dy * dst.Stride;

                for (int i = offX; i < offX + w; i++)
                {
                    int dx = ix + i;
                    if (dx < 0 || dx >= dst.Width)
                    {
                        continue;
                    }

                    byte* px = row + 4 * dx;
                    // The tile width is the row length. offX and offY select the inner part, away
                    // from the wrap-around at the tile borders.
                    int k = 2 * (j * width + i);

                    if (type == ImageType.SingleChannel)
                    {
                        // Only one byte is written; the other channels in dst keep their values.
                        px[channel] = ToByte(planes[0][k]);
                        continue;
                    }

                    float b, g, r, a;
                    if (type == ImageType.MergedChannels)
                    {
                        b = planes[0][k];
                        g = planes[0][k + 1];
                        r = planes[1][k];
                        a = planes[1][k + 1];
                    }
                    else
                    {
                        b = planes[0][k];
                        g = planes[1][k];
                        r = planes[2][k];
                        a = planes[3][k];
                    }

                    // keep the colour premultiplied: no channel above alpha
                    byte alpha = ToByte(a);
                    px[0] = Math.Min(ToByte(b), alpha);
                    px[1] = Math.Min(ToByte(g), alpha);
                    px[2] = Math.Min(ToByte(r), alpha);
                    px[3] = alpha;
                }
            }
        }

        /// <summary>
        /// Overlap that tiles need for a kernel reaching radius pixels from its centre,
        /// with a margin for the blur on Glare's kernel and for non-square pixels
        /// </summary>
        private static int GetOverlap(double radius)
        {
            // The result is always even, so overlap / 2 is exact. For example, radius 10 gives 2 *
            // (12 + 1) = 26.
            return 2 * ((int) Math.Ceiling(radius * 1.2) + 1);
        }

        /// <summary>
        /// Power of two tile size that convolves a width x height image with the least work
        /// </summary>
        public static int GetBestTileSize(double radius, int width, int height)
        {
            int overlap = GetOverlap(radius);
            // The tile must exceed the overlap so that step = n - overlap is at least 1. For
            // example, overlap 26 gives 32, step 6.
            int smallest = NextPowerOfTwo(overlap + 1);
            // Capped at 2048, unless even the smallest tile is larger than that.
            int largest = Math.Max(smallest, Math.Min(2048, NextPowerOfTwo(Math.Max(width, height) + overlap)));

            int best = smallest;
            double bestCost = double.MaxValue;

            for (int n = smallest; n <= largest; n <<= 1)
            {
                int step = n - overlap;
                double tiles = Math.Ceiling((double) width / step) * Math.Ceiling((double) height / step);
                // This is roughly FFT work: tiles times n^2 log n. For 1000 x 800 with overlap 26
                // it picks 128, which is 80 tiles of step 102.
                double cost = tiles * n * n * Math.Log(n);

                // The strict comparison keeps the smaller size on ties.
                if (cost < bestCost)
                {
                    best = n;
                    bestCost = cost;
                }
            }

            return best;
        }

        /// <summary>
        /// Call handler for every tile; the tiles' inner parts cover the image once
        /// </summary>
        public static void IterateThroughTiles(ImageLock img, double radius, TileHandler handler, params object[] args)
        {
            int tilesize = GetBestTileSize(radius, img.Width, img.Height);
            int overlap = GetOverlap(radius);
            int step = tilesize - overlap;

            for (int ty = 0; ty * step < img.Height; ty++)
            {
                for (int tx = 0; tx * step < img.Width; tx++)
                {
                    // The tile is shifted back by half the overlap so its inner part starts at tx
                    // * step. Tiles continue until that point passes the image edge.
                    handler(img, tx * step - overlap / 2, ty * step - overlap / 2, tilesize, overlap, args);
                }
            }
        }

        public void Dispose()
        {
            // Only drops the arrays; a later call on this object fails.
            planes = null;
        }

        private static int NextPowerOfTwo(int n)
        {
            int p = 1;
            while (p < n)
            {
                p <<= 1;
            }
            return p;
        }

        private static byte ToByte(float v)
        {
            // Values are rounded and then clamped, which absorbs negative FFT ringing and bloom
            // values above 1.
            return (byte) Macro.bound((int) Math.Round(v * 255f), 0, 255);
        }

        /// <summary>
        /// 2-D FFT in place: rows, then columns. The inverse is scaled by 1/(w*h).
        /// </summary>
        private static void Transform(float[] data, int w, int h, bool inverse)
        {
            // w and h must be powers of two.
            float[] twRow = Twiddles(w, inverse);
            float[] twCol = Twiddles(h, inverse);

            for (int j = 0; j < h; j++)
            {
                FFT(data, 2 * j * w, w, twRow);
            }

            // Each column is copied into a contiguous buffer because FFT reads consecutive re/im
            // pairs.
            float[] column = new float[2 * h];
            for (int i = 0; i < w; i++)
            {
                for (int j = 0; j < h; j++)
                {
                    column[2 * j] = data[2 * (j * w + i)];
                    column[2 * j + 1] = data[2 * (j * w + i) + 1];
                }

                FFT(column, 0, h, twCol);

                for (int j = 0; j < h; j++)
                {
                    data[2 * (j * w + i)] = column[2 * j];
                    data[2 * (j * w + i) + 1] = column[2 * j + 1];
                }
            }

            if (inverse)
            {
                // Only the inverse is scaled, so a forward transform followed by an inverse
                // returns the input.
                float scale = 1f / ((float) w * h);
                for (int k = 0; k < data.Length; k++)
                {
                    data[k] *= scale;
                }
            }
        }

        // e^(-+2 pi i k / n) for k < n/2, as re/im pairs
        private static float[] Twiddles(int n, bool inverse)
        {
            // n floats hold the n/2 complex factors.
            float[] tw = new float[n];
            double sign = (inverse ? 1.0 : -1.0);

            for (int k = 0; k < n / 2; k++)
            {
                double angle = 2.0 * Math.PI * k / n;
                tw[2 * k] = (float) Math.Cos(angle);
                tw[2 * k + 1] = (float) (sign * Math.Sin(angle));
            }

            return tw;
        }

        /// <summary>
        /// Radix-2 complex FFT of n values at d[offset..], n a power of two
        /// </summary>
        private static void FFT(float[] d, int offset, int n, float[] tw)
        {
            // bit reversed order
            for (int i = 1, j = 0; i < n; i++)
            {
                // Advances j as a bit-reversed counter of i: it clears the high set bits, then
                // sets the first clear bit.
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                {
                    j ^= bit;
                }
                j ^= bit;

                // Swapping only when i < j exchanges each pair once.
                if (i < j)
                {
                    int a = offset + 2 * i, b = offset + 2 * j;
                    float t = d[a]; d[a] = d[b]; d[b] = t;
                    t = d[a + 1]; d[a + 1] = d[b + 1]; d[b + 1] = t;
                }
            }

            for (int size = 2; size <= n; size <<= 1)
            {
                int half = size >> 1;
                // tw[k * stride] is the size-point factor. For example, with n = 8 and size = 4, k
                // = 1 reads entry 2, the angle pi/2.
                int stride = n / size;

                for (int start = 0; start < n; start += size)
                {
                    for (int k = 0; k < half; k++)
                    {
                        float wr = tw[2 * k * stride];
                        float wi = tw[2 * k * stride + 1];
                        int a = offset + 2 * (start + k);
                        int b = a + 2 * half;

                        float xr = d[b] * wr - d[b + 1] * wi;
                        float xi = d[b] * wi + d[b + 1] * wr;

                        // b is written before a because it needs the old a.
                        d[b] = d[a] - xr;
                        d[b + 1] = d[a + 1] - xi;
                        d[a] += xr;
                        d[a + 1] += xi;
                    }
                }
            }
        }
    }
}
