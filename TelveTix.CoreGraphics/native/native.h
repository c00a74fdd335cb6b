/* Shared declarations of the CoreGraphics.Native pixel library (DllImport("CoreGraphics.Native.dll")). */
#ifndef COREGRAPHICS_NATIVE_H
#define COREGRAPHICS_NATIVE_H

#include <stdint.h>
#include <math.h>

#define EXPORT __attribute__((visibility("default")))

/* C# bool arguments and results are marshalled as 4-byte ints */
typedef int32_t BOOL;

/* one LUT entry, in the pixel's byte order (PArgb32bpp is B,G,R,A) */
typedef struct
{
	uint8_t b, g, r, a;
} ARGBPACKED;

/* the C# struct's field order */
typedef struct
{
	float Left, Top, Right, Bottom;
} RECTFLOAT;

typedef uint8_t BYTE;

static inline BYTE ClampByte(double v)
{
	return v <= 0.0 ? 0 : v >= 255.0 ? 255 : (BYTE)(v + 0.5);
}

static inline int ClampInt(int v, int lo, int hi)
{
	return v < lo ? lo : v > hi ? hi : v;
}

static inline double ClampDouble(double v, double lo, double hi)
{
	return v < lo ? lo : v > hi ? hi : v;
}

/* row y of a buffer with stride cbScan */
#define ROW(p, cbScan, y) ((BYTE *)(p) + (intptr_t)(y) * (cbScan))

#endif
