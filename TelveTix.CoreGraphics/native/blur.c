/* Neighbourhood and geometry entry points: Gaussian blurs, 3x3 blur, edge detection, shear and radial mask blur. */
#include <stdlib.h>
#include <string.h>
#include "native.h"

/* ---- Gaussian blur ---- */

/* the key -> radius (pixels) table of GaussianBlur.buildMap() in GaussianBlur.cs */
static const double splineKeys[] = { 0, 0.75, 6, 12, 18, 24, 30, 36, 42, 48, 51, 54 };
static const double splineRadii[] = { 0.5, 3, 25, 55, 88, 127, 200, 300, 445, 730, 1200, 3000 };
#define SPLINE_COUNT 12

/* evaluates the Catmull-Rom spline the C# side reverse-looks-up, giving the blur radius in pixels for a key */
static double KeyToRadius(double key)
{
	int i;

	if (key < splineKeys[0])
		return splineRadii[0];
	for (i = 1; i < SPLINE_COUNT; i++)
	{
		if (splineKeys[i] > key)
		{
			double t = (key - splineKeys[i - 1]) / (splineKeys[i] - splineKeys[i - 1]);
			double v0 = i > 1 ? splineRadii[i - 2] : splineRadii[i - 1];
			double v1 = splineRadii[i - 1];
			double v2 = splineRadii[i];
			double v3 = i + 1 < SPLINE_COUNT ? splineRadii[i + 1] : v2;
			double a = (v1 - v0) / 2 + (v2 - v1) / 2;
			double b = (v2 - v1) / 2 + (v3 - v2) / 2;
			double t2 = t * t, t3 = t2 * t;
			return (2 * t3 - 3 * t2 + 1) * v1 + (-2 * t3 + 3 * t2) * v2 + (t3 - 2 * t2 + t) * a + (t3 - t2) * b;
		}
	}
	return splineRadii[SPLINE_COUNT - 1];
}

/* standard deviation in pixels for a key; 0 means no blur (a key of 0, a radius of half a pixel or less) */
static double KeyToSigma(double key)
{
	double radius;

	if (key <= 0.0)
		return 0.0;
	radius = KeyToRadius(key);
	/* three standard deviations reach the radius, which ModifyBoundingRect allows for */
	return radius <= 0.5 ? 0.0 : radius / 3.0;
}

/* working space for blurring one line: an extended copy with mirrored ends and its prefix sums */
typedef struct
{
	double *ext;
	double *sum;
	int cap;
} LINEBUF;

static int LineReserve(LINEBUF *lb, int n)
{
	if (n <= lb->cap)
		return 1;
	free(lb->ext);
	free(lb->sum);
	lb->ext = malloc(sizeof(double) * n);
	lb->sum = malloc(sizeof(double) * (n + 1));
	lb->cap = lb->ext && lb->sum ? n : 0;
	return lb->cap != 0;
}

/* index i folded into [0, n) by mirroring about the ends (half-sample symmetric), which keeps the sum of the line */
static int Mirror(int i, int n)
{
	int period = 2 * n;

	i %= period;
	if (i < 0)
		i += period;
	return i < n ? i : period - 1 - i;
}

/*
 * Gaussian of standard deviation sigma on line[0..n), in place, as three passes of an extended box filter:
 * a box of 2r+1 samples plus the next sample on each side weighted alpha, its variance a third of sigma^2.
 */
static int BlurLine(double *line, int n, double sigma, LINEBUF *lb)
{
	double var = sigma * sigma / 3.0;
	int r = (int)floor((sqrt(12.0 * var + 1.0) - 1.0) / 2.0);
	double alpha = (2 * r + 1) * (var - r * (r + 1) / 3.0) / (2.0 * ((r + 1) * (r + 1) - var));
	double norm = 1.0 / (2 * r + 1 + 2 * alpha);
	int margin = r + 1;
	int pass, i;

	if (!LineReserve(lb, n + 2 * margin))
		return 0;
	for (pass = 0; pass < 3; pass++)
	{
		double *ext = lb->ext, *sum = lb->sum;

		for (i = 0; i < margin; i++)
		{
			ext[i] = line[Mirror(i - margin, n)];
			ext[n + margin + i] = line[Mirror(n + i, n)];
		}
		memcpy(ext + margin, line, sizeof(double) * n);
		sum[0] = 0.0;
		for (i = 0; i < n + 2 * margin; i++)
			sum[i + 1] = sum[i] + ext[i];
		for (i = 0; i < n; i++)
		{
			int c = i + margin;
			line[i] = (sum[c + r + 1] - sum[c - r] + alpha * (ext[c - r - 1] + ext[c + r + 1])) * norm;
		}
	}
	return 1;
}

/* one sample of the image: a byte (cbPixel < 16) or a float (PArgbFloat) */
static inline double ReadSample(const BYTE *p, int isFloat)
{
	float f;

	if (!isFloat)
		return *p;
	memcpy(&f, p, sizeof(f));
	return f;
}

/*
 * Separable blur of nChannels samples per pixel at ptr (pixel step cbPixel). The horizontal pass goes into the
 * float buffer tmp (w*h*nChannels floats), the vertical pass back into the image, as value*scale+offset.
 */
static BOOL BlurChannels(BYTE *ptr, int cbScan, int cbPixel, int w, int h, float *tmp, int nChannels,
	double dx, double dy, const double *adx, const double *ady, int isMask, double scale, double offset)
{
	int isFloat = cbPixel >= 16;
	int cbSample = isFloat ? 4 : 1;
	int n = w > h ? w : h;
	/* one line per channel, so each row or column is gathered and stored in a single sweep */
	double *lines = malloc(sizeof(double) * n * nChannels);
	LINEBUF lb = { NULL, NULL, 0 };
	double sigmaX = KeyToSigma(dx), sigmaY = KeyToSigma(dy);
	int ok = lines != NULL;
	int x, y, c;

	for (y = 0; ok && y < h; y++)
	{
		BYTE *row = ROW(ptr, cbScan, y);
		float *out = tmp + (size_t)y * w * nChannels;
		double sigma = adx ? KeyToSigma(adx[y]) : sigmaX;

		for (x = 0; x < w; x++)
			for (c = 0; c < nChannels; c++)
				lines[c * n + x] = ReadSample(row + x * cbPixel + c * cbSample, isFloat);
		for (c = 0; ok && c < nChannels && sigma > 0.0; c++)
			ok = BlurLine(lines + c * n, w, sigma, &lb);
		for (x = 0; x < w; x++)
			for (c = 0; c < nChannels; c++)
				out[x * nChannels + c] = (float)lines[c * n + x];
	}
	for (x = 0; ok && x < w; x++)
	{
		double sigma = ady ? KeyToSigma(ady[x]) : sigmaY;

		for (y = 0; y < h; y++)
			for (c = 0; c < nChannels; c++)
				lines[c * n + y] = tmp[((size_t)y * w + x) * nChannels + c];
		for (c = 0; ok && c < nChannels && sigma > 0.0; c++)
			ok = BlurLine(lines + c * n, h, sigma, &lb);
		for (y = 0; ok && y < h; y++)
		{
			BYTE *p = ROW(ptr, cbScan, y) + x * cbPixel;

			for (c = 0; c < nChannels; c++)
			{
				double v = isMask ? lines[c * n + y] * scale + offset : lines[c * n + y];

				if (isFloat)
				{
					float f = (float)v;
					memcpy(p + c * cbSample, &f, sizeof(f));
				}
				else
					p[c * cbSample] = ClampByte(v);
			}
		}
	}
	free(lines);
	free(lb.ext);
	free(lb.sum);
	return ok;
}

/* the caller's temporary buffer if it holds count floats, else a fresh one (owned reports which) */
static float *TempFloats(void *ptrTemp, int cbTemp, size_t count, int *owned)
{
	*owned = 0;
	if (ptrTemp && cbTemp > 0 && (size_t)cbTemp >= count * sizeof(float))
		return (float *)ptrTemp;
	*owned = 1;
	return malloc(count * sizeof(float) + 1);
}

/* in-place Gaussian blur of all four channels; dx/dy (or adx[row]/ady[column]) are keys of the radius spline */
EXPORT BOOL GaussianBlur(void *ptr, int cbScan, int cbPixel, int width, int height, void *ptrTemp, int cbTemp,
	double dx, double dy, const double *adx, const double *ady)
{
	int owned;
	float *tmp;
	BOOL ok;

	if (!ptr || width <= 0 || height <= 0 || (cbPixel != 4 && cbPixel != 16))
		return 0;
	tmp = TempFloats(ptrTemp, cbTemp, (size_t)width * height * 4, &owned);
	if (!tmp)
		return 0;
	ok = BlurChannels(ptr, cbScan, cbPixel, width, height, tmp, 4, dx, dy, adx, ady, 0, 1.0, 0.0);
	if (owned)
		free(tmp);
	return ok;
}

/* in-place Gaussian blur of the one sample at ptr in each pixel, stored as blur*dScale+dOffset; other samples are kept */
EXPORT BOOL GaussianBlurMask(void *ptr, int cbScan, int cbPixel, int width, int height, void *ptrTemp, int cbTemp,
	double dx, double dy, double dScale, double dOffset, const double *adx, const double *ady)
{
	int owned;
	float *tmp;
	BOOL ok;

	if (!ptr || width <= 0 || height <= 0 || cbPixel <= 0)
		return 0;
	tmp = TempFloats(ptrTemp, cbTemp, (size_t)width * height, &owned);
	if (!tmp)
		return 0;
	ok = BlurChannels(ptr, cbScan, cbPixel, width, height, tmp, 1, dx, dy, adx, ady, 1, dScale, dOffset);
	if (owned)
		free(tmp);
	return ok;
}

/* ---- 3x3 blur and edge detection ---- */

/* [1 2 1] x [1 2 1] / 16 on all four channels of PArgb32bpp into a separate destination; edges repeat the border pixel */
EXPORT BOOL Blur3x3(void *ptrDst, int cbScanDst, void *ptr, int cbScan, int width, int height)
{
	int x, y, c, i, j;

	if (!ptrDst || !ptr || width <= 0 || height <= 0)
		return 0;
	for (y = 0; y < height; y++)
	{
		const BYTE *rows[3];
		BYTE *dst = ROW(ptrDst, cbScanDst, y);

		for (j = 0; j < 3; j++)
			rows[j] = ROW(ptr, cbScan, ClampInt(y + j - 1, 0, height - 1));
		for (x = 0; x < width; x++)
		{
			int cols[3];

			for (i = 0; i < 3; i++)
				cols[i] = ClampInt(x + i - 1, 0, width - 1) * 4;
			for (c = 0; c < 4; c++)
			{
				int s = 0;

				for (j = 0; j < 3; j++)
					s += (rows[j][cols[0] + c] + 2 * rows[j][cols[1] + c] + rows[j][cols[2] + c]) * (j == 1 ? 2 : 1);
				dst[x * 4 + c] = (BYTE)((s + 8) >> 4);
			}
		}
	}
	return 1;
}

/* value of channel c (0..2), or the luma when c < 0, of pixel (x, y) clamped into the image */
static int EdgeSample(const BYTE *src, int cbScan, int w, int h, int x, int y, int c)
{
	const BYTE *p = ROW(src, cbScan, ClampInt(y, 0, h - 1)) + ClampInt(x, 0, w - 1) * 4;

	if (c >= 0)
		return p[c];
	return (299 * p[2] + 587 * p[1] + 114 * p[0] + 500) / 1000;
}

/*
 * Sobel edge magnitude, scaled so a full step from 0 to 255 gives 255, written opaque into a separate destination.
 * With lumaSource the three colour bytes get the luma's edges (a grey mask), otherwise each colour channel its own.
 * Magnitudes below threshold*255 become 0.
 */
EXPORT BOOL EdgeDetect(void *ptrDst, int cbScanDst, void *ptrSrc, int cbScanSrc, int width, int height,
	BOOL lumaSource, double threshold)
{
	const BYTE *src = ptrSrc;
	double cutoff = threshold * 255.0;
	int x, y, c;

	if (!ptrDst || !ptrSrc || width <= 0 || height <= 0)
		return 0;
	for (y = 0; y < height; y++)
	{
		BYTE *dst = ROW(ptrDst, cbScanDst, y);

		for (x = 0; x < width; x++)
		{
			for (c = 0; c < 3; c++)
			{
				int ch = lumaSource ? -1 : c;
				int gx, gy;
				double mag;

				if (c > 0 && lumaSource)
				{
					dst[x * 4 + c] = dst[x * 4];
					continue;
				}
				gx = EdgeSample(src, cbScanSrc, width, height, x + 1, y - 1, ch)
					+ 2 * EdgeSample(src, cbScanSrc, width, height, x + 1, y, ch)
					+ EdgeSample(src, cbScanSrc, width, height, x + 1, y + 1, ch)
					- EdgeSample(src, cbScanSrc, width, height, x - 1, y - 1, ch)
					- 2 * EdgeSample(src, cbScanSrc, width, height, x - 1, y, ch)
					- EdgeSample(src, cbScanSrc, width, height, x - 1, y + 1, ch);
				gy = EdgeSample(src, cbScanSrc, width, height, x - 1, y + 1, ch)
					+ 2 * EdgeSample(src, cbScanSrc, width, height, x, y + 1, ch)
					+ EdgeSample(src, cbScanSrc, width, height, x + 1, y + 1, ch)
					- EdgeSample(src, cbScanSrc, width, height, x - 1, y - 1, ch)
					- 2 * EdgeSample(src, cbScanSrc, width, height, x, y - 1, ch)
					- EdgeSample(src, cbScanSrc, width, height, x + 1, y - 1, ch);
				mag = sqrt((double)gx * gx + (double)gy * gy) / 4.0;
				dst[x * 4 + c] = mag < cutoff ? 0 : ClampByte(mag);
			}
			dst[x * 4 + 3] = 255;
		}
	}
	return 1;
}

/* ---- shear ---- */

/* one PArgb32bpp pixel linearly interpolated between p0 (weight 1-t) and p1 (weight t) */
static inline void LerpPixel(BYTE *dst, const BYTE *p0, const BYTE *p1, double t)
{
	int c;

	for (c = 0; c < 4; c++)
		dst[c] = (BYTE)(p0[c] + (p1[c] - p0[c]) * t + 0.5);
}

/*
 * Shifts the columns (quadrants 0 and 3) or the rows (quadrants 1 and 2) of a PArgb32bpp image by shear*k pixels,
 * k growing across the image (q0: width-1-x, q3: x, q1: height-1-y, q2: y), into a separate destination of the
 * grown size. Fractional shifts are interpolated linearly and samples beyond the source repeat its edge pixel,
 * so shearing back with -shear lands every pixel where it started.
 */
EXPORT BOOL Shear(void *ptr, int cbScan, int width, int height, void *ptrOut, int cbScanOut, int widthOut, int heightOut,
	int quadrant, double shear)
{
	int x, y;

	if (!ptr || !ptrOut || width <= 0 || height <= 0 || widthOut <= 0 || heightOut <= 0 || quadrant < 0 || quadrant > 3)
		return 0;
	if (quadrant == 0 || quadrant == 3)
	{
		for (x = 0; x < widthOut; x++)
		{
			int xSrc = ClampInt(x, 0, width - 1);
			double offset = shear * (quadrant == 0 ? width - 1 - xSrc : xSrc);
			int whole = (int)floor(offset);
			double t = 1.0 - (offset - whole);

			/* destination row y takes source row y-offset, between rows y-whole-1 (weight 1-t) and y-whole (t) */
			for (y = 0; y < heightOut; y++)
			{
				const BYTE *p0 = ROW(ptr, cbScan, ClampInt(y - whole - 1, 0, height - 1)) + xSrc * 4;
				const BYTE *p1 = ROW(ptr, cbScan, ClampInt(y - whole, 0, height - 1)) + xSrc * 4;

				LerpPixel(ROW(ptrOut, cbScanOut, y) + x * 4, p0, p1, t);
			}
		}
	}
	else
	{
		for (y = 0; y < heightOut; y++)
		{
			int ySrc = ClampInt(y, 0, height - 1);
			double offset = shear * (quadrant == 1 ? height - 1 - ySrc : ySrc);
			int whole = (int)floor(offset);
			double t = 1.0 - (offset - whole);
			const BYTE *row = ROW(ptr, cbScan, ySrc);
			BYTE *dst = ROW(ptrOut, cbScanOut, y);

			for (x = 0; x < widthOut; x++)
				LerpPixel(dst + x * 4, row + ClampInt(x - whole - 1, 0, width - 1) * 4, row + ClampInt(x - whole, 0, width - 1) * 4, t);
		}
	}
	return 1;
}

/* ---- radial (zoom) blur of a byte plane ---- */

/* bilinear sample of a w x h float plane, 0 outside */
static double SamplePlane(const float *plane, int w, int h, double fx, double fy)
{
	int x0 = (int)floor(fx), y0 = (int)floor(fy);
	double tx = fx - x0, ty = fy - y0;
	double v = 0.0;
	int i, j;

	for (j = 0; j < 2; j++)
	{
		int y = y0 + j;
		double wy = j ? ty : 1.0 - ty;

		if (y < 0 || y >= h || wy == 0.0)
			continue;
		for (i = 0; i < 2; i++)
		{
			int x = x0 + i;
			double wx = i ? tx : 1.0 - tx;

			if (x >= 0 && x < w && wx != 0.0)
				v += wx * wy * plane[(size_t)y * w + x];
		}
	}
	return v;
}

/*
 * Zoom blur about (dxCenter, dyCenter): each pixel becomes the mean of the source along the ray toward the centre,
 * from the pixel itself to the point 1/zoom of the way out, so bright areas streak outward; stored as
 * mean*dScale+dOffset. Source and destination are single bytes with their own pixel steps, and may share pixels.
 * Done as a cascade: pass k averages the running plane with itself zoomed by f^(2^k), which after K passes
 * gives 2^K samples evenly spaced in log-radius, enough that neighbouring samples lie about a pixel apart.
 */
EXPORT BOOL RadialBlurMask(void *ptrDst, int cbScanDst, int cbPixelDst, void *ptr, int cbScan, int cbPixel,
	int width, int height, double dxCenter, double dyCenter, double dxZoom, double dyZoom, double dScale, double dOffset)
{
	size_t count = (size_t)width * height;
	float *a, *b;
	double reach, lnZoom, fx, fy;
	int passes = 0, k, x, y;

	if (!ptrDst || !ptr || width <= 0 || height <= 0 || dxZoom <= 0.0 || dyZoom <= 0.0)
		return 0;
	a = malloc(count * sizeof(float));
	b = malloc(count * sizeof(float));
	if (!a || !b)
	{
		free(a);
		free(b);
		return 0;
	}
	for (y = 0; y < height; y++)
	{
		const BYTE *row = ROW(ptr, cbScan, y);

		for (x = 0; x < width; x++)
			a[(size_t)y * width + x] = row[x * cbPixel];
	}

	/* farthest pixel from the centre, and the samples its ray needs */
	reach = 0.0;
	for (k = 0; k < 4; k++)
	{
		double ex = (k & 1 ? width : 0) - dxCenter, ey = (k & 2 ? height : 0) - dyCenter;
		double d = sqrt(ex * ex + ey * ey);

		if (d > reach)
			reach = d;
	}
	lnZoom = fabs(log(dxZoom)) > fabs(log(dyZoom)) ? fabs(log(dxZoom)) : fabs(log(dyZoom));
	while (passes < 14 && (double)(1 << passes) - 1.0 < reach * lnZoom)
		passes++;

	if (passes > 0)
	{
		double steps = (double)(1 << passes) - 1.0;

		fx = pow(dxZoom, 1.0 / steps);
		fy = pow(dyZoom, 1.0 / steps);
		for (k = 0; k < passes; k++)
		{
			float *t;

			for (y = 0; y < height; y++)
			{
				for (x = 0; x < width; x++)
				{
					double sx = dxCenter + (x - dxCenter) / fx, sy = dyCenter + (y - dyCenter) / fy;
					size_t ix = (size_t)y * width + x;

					b[ix] = (float)((a[ix] + SamplePlane(a, width, height, sx, sy)) * 0.5);
				}
			}
			t = a;
			a = b;
			b = t;
			fx *= fx;
			fy *= fy;
		}
	}

	for (y = 0; y < height; y++)
	{
		BYTE *row = ROW(ptrDst, cbScanDst, y);

		for (x = 0; x < width; x++)
			row[x * cbPixelDst] = ClampByte(a[(size_t)y * width + x] * dScale + dOffset);
	}
	free(a);
	free(b);
	return 1;
}
