/* Per-pixel entry points of CoreGraphics.Native: LUTs, masks, blends, composition, conversions. */
#include <string.h>
#include "native.h"

/* ---- look-up tables ---- */

/* each channel is replaced by its own channel of the entry its value indexes */
EXPORT BOOL Lut(BYTE *ptr, int cbScan, int width, int height, const ARGBPACKED *lut)
{
	if (!ptr || !lut)
	{
		return 0;
	}

	for (int y = 0; y < height; y++)
	{
		BYTE *p = ROW(ptr, cbScan, y);

		for (int x = 0; x < width; x++, p += 4)
		{
			p[0] = lut[p[0]].b;
			p[1] = lut[p[1]].g;
			p[2] = lut[p[2]].r;
			p[3] = lut[p[3]].a;
		}
	}

	return 1;
}

/* Lut, then no colour channel may exceed alpha, so the pixel stays premultiplied */
EXPORT BOOL LutWithAlphaClamp(BYTE *ptr, int cbScan, int width, int height, const ARGBPACKED *lut)
{
	if (!Lut(ptr, cbScan, width, height, lut))
	{
		return 0;
	}

	for (int y = 0; y < height; y++)
	{
		BYTE *p = ROW(ptr, cbScan, y);

		for (int x = 0; x < width; x++, p += 4)
		{
			for (int c = 0; c < 3; c++)
			{
				if (p[c] > p[3])
				{
					p[c] = p[3];
				}
			}
		}
	}

	return 1;
}

/* dst pixel = lut[src byte at offset channel]; dst may be src */
EXPORT BOOL ChannelMapEx(BYTE *ptrDst, int cbScanDst, const BYTE *ptrSrc, int cbScan, int channel, int width, int height, const ARGBPACKED *lut)
{
	if (!ptrDst || !ptrSrc || !lut || channel < 0 || channel > 3)
	{
		return 0;
	}

	for (int y = 0; y < height; y++)
	{
		BYTE *d = ROW(ptrDst, cbScanDst, y);
		const BYTE *s = ROW(ptrSrc, cbScan, y);

		for (int x = 0; x < width; x++, d += 4, s += 4)
		{
			ARGBPACKED e = lut[s[channel]];

			d[0] = e.b;
			d[1] = e.g;
			d[2] = e.r;
			d[3] = e.a;
		}
	}

	return 1;
}

/* whole pixel = lut[its byte at offset channel] */
EXPORT BOOL ChannelMap(BYTE *ptr, int cbScan, int channel, int width, int height, const ARGBPACKED *lut)
{
	return ChannelMapEx(ptr, cbScan, ptr, cbScan, channel, width, height, lut);
}

/* ---- masks and blends ---- */

/* every channel is scaled by clamp(mask byte * maskScale + maskOffset, 0, 255) / 255 */
EXPORT BOOL MaskMultiply(BYTE *ptr, int cbScan, const BYTE *ptrMask, int cbScanMask, int width, int height, int ixChannel, double maskScale, double maskOffset)
{
	if (!ptr || !ptrMask || ixChannel < 0 || ixChannel > 3)
	{
		return 0;
	}

	for (int y = 0; y < height; y++)
	{
		BYTE *p = ROW(ptr, cbScan, y);
		const BYTE *m = ROW(ptrMask, cbScanMask, y) + ixChannel;

		for (int x = 0; x < width; x++, p += 4, m += 4)
		{
			double f = ClampDouble(*m * maskScale + maskOffset, 0.0, 255.0) / 255.0;

			for (int c = 0; c < 4; c++)
			{
				p[c] = ClampByte(p[c] * f);
			}
		}
	}

	return 1;
}

/* p0 moves towards p1 by the weight of each channel of the mask (through masklut when given) */
static BOOL Fade(BYTE *ptr0, int cbScan0, const BYTE *ptrMask, int cbScanMask, const BYTE *ptr1, int cbScan1, int width, int height, const ARGBPACKED *masklut)
{
	if (!ptr0 || !ptrMask || !ptr1)
	{
		return 0;
	}

	for (int y = 0; y < height; y++)
	{
		BYTE *p0 = ROW(ptr0, cbScan0, y);
		const BYTE *m = ROW(ptrMask, cbScanMask, y);
		const BYTE *p1 = ROW(ptr1, cbScan1, y);

		for (int x = 0; x < width; x++, p0 += 4, m += 4, p1 += 4)
		{
			BYTE w[4] = { m[0], m[1], m[2], m[3] };

			if (masklut)
			{
				w[0] = masklut[m[0]].b;
				w[1] = masklut[m[1]].g;
				w[2] = masklut[m[2]].r;
				w[3] = masklut[m[3]].a;
			}

			for (int c = 0; c < 4; c++)
			{
				p0[c] = ClampByte(p0[c] + (p1[c] - p0[c]) * (w[c] / 255.0));
			}
		}
	}

	return 1;
}

EXPORT BOOL MaskedBlend(BYTE *ptr0, int cbScan0, const BYTE *ptrMask, int cbScanMask, const BYTE *ptr1, int cbScan1, int width, int height, const ARGBPACKED *masklut)
{
	return masklut ? Fade(ptr0, cbScan0, ptrMask, cbScanMask, ptr1, cbScan1, width, height, masklut) : 0;
}

EXPORT BOOL MaskedFade(BYTE *ptr0, int cbScan0, const BYTE *ptrMask, int cbScanMask, const BYTE *ptr1, int cbScan1, int width, int height)
{
	return Fade(ptr0, cbScan0, ptrMask, cbScanMask, ptr1, cbScan1, width, height, NULL);
}

/* p0 = p1 + (p0 - p1) * alpha: alpha > 1 pushes p0 away from p1 (unsharp mask) */
EXPORT BOOL Blend(BYTE *ptr0, int cbScan0, const BYTE *ptr1, int cbScan1, int width, int height, double alpha)
{
	if (!ptr0 || !ptr1)
	{
		return 0;
	}

	for (int y = 0; y < height; y++)
	{
		BYTE *p0 = ROW(ptr0, cbScan0, y);
		const BYTE *p1 = ROW(ptr1, cbScan1, y);

		for (int x = 0; x < width; x++, p0 += 4, p1 += 4)
		{
			BYTE a = ClampByte(p1[3] + (p0[3] - p1[3]) * alpha);

			for (int c = 0; c < 3; c++)
			{
				p0[c] = ClampByte(ClampDouble(p1[c] + (p0[c] - p1[c]) * alpha, 0.0, a));
			}
			p0[3] = a;
		}
	}

	return 1;
}

/* every channel times val */
EXPORT BOOL Multiply(BYTE *ptr, int cbScan, int width, int height, double val)
{
	if (!ptr)
	{
		return 0;
	}

	for (int y = 0; y < height; y++)
	{
		BYTE *p = ROW(ptr, cbScan, y);

		for (int x = 0; x < 4 * width; x++)
		{
			p[x] = ClampByte(p[x] * val);
		}
	}

	return 1;
}

/* ---- composition ---- */

enum
{
	ModeCopy, ModeOver, ModeUnder, ModeAdd, ModeMultiply, ModeOverlay, ModeScreen, ModeAverage
};

/* one premultiplied channel in 0..1; da and sa are the alphas */
static double CompositeChannel(int mode, double d, double s, double da, double sa)
{
	switch (mode)
	{
	case ModeCopy:
		return s;
	case ModeOver:
		return s + d * (1.0 - sa);
	case ModeUnder:
		return d + s * (1.0 - da);
	case ModeAdd:
		return d + s;
	case ModeMultiply:
		return d * s;
	case ModeOverlay:
		return d < 0.5 ? 2.0 * d * s : 1.0 - 2.0 * (1.0 - d) * (1.0 - s);
	case ModeScreen:
		return d + s - d * s;
	case ModeAverage:
		return (d + s) * 0.5;
	}
	return d;
}

/* dst = dst + (op(dst, src) - dst) * level, per channel */
EXPORT BOOL Composite(BYTE *ptrDst, int cbScanDst, const BYTE *ptrSrc, int cbScanSrc, int width, int height, int mode, double level)
{
	if (!ptrDst || !ptrSrc || mode < ModeCopy || mode > ModeAverage)
	{
		return 0;
	}

	for (int y = 0; y < height; y++)
	{
		BYTE *d = ROW(ptrDst, cbScanDst, y);
		const BYTE *s = ROW(ptrSrc, cbScanSrc, y);

		for (int x = 0; x < width; x++, d += 4, s += 4)
		{
			double da = d[3] / 255.0, sa = s[3] / 255.0;
			BYTE out[4];

			for (int c = 0; c < 4; c++)
			{
				double dc = d[c] / 255.0;
				double op = CompositeChannel(mode, dc, s[c] / 255.0, da, sa);

				out[c] = ClampByte((dc + (op - dc) * level) * 255.0);
			}
			memcpy(d, out, 4);
		}
	}

	return 1;
}

/* one byte per pixel, pointers already at the channel */
EXPORT BOOL ChannelCopy(BYTE *ptrDst, int cbScanDst, int cbPixelDst, int width, int height, const BYTE *ptrSrc, int cbScanSrc, int cbPixelSrc)
{
	if (!ptrDst || !ptrSrc)
	{
		return 0;
	}

	for (int y = 0; y < height; y++)
	{
		BYTE *d = ROW(ptrDst, cbScanDst, y);
		const BYTE *s = ROW(ptrSrc, cbScanSrc, y);

		for (int x = 0; x < width; x++, d += cbPixelDst, s += cbPixelSrc)
		{
			*d = *s;
		}
	}

	return 1;
}

/* ---- conversions ---- */

/* PArgb32bpp -> PArgbFloat, 1.0 for 255 */
EXPORT BOOL ConvertARGBToARGBFloat(float *ptrDst, int cbScanDst, const BYTE *ptrSrc, int cbScanSrc, int width, int height)
{
	if (!ptrDst || !ptrSrc)
	{
		return 0;
	}

	for (int y = 0; y < height; y++)
	{
		float *d = (float *)ROW(ptrDst, cbScanDst, y);
		const BYTE *s = ROW(ptrSrc, cbScanSrc, y);

		for (int x = 0; x < 4 * width; x++)
		{
			d[x] = s[x] / 255.0f;
		}
	}

	return 1;
}

/* PArgbFloat -> PArgb32bpp; alpha is clamped to 0..1 and colour to 0..alpha */
EXPORT BOOL ConvertARGBFloatToARGB(BYTE *ptrDst, int cbScanDst, const float *ptrSrc, int cbScanSrc, int width, int height)
{
	if (!ptrDst || !ptrSrc)
	{
		return 0;
	}

	for (int y = 0; y < height; y++)
	{
		BYTE *d = ROW(ptrDst, cbScanDst, y);
		const float *s = (const float *)ROW(ptrSrc, cbScanSrc, y);

		for (int x = 0; x < width; x++, d += 4, s += 4)
		{
			double a = ClampDouble(s[3], 0.0, 1.0);

			for (int c = 0; c < 3; c++)
			{
				d[c] = ClampByte(ClampDouble(s[c], 0.0, a) * 255.0);
			}
			d[3] = ClampByte(a * 255.0);
		}
	}

	return 1;
}

/* ---- tone ---- */

static inline BYTE Luma(const BYTE *p)
{
	return (BYTE)((299 * p[2] + 587 * p[1] + 114 * p[0] + 500) / 1000);
}

/* B=G=R=luma; with convertToMask alpha becomes luma too */
EXPORT BOOL Desaturate(BYTE *ptr, int cbScan, int width, int height, BOOL convertToMask)
{
	if (!ptr)
	{
		return 0;
	}

	for (int y = 0; y < height; y++)
	{
		BYTE *p = ROW(ptr, cbScan, y);

		for (int x = 0; x < width; x++, p += 4)
		{
			BYTE l = Luma(p);

			p[0] = p[1] = p[2] = l;
			if (convertToMask)
			{
				p[3] = l;
			}
		}
	}

	return 1;
}

static double HueToRgb(double p, double q, double t)
{
	t -= floor(t);
	if (t < 1.0 / 6.0)
	{
		return p + (q - p) * 6.0 * t;
	}
	if (t < 0.5)
	{
		return q;
	}
	if (t < 2.0 / 3.0)
	{
		return p + (q - p) * (2.0 / 3.0 - t) * 6.0;
	}
	return p;
}

/* each colour goes to HSL (all 0..1, hue in turns), becomes value * scale + offset
   (hue wraps, saturation and lightness clamp) and comes back; alpha stays */
EXPORT BOOL HslScaleOffset(BYTE *ptr, int cbScan, int width, int height, double h_scale, double s_scale, double l_scale, double h_offset, double s_offset, double l_offset)
{
	if (!ptr)
	{
		return 0;
	}

	for (int y = 0; y < height; y++)
	{
		BYTE *p = ROW(ptr, cbScan, y);

		for (int x = 0; x < width; x++, p += 4)
		{
			double a = p[3], r, g, b, max, min, h = 0, s = 0, l, q, m;

			if (p[3] == 0)
			{
				continue;
			}

			/* unpremultiplied */
			r = p[2] / a, g = p[1] / a, b = p[0] / a;
			max = fmax(r, fmax(g, b)), min = fmin(r, fmin(g, b));
			l = (max + min) / 2;
			if (max > min)
			{
				double d = max - min;

				s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
				h = (max == r ? (g - b) / d + (g < b ? 6 : 0) : max == g ? (b - r) / d + 2 : (r - g) / d + 4) / 6;
			}

			h = h * h_scale + h_offset;
			s = ClampDouble(s * s_scale + s_offset, 0, 1);
			l = ClampDouble(l * l_scale + l_offset, 0, 1);

			q = l < 0.5 ? l * (1 + s) : l + s - l * s;
			m = 2 * l - q;
			p[2] = ClampByte(HueToRgb(m, q, h + 1.0 / 3.0) * a);
			p[1] = ClampByte(HueToRgb(m, q, h) * a);
			p[0] = ClampByte(HueToRgb(m, q, h - 1.0 / 3.0) * a);
		}
	}

	return 1;
}

/* counts of each colour byte and of luma; returns the largest count */
EXPORT int Histogram(const BYTE *ptr, int cbScan, int width, int height, int *red, int *green, int *blue, int *luma)
{
	int max = 0;

	if (!ptr || !red || !green || !blue || !luma)
	{
		return 0;
	}

	memset(red, 0, 256 * sizeof(int));
	memset(green, 0, 256 * sizeof(int));
	memset(blue, 0, 256 * sizeof(int));
	memset(luma, 0, 256 * sizeof(int));

	for (int y = 0; y < height; y++)
	{
		const BYTE *p = ROW(ptr, cbScan, y);

		for (int x = 0; x < width; x++, p += 4)
		{
			blue[p[0]]++;
			green[p[1]]++;
			red[p[2]]++;
			luma[Luma(p)]++;
		}
	}

	for (int i = 0; i < 256; i++)
	{
		int m = red[i] > green[i] ? red[i] : green[i];

		m = m > blue[i] ? m : blue[i];
		m = m > luma[i] ? m : luma[i];
		max = m > max ? m : max;
	}

	return max;
}

/*
 * PArgbFloat colour above upper is stretched so that 1.0 lands on upperLimit,
 * colour below lower so that 0.0 lands on lowerLimit; alpha is kept.
 * upper = upperLimit = 1 and lower = lowerLimit = 0 leave the image as it is.
 */
static BOOL Expose(float *ptr, int cbScan, int width, int height, double upper, double upperLimit, double lower, double lowerLimit)
{
	if (!ptr)
	{
		return 0;
	}

	for (int y = 0; y < height; y++)
	{
		float *p = (float *)ROW(ptr, cbScan, y);

		for (int x = 0; x < width; x++, p += 4)
		{
			for (int c = 0; c < 3; c++)
			{
				double v = p[c];

				if (v > upper && upper < 1.0)
				{
					v = upper + (v - upper) * (upperLimit - upper) / (1.0 - upper);
				}
				else if (v < lower && lower > 0.0)
				{
					v = lowerLimit + v * (lower - lowerLimit) / lower;
				}
				p[c] = (float)v;
			}
		}
	}

	return 1;
}

EXPORT BOOL FocusPrep(float *ptr, int cbScan, int width, int height, double upper, double upperLimit, double lower, double lowerLimit)
{
	return Expose(ptr, cbScan, width, height, upper, upperLimit, lower, lowerLimit);
}

EXPORT BOOL ClipRestore(float *ptr, int cbScan, int width, int height, double upper, double upperLimit, double lower, double lowerLimit)
{
	return Expose(ptr, cbScan, width, height, upper, upperLimit, lower, lowerLimit);
}

/* ---- float masks (Rays) ---- */

/* mask = lut[src byte at offset ixChannel] */
EXPORT BOOL ConvertChannelToFloatMask(float *ptrMask, int cbScanMask, const BYTE *ptrSrc, int cbScanSrc, int ixChannel, int width, int height, const float *lut)
{
	if (!ptrMask || !ptrSrc || !lut || ixChannel < 0 || ixChannel > 3)
	{
		return 0;
	}

	for (int y = 0; y < height; y++)
	{
		float *m = (float *)ROW(ptrMask, cbScanMask, y);
		const BYTE *s = ROW(ptrSrc, cbScanSrc, y) + ixChannel;

		for (int x = 0; x < width; x++, s += 4)
		{
			m[x] = lut[*s];
		}
	}

	return 1;
}

/* all four bytes = the mask value (0..255 units), clamped */
EXPORT BOOL ConvertFloatMaskToARGB(BYTE *ptrDst, int cbScanDst, const float *ptrMask, int cbScanMask, int width, int height)
{
	if (!ptrDst || !ptrMask)
	{
		return 0;
	}

	for (int y = 0; y < height; y++)
	{
		BYTE *d = ROW(ptrDst, cbScanDst, y);
		const float *m = (const float *)ROW(ptrMask, cbScanMask, y);

		for (int x = 0; x < width; x++, d += 4)
		{
			BYTE v = ClampByte(m[x]);

			d[0] = d[1] = d[2] = d[3] = v;
		}
	}

	return 1;
}

/* repeatable uniform noise in [low, high] from seed */
EXPORT BOOL GenerateNoiseMask(float *ptrMask, int cbScan, int width, int height, float low, float high, int seed)
{
	uint32_t state = (uint32_t)seed * 2654435761u + 0x9E3779B9u;

	if (!ptrMask)
	{
		return 0;
	}

	for (int y = 0; y < height; y++)
	{
		float *m = (float *)ROW(ptrMask, cbScan, y);

		for (int x = 0; x < width; x++)
		{
			state ^= state << 13;
			state ^= state >> 17;
			state ^= state << 5;
			m[x] = low + (high - low) * (float)(state / 4294967295.0);
		}
	}

	return 1;
}

/* bilinear sample at pixel coordinates (centres on integers), edges clamped */
static float SampleMask(const float *ptr, int cbScan, int width, int height, double u, double v)
{
	int x0, y0, x1, y1;
	double fx, fy;
	const float *r0, *r1;

	u = ClampDouble(u, 0.0, width - 1);
	v = ClampDouble(v, 0.0, height - 1);
	x0 = (int)u;
	y0 = (int)v;
	x1 = x0 + 1 < width ? x0 + 1 : x0;
	y1 = y0 + 1 < height ? y0 + 1 : y0;
	fx = u - x0;
	fy = v - y0;
	r0 = (const float *)ROW(ptr, cbScan, y0);
	r1 = (const float *)ROW(ptr, cbScan, y1);

	return (float)((r0[x0] * (1 - fx) + r0[x1] * fx) * (1 - fy) + (r1[x0] * (1 - fx) + r1[x1] * fx) * fy);
}

/*
 * rectSrc of the source mask is mapped onto rectDst of the destination mask. Inside rectDst:
 * mode 1 moves dst towards the sample by param, mode 2 multiplies dst by it, other modes replace dst.
 */
EXPORT BOOL ScaleMask(float *ptrDst, int cbScanDst, int widthDst, int heightDst, RECTFLOAT rectDst,
	const float *ptrSrc, int cbScanSrc, int widthSrc, int heightSrc, RECTFLOAT rectSrc, int mode, float param)
{
	double wDst = rectDst.Right - rectDst.Left, hDst = rectDst.Bottom - rectDst.Top;
	double sx, sy;

	if (!ptrDst || !ptrSrc || widthSrc <= 0 || heightSrc <= 0 || wDst <= 0 || hDst <= 0)
	{
		return 0;
	}

	sx = (rectSrc.Right - rectSrc.Left) / wDst;
	sy = (rectSrc.Bottom - rectSrc.Top) / hDst;

	for (int y = 0; y < heightDst; y++)
	{
		float *d = (float *)ROW(ptrDst, cbScanDst, y);
		double cy = y + 0.5;

		if (cy < rectDst.Top || cy > rectDst.Bottom)
		{
			continue;
		}

		for (int x = 0; x < widthDst; x++)
		{
			double cx = x + 0.5;
			float s;

			if (cx < rectDst.Left || cx > rectDst.Right)
			{
				continue;
			}

			s = SampleMask(ptrSrc, cbScanSrc, widthSrc, heightSrc,
				rectSrc.Left + (cx - rectDst.Left) * sx - 0.5,
				rectSrc.Top + (cy - rectDst.Top) * sy - 0.5);

			switch (mode)
			{
			case 1:
				d[x] += (s - d[x]) * param;
				break;
			case 2:
				d[x] *= s;
				break;
			default:
				d[x] = s;
				break;
			}
		}
	}

	return 1;
}
