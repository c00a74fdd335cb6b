/*
 * Blends, copies, scales and fills pixel buffers held in ImageLock objects. It does this either by
 * wrapping a buffer as a System.Drawing Bitmap and drawing with GDI+, or by passing its Scan0
 * pointer and byte stride to CoreGraphics.Native.dll. The rectangle-based CompositeOp clips both
 * rectangles with ClipRectangles. When the rectangles are fractional or differ in size, it
 * resamples the source through Scale into a temporary buffer, then hands whole-pixel rectangles to
 * the native Composite routine. Under is built from Over with Copy or Fill, and Copy converts
 * formats natively when they differ. All methods are static and share no state.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics
{
    /// <summary> 
    /// Image composition class
    /// </summary>
    public class Composite
    {
        /// <summary>
        /// Tolerance for treating float coordinates and sizes as whole numbers, and for treating
        /// the destination and source sizes as equal in CompositeOp.
        /// </summary>
        private const double epsilon = 0.00001;

        /// <summary>
        /// Composite mode
        /// </summary>
        [ComVisible(true)]
        public enum CompositeMode : int
        {
            /// <summary>
            /// These numeric values reach the native Composite routine unchanged through
            /// CompositeOp, so their order decides which operation the native side receives; the
            /// members after Copy count up from 0.
            /// </summary>
            Copy = 0,
            Over,
            Under,
            Add,
            Multiply,
            Overlay,
            Screen,
            Average
        }

        /// <summary>
        /// Each native entry point takes a pointer to the first pixel to touch and a row stride in
        /// bytes. Callers offset that pointer themselves to address a sub-rectangle, as CopyChannel
        /// and CompositeOp do.
        /// </summary>
        [DllImport("CoreGraphics.Native.dll", EntryPoint = "ChannelCopy")]
        private extern static bool ChannelCopyNative(
                    IntPtr ptrDst, int cbScanDst, int cbPixelDst,
                    int width, int height,
                    IntPtr ptrSrc, int cbScanSrc, int cbPixelSrc);

        [DllImport("CoreGraphics.Native.dll")]
        private extern static bool ConvertARGBToARGBFloat(
                    IntPtr ptrDst, int cbScanDst,
                    IntPtr ptrSrc, int cbScanSrc,
                    int width, int height);

        [DllImport("CoreGraphics.Native.dll")]
        private extern static bool ConvertARGBFloatToARGB(
                    IntPtr ptrDst, int cbScanDst,
                    IntPtr ptrSrc, int cbScanSrc,
                    int width, int height);

        [DllImport("CoreGraphics.Native.dll", EntryPoint = "Composite")]
        private extern static bool CompositeNative(
                    IntPtr ptrDst, int cbScanDst,
                    IntPtr ptrSrc, int cbScanSrc,
                    int width, int height,
                    CompositeMode mode, double level);

        [DllImport("CoreGraphics.Native.dll", EntryPoint = "Multiply")]
        private extern static bool MultiplyNative(
                    IntPtr ptrDst, int cbScanDst,
                    int width, int height,
                    double val);

        /// <summary> Fill entire buffer </summary>
        static public void Fill(ImageLock image, Color color)
        {
            // Graphics.Clear replaces every pixel, alpha included, rather than blending. A
            // transparent color such as Color.FromArgb(0, 0, 0, 0) therefore empties the buffer,
            // which CompositeOp and Under rely on.
            using (Bitmap dst = ImageManager.Instance.BitmapFromImageLock(image))
            {
                using (Graphics g = Graphics.FromImage((Image)dst))
                {
                    g.Clear(color);
                }
            }
        }

        /// <summary> 
        /// Multiply buffer values by specific weight
        /// </summary>
        static public void Multiply(ImageLock image, double weight)
        {
            // Works in place on the buffer; only pointer, stride and size are passed, not the
            // pixel format.
            MultiplyNative(
                image.Scan0, image.Stride,
                image.Width, image.Height, weight);
        }

        /// <summary> 
        /// Copy one image to another
        /// </summary>
        /// <exception cref="System.ArgumentException">
        /// Thrown if both buffers do not have equivalent size.
        /// Image composition functions do not automatically rescale.
        /// </exception>
        static public void Copy(ImageLock imageDst, ImageLock imageSrc)
        {
            // Sizes are compared before formats, so the conversion paths below also require equal
            // sizes; they walk both buffers with the source's width and height.
            if (imageDst.Width != imageSrc.Width || imageDst.Height != imageSrc.Height)
            {
                throw new ArgumentException("Composite.Copy does not support scaling");
            }

            // When formats differ, only PArgb32bpp to PArgbFloat and the reverse are converted, by
            // the native routines; every other pair throws NotImplementedException.
            if (imageDst.PixelFormat != imageSrc.PixelFormat)
            {
                if (imageSrc.PixelFormat == PixelFormat.PArgb32bpp)
                {
                    switch (imageDst.PixelFormat)
                    {
                        case PixelFormat.PArgbFloat:
                            ConvertARGBToARGBFloat(imageDst.Scan0, imageDst.Stride, imageSrc.Scan0, imageSrc.Stride, imageSrc.Width, imageSrc.Height);
                            break;

                        default:
                            throw new NotImplementedException("Copy + Conversion");
                    }
                }
                else if (PixelFormat.PArgbFloat == imageSrc.PixelFormat)
                {
                    switch (imageDst.PixelFormat)
                    {
                        case PixelFormat.PArgb32bpp:
                            ConvertARGBFloatToARGB(imageDst.Scan0, imageDst.Stride, imageSrc.Scan0, imageSrc.Stride, imageSrc.Width, imageSrc.Height);
                            break;

                        default:
                            throw new NotImplementedException("Copy + Conversion");
                    }
                }
                else
                {
                    throw new NotImplementedException("Copy + Conversion");
                }

                // In this case the native conversion is the whole copy, so the GDI+ draw below is
                // skipped.
                return;
            }

            using (Bitmap bmpDst = ImageManager.Instance.BitmapFromImageLock(imageDst))
            {
                using (Graphics g = Graphics.FromImage((Image)bmpDst))
                {
                    // SourceCopy makes DrawImageUnscaled replace destination pixels, alpha
                    // included, instead of blending the source over them.
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;

                    using (Bitmap bmpSrc = ImageManager.Instance.BitmapFromImageLock(imageSrc))
                    {
                        g.DrawImageUnscaled(bmpSrc, 0, 0);
                    }
                }
            }
        }

        /// <summary> 
        /// Composite image over another
        /// </summary>
        /// <exception cref="System.ArgumentException">
        /// Thrown if both buffers do not have equivalent size.
        /// Image composition functions do not automatically rescale.
        /// </exception>
        static public void Over(ImageLock imageDst, ImageLock imageSrc)
        {
            /* drawing API is not as efficient as buffer API, but is far more convenient */
            using (Bitmap bmpDst = ImageManager.Instance.BitmapFromImageLock(imageDst))
            {
                using (Graphics g = Graphics.FromImage((Image)bmpDst))
                {
                    // SourceOver blends the source on top at the origin. Unlike Copy there is no
                    // size check, so a smaller source covers only its own area and a larger one is
                    // cut at the destination's edge.
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;

                    using (Bitmap bmpSrc = ImageManager.Instance.BitmapFromImageLock(imageSrc))
                    {
                        g.DrawImageUnscaled(bmpSrc, 0, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Premultiplied over for one 8-bit channel: under × (255 − alpha) / 255 + over, with
        /// truncating integer division. Example: under 200, over 50 and alpha 128 give 25400 / 255
        /// = 99, plus 50, which is 149.
        /// </summary>
        static int _over(int under, int over, int alpha)
        {
            return ((under * (255 - alpha)) / 255 + over);
        }

        /// <summary> Premultiply color</summary>
        static public Color Premultiply(Color color)
        {
            // Scales each color channel by A / 255 with truncating integer math and keeps A.
            // Example: (A 128, R 255, G 100, B 0) becomes (128, 128, 50, 0).
            return Color.FromArgb(color.A, (color.R * color.A) / 255, (color.G * color.A) / 255, (color.B * color.A) / 255);
        }

        /// <summary> Over equation </summary>
        static public Color Over(Color under, Color over, bool premultiplied)
        {
            /* work with premultiplied colors */
            if (!premultiplied)
            {
                // Straight colors are premultiplied here, and the returned color is premultiplied
                // whichever flag is passed.
                under = Premultiply(under);
                over = Premultiply(over);
            }

            // Alpha uses the same equation, with over.A as both the value and the weight.
            // Color.FromArgb throws if a sum exceeds 255. That cannot happen while every channel
            // is at most its alpha, so passing true with straight colors can trigger it.
            return Color.FromArgb(
                _over(under.A, over.A, over.A),
                _over(under.R, over.R, over.A),
                _over(under.G, over.G, over.A),
                _over(under.B, over.B, over.A));
        }

        /// <summary> 
        /// Composite image over another
        /// </summary>
        static public void Over(ImageLock imageDst, RectangleF rectfDst, ImageLock imageSrc, RectangleF rectfSrc)
        {
            /* drawing API is not as efficient as buffer API, but is far more convenient */
            using (Bitmap bmpDst = ImageManager.Instance.BitmapFromImageLock(imageDst))
            {
                using (Graphics g = Graphics.FromImage((Image)bmpDst))
                {
                    // DrawImage maps rectfSrc, in source pixels, onto rectfDst, so a size
                    // difference scales the source while SourceOver blends it.
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;

                    using (Bitmap bmpSrc = ImageManager.Instance.BitmapFromImageLock(imageSrc))
                    {
                        g.DrawImage(bmpSrc, rectfDst, rectfSrc, GraphicsUnit.Pixel);
                    }
                }
            }
        }

        /// <summary> 
        /// Draw an image onto another image using a transform
        /// </summary>
        static public void Draw(
            ImageLock imageDst, ImageLock imageSrc, RectangleF rectfSrc,
            Matrix2D mtx, CompositingMode compositeMode, InterpolationMode interpolationMode)
        {
            using (Bitmap bmpDst = ImageManager.Instance.BitmapFromImageLock(imageDst))
            {
                using (Graphics g = Graphics.FromImage((Image)bmpDst))
                {
                    // compositeMode decides whether the source replaces or blends with the
                    // destination pixels; interpolationMode matters when mtx scales or rotates.
                    g.CompositingMode = compositeMode;
                    g.InterpolationMode = interpolationMode;
                    g.Transform = mtx.StandardMatrix;

                    using (ImageAttributes _imgattrSource = new ImageAttributes())
                    {
                        using (Bitmap bmpSrc = ImageManager.Instance.BitmapFromImageLock(imageSrc))
                        {
                            // rectfSrc is both the target and the source rectangle, so placement,
                            // scale and rotation on the destination come only from mtx. An
                            // identity matrix puts the region at the same coordinates it has in
                            // the source.
                            g.DrawImage(bmpSrc, rectfSrc, rectfSrc, GraphicsUnit.Pixel);
                        }
                    }
                }
            }
        }

        /// <summary> 
        /// Composite image under another
        /// </summary>
        static public void Under(ImageLock imageDst, ImageLock imageSrc)
        {
            // Works on a clone of the source: the destination is drawn over the clone, then the
            // combined image is copied back, leaving the source beneath the original destination.
            // Copy requires the clone and destination to have equal sizes, so both images must
            // match.
            using (ImageLock imageLockTmp = ImageManager.Instance.Clone(imageSrc))
            {
                Over(imageLockTmp, imageDst);
                Copy(imageDst, imageLockTmp);
            }
        }

        /// <summary> 
        /// Composite image under another
        /// </summary>
        static public void Under(ImageLock imageDst, RectangleF rectfDst, ImageLock imageSrc, RectangleF rectfSrc)
        {
            // The destination's pixels are saved in a clone, and the destination is cleared to
            // transparent. The source region is then drawn in, and the saved pixels are blended
            // back on top, so the source ends up beneath. Outside rectfDst the cleared area simply
            // gets the saved pixels back.
            using (ImageLock imageLockTmp = ImageManager.Instance.Clone(imageDst))
            {
                Fill(imageDst, Color.FromArgb(0, 0, 0, 0));
                Over(imageDst, rectfDst, imageSrc, rectfSrc);
                Over(imageDst, imageLockTmp);
            }
        }

        /// <summary> 
        /// Copy one color channel from one image to another
        /// </summary>
        static public void CopyChannel(
            ImageLock imageDst, ColorChannel channelDst,
            int ixTargetPos, int iyTargetPos,
            ImageLock imageSrc, ColorChannel channelSrc,
            Rectangle rectSource)
        {
            // All is rejected because the channel value is used below as a single byte offset
            // inside a 4-byte pixel.
            if (ColorChannel.All == channelDst || ColorChannel.All == channelSrc)
            {
                throw new ArgumentException("Invalid channel value.");
            }

            Point ptAsked = rectSource.Location;
            // The rectangle is clipped to the source image first. Example: rectSource (-3, 2, 10,
            // 10) on an 8 × 8 source becomes (0, 2, 8, 6), and the 3 pixels cut from the left push
            // a target x of 5 to 8.
            rectSource = Rectangle.Intersect(rectSource, new Rectangle(0, 0, imageSrc.Width, imageSrc.Height));

            if (rectSource.IsEmpty)
            {
                return;
            }

            /* what clipping cuts off one image's rectangle moves the other's position with it */
            ixTargetPos += rectSource.X - ptAsked.X;
            iyTargetPos += rectSource.Y - ptAsked.Y;
            Point pt = rectSource.Location;

            // The clipped rectangle is then placed at the target and clipped to the destination.
            // Continuing the example, (8, 5, 8, 6) on a 10 × 10 destination becomes (8, 5, 2, 5).
            rectSource.Location = new Point(ixTargetPos, iyTargetPos);
            rectSource = Rectangle.Intersect(rectSource, new Rectangle(0, 0, imageDst.Width, imageDst.Height));

            if (rectSource.IsEmpty)
            {
                return;
            }

            // Whatever the destination clip cut from the left or top moves the source start by the
            // same amount. The target takes the clipped position, and rectSource returns to source
            // coordinates: here (0, 2, 2, 5).
            pt.Offset(rectSource.X - ixTargetPos, rectSource.Y - iyTargetPos);
            ixTargetPos = rectSource.X;
            iyTargetPos = rectSource.Y;
            rectSource.Location = pt;

            // Both bitmaps are locked as 32-bit premultiplied ARGB, matching the fixed 4-byte
            // pixel step and the channel byte offset used below.
            System.Drawing.Imaging.PixelFormat format = System.Drawing.Imaging.PixelFormat.Format32bppPArgb;
            BitmapData bmdataSrc = null;
            BitmapData bmdataDst = null;

            using (Bitmap bmpDst = ImageManager.Instance.BitmapFromImageLock(imageDst))
            {
                using (Bitmap bmpSrc = ImageManager.Instance.BitmapFromImageLock(imageSrc))
                {
                    try
                    {
                        bmdataSrc = bmpSrc.LockBits(new Rectangle(0, 0, bmpSrc.Width, bmpSrc.Height), ImageLockMode.ReadOnly, format);
                        bmdataDst = bmpDst.LockBits(new Rectangle(0, 0, bmpDst.Width, bmpDst.Height), ImageLockMode.ReadWrite, format);

                        // The pixel address is row × stride, plus column × 4 bytes, plus the
                        // ColorChannel value as the byte inside the pixel; Scan0 is widened to
                        // long before the offsets are added.
                        IntPtr ptrSrc = new IntPtr((long)bmdataSrc.Scan0 + rectSource.Top * bmdataSrc.Stride + rectSource.Left * 4 + (int)channelSrc);
                        IntPtr ptrDst = new IntPtr((long)bmdataDst.Scan0 + iyTargetPos * bmdataDst.Stride + ixTargetPos * 4 + (int)channelDst);

                        // Copies over the clipped width and height, stepping 4 bytes between
                        // pixels on both sides.
                        ChannelCopyNative(ptrDst, bmdataDst.Stride, 4,
                            rectSource.Width, rectSource.Height,
                            ptrSrc, bmdataSrc.Stride, 4);
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                    finally
                    {
                        // Each lock is released only if it was taken, so a failure in the second
                        // LockBits still unlocks the source.
                        if (bmdataSrc != null)
                        {
                            bmpSrc.UnlockBits(bmdataSrc);
                        }

                        if (bmdataDst != null)
                        {
                            bmpDst.UnlockBits(bmdataDst);
                        }
                    }
                }
            }
        }

        static public void CompositeOp(
            ImageLock imageDst, ImageLock imageSrc, CompositeMode compositeMode,
            double compositeLevel)
        {
            // The source's full size is used for both rectangles, so the source sits at the
            // destination's origin and ClipRectangles trims whatever falls outside the
            // destination.
            RectangleF rect = new RectangleF(0.0f, 0.0f, imageSrc.Width, imageSrc.Height);
            CompositeOp(imageDst, rect, imageSrc, rect, compositeMode, compositeLevel);
        }

        static public void Scale(ImageLock imageDst, RectangleF rectfDst, ImageLock imageSrc, RectangleF rectfSrc)
        {
            using (Bitmap bmpDst = ImageManager.Instance.BitmapFromImageLock(imageDst))
            {
                using (Graphics g = Graphics.FromImage((Image)bmpDst))
                {
                    // SourceCopy with a rectangle mapping resamples rectfSrc into rectfDst and
                    // replaces those pixels, alpha included.
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;

                    using (Bitmap bmpSrc = ImageManager.Instance.BitmapFromImageLock(imageSrc))
                    {
                        g.DrawImage(bmpSrc, rectfDst, rectfSrc, GraphicsUnit.Pixel);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the smallest whole-pixel rectangle covering rectf, with left and top floored and
        /// right and bottom raised to the next integer. Example: (1.25, 2.5, 3.5, 1.0) has right
        /// 4.75 and bottom 3.5, giving (1, 2, 4, 2).
        /// </summary>
        static private Rectangle ConvertToBoundingRectangle(RectangleF rectf)
        {
            /* compute bounding rectangle */
            int left = (int)Math.Floor(rectf.Left);
            int top = (int)Math.Floor(rectf.Top);
            int right = (int)Math.Ceiling(rectf.Right);
            int bottom = (int)Math.Ceiling(rectf.Bottom);

            return new Rectangle(left, top, right - left, bottom - top);
        }

        static public void CompositeOp(
            ImageLock imageDst, RectangleF rectfDst,
            ImageLock imageSrc, RectangleF rectfSrc,
            CompositeMode compositeMode,
            double compositeLevel)
        {
			// The level is passed through Macro.bound with 0 and 1. Anything below 1/255, less
			// than one step of an 8-bit channel, returns without touching the destination.
			compositeLevel = Macro.bound(compositeLevel, 0.0, 1.0);

			if (compositeLevel < (1.0 / 255.0))
			{
				/* nothing to do */
				return;
			}

            // Clipping comes before resampling, so only the visible part is scaled. ClipRectangles
            // throws ArgumentException when rectfSrc lies wholly outside the source image. A
            // destination that clips away returns here instead, with an empty rectangle.
            ClipRectangles(ref rectfDst, imageDst.Width, imageDst.Height, ref rectfSrc, imageSrc.Width, imageSrc.Height);

            if (rectfDst.IsEmpty || rectfSrc.IsEmpty)
            {
                return;
            }

            /* scale source image if rectangles are not equal */
            ImageLock imageLockTmp = null;
            // Resampling is needed when either rectangle has a fractional position or size, or
            // when the sizes differ by more than epsilon. Otherwise source pixels map one to one
            // onto destination pixels.
            if (!IsIntegralRectangle(rectfDst) || !IsIntegralRectangle(rectfSrc)
                || !Macro.IsWithinEpsilon(rectfDst.Width - rectfSrc.Width, 0.0, epsilon)
                || !Macro.IsWithinEpsilon(rectfDst.Height - rectfSrc.Height, 0.0, epsilon))
            {
                /* find sub-pixel shift */
                float dx = (float)(rectfDst.Left - Math.Floor(rectfDst.Left));
                float dy = (float)(rectfDst.Top - Math.Floor(rectfDst.Top));

                // The temporary keeps the destination's fractional offset, so its pixel grid lines
                // up with the destination's. Example: rectfDst (10.25, 4, 20.5, 8) gives dx 0.25,
                // a 21 × 8 temporary and rectfTmp (0.25, 0, 20.5, 8). Both bounding rectangles
                // below are then 21 × 8, starting at temporary (0, 0) and destination (10, 4).
                RectangleF rectfTmp = new RectangleF(dx, dy, rectfDst.Width, rectfDst.Height);

                imageLockTmp = ImageManager.Instance.GetImageLock(
                    (int)Math.Ceiling(rectfTmp.Right),
                    (int)Math.Ceiling(rectfTmp.Bottom),
                    PixelFormat.PArgb32bpp);

                // Cleared first, so pixels that the scaled image only partly covers at the
                // fractional edges hold transparency rather than whatever GetImageLock returned.
                Fill(imageLockTmp, Color.FromArgb(0, 0, 0, 0));
                Scale(imageLockTmp, rectfTmp, imageSrc, rectfSrc);

                // From here on the temporary is read as the source, with rectfTmp as its
                // rectangle.
                imageSrc = imageLockTmp;
                rectfSrc = rectfTmp;
            }

            Rectangle rectSrc = ConvertToBoundingRectangle(rectfSrc);
            Rectangle rectDst = ConvertToBoundingRectangle(rectfDst);

            // Both buffers are addressed at four bytes per pixel, matching PArgb32bpp; the
            // pointers land on the top-left pixel of each bounding rectangle.
            int cbPixel = 4;

            IntPtr ptrDst = new IntPtr((long)imageDst.Scan0 +
                rectDst.Top * imageDst.Stride +
                rectDst.Left * cbPixel);

            IntPtr ptrSrc = new IntPtr((long)imageSrc.Scan0 +
                rectSrc.Top * imageSrc.Stride +
                rectSrc.Left * cbPixel);

            // The source bounding rectangle's size serves for both buffers; after the steps above
            // it equals the destination's.
            CompositeNative(ptrDst, imageDst.Stride, ptrSrc, imageSrc.Stride,
                rectSrc.Width, rectSrc.Height,
                compositeMode, compositeLevel);

            // The temporary exists only in the resampling case and is released after the native
            // call.
            if (imageLockTmp != null)
                imageLockTmp.Dispose();
        }

        /// <summary>
        /// Returns the signed gap from number to its nearest integer; only its closeness to zero is
        /// used, so Math.Round's choice at exact halves has no effect.
        /// </summary>
        static private double DistanceFromNearestInteger(double number)
        {
            return Math.Round(number) - number;
        }

        static private bool IsIntegralRectangle(RectangleF rectf)
        {
            // Left, top, width and height must all be within epsilon of whole numbers; a whole
            // left and width also make the right edge whole.
            if (Macro.IsWithinEpsilon(DistanceFromNearestInteger(rectf.Left), 0.0, epsilon) &&
				Macro.IsWithinEpsilon(DistanceFromNearestInteger(rectf.Top), 0.0, epsilon) &&
				Macro.IsWithinEpsilon(DistanceFromNearestInteger(rectf.Width), 0.0, epsilon) &&
				Macro.IsWithinEpsilon(DistanceFromNearestInteger(rectf.Height), 0.0, epsilon))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Rounds each edge to the nearest pixel, halves going up, and takes the size from the
        /// rounded edges. Example: (0.4, 0, 1.2, 1) has left 0 and right floor(1.6 + 0.5) = 2, so
        /// width 2.
        /// </summary>
        static private Rectangle IntegralRectangle(RectangleF rectf)
        {
            int left = (int)Math.Floor(rectf.Left + 0.5f);
            int top = (int)Math.Floor(rectf.Top + 0.5f);
            int right = (int)Math.Floor(rectf.Right + 0.5f);
            int bottom = (int)Math.Floor(rectf.Bottom + 0.5f);

            /* right and bottom overlap staircase, so shift by half a pixel */
            return new Rectangle(left, top, right - left, bottom - top);
        }

        /// <summary>
        /// Clips the source rectangle to the source image and the destination rectangle to the
        /// destination image, keeping them in proportion so each remaining source pixel still maps
        /// where it did before. Both rectangles are rewritten through ref, and cx and cy are the
        /// image widths and heights.
        /// </summary>
        static private void ClipRectangles(
            ref RectangleF rectfDst, int cxDst, int cyDst,
            ref RectangleF rectfSrc, int cxSrc, int cySrc)
        {
            /* ASSUMPTION: rectangle will clip to zero size if they don't overlap */
            if (rectfDst.IsEmpty)
            {
                return;
            }

            /* scaling factor */
            float xf = rectfDst.Width / rectfSrc.Width;
            // A zero source width or height yields an infinite factor, but such a source is empty
            // and reaches the throw below.
            float yf = rectfDst.Height / rectfSrc.Height;
            RectangleF rectfAsked = rectfSrc;

            /* clip the source dimensions */
            rectfSrc.Intersect(new RectangleF(
                0.0f, 0.0f, cxSrc, cySrc));

            // A source rectangle entirely outside the source image throws ArgumentException
            // instead of clipping to empty.
            if (rectfSrc.IsEmpty)
            {
                /* nothing to copy */
                throw new System.ArgumentException("null source rectangle");
            }

            /* what that cut off the source comes off the destination, scaled */
            rectfDst = new RectangleF(
                rectfDst.Left + (rectfSrc.Left - rectfAsked.Left) * xf,
                rectfDst.Top + (rectfSrc.Top - rectfAsked.Top) * yf,
                rectfDst.Width - (rectfAsked.Width - rectfSrc.Width) * xf,
                rectfDst.Height - (rectfAsked.Height - rectfSrc.Height) * yf);

            /* use delta to adjust original rect	*/
            PointF ptDiff = new PointF(
                rectfDst.Left - rectfSrc.Left,
                rectfDst.Top - rectfSrc.Top);

            // Moving the source onto the destination's top-left and multiplying its size by xf and
            // yf makes it identical to the destination rectangle, so one intersection with the
            // destination bounds clips both at once.
            rectfSrc.Location = new PointF(
                rectfSrc.Location.X + ptDiff.X,
                rectfSrc.Location.Y + ptDiff.Y);

            rectfSrc.Size = new SizeF(
                rectfSrc.Width * xf,
                rectfSrc.Height * yf);

            rectfSrc.Intersect(new RectangleF(
                0.0f, 0.0f, cxDst, cyDst));

            /* compensate for scaling: the shift the clip made is in destination pixels */
            rectfSrc.Size = new SizeF(
                rectfSrc.Width / xf,
                rectfSrc.Height / yf);

            // The source left moves by however far the destination clip moved the left edge,
            // divided by the scale. Example: source (0, 0, 100, 100) into destination (-10, 0, 50,
            // 50) on a 50 × 50 image gives xf 0.5 and a clip of (0, 0, 40, 50). The source becomes
            // (20, 0, 80, 100) and the destination (0, 0, 40, 50).
            rectfSrc.Location = new PointF(
                rectfDst.Left - ptDiff.X + (rectfSrc.Location.X - rectfDst.Left) / xf,
                rectfDst.Top - ptDiff.Y + (rectfSrc.Location.Y - rectfDst.Top) / yf);

            /* clip the destination dimensions */
            rectfDst.Intersect(new RectangleF(0.0f, 0.0f, cxDst, cyDst));

        }
    }
}
