/*
 * Blurs along a single direction, given as an angle in degrees from vertical, and works in place
 * on the image. An exactly vertical or horizontal angle (within 0.1°) goes straight to a one-axis
 * GaussianBlur. Any other angle is first corrected for non-square pixels. The image is then
 * sheared into a larger temporary image so the blur direction lies along an axis, blurred on that
 * axis, and sheared back into the original buffer. Angles are kept within -90..90, since a
 * direction and its opposite give the same blur.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Runtime.InteropServices;

using TelveTix.CorePrimitives;
using TelveTix.CoreGraphics.ParamLibrary;

namespace TelveTix.CoreGraphics.FilterLibrary
{
        public class DirectionalBlur : StandardFilter
        {
                #region Constructors...
                /// <summary>
                /// Both constructors register the in-place callback, which is where all processing
                /// happens.
                /// </summary>
                public DirectionalBlur()
                {
                        this.InplaceProcessCore += new InplaceProcessCallback(this.DirectionalBlur_InplaceProcessCore);
                }

                public DirectionalBlur(double blur, double angle, ColorChannel channel)
                {
                        this.blur = blur;
                        this.angle = angle;
                        this.channel = channel;
                        this.InplaceProcessCore += new InplaceProcessCallback(this.DirectionalBlur_InplaceProcessCore);
                }
                #endregion

                [NumberAttribute(0.0, 1.0, 0.1, 0.0, 100.0)]
                [DisplayAttribute("Blur Amount", 0)]
                public double Blur
                {
                        get { return this.blur; }
                        set { this.blur = value; }
                }

                public Evaluator vBlur
                {
                        get { return this.vblur; }
                        set { this.vblur = value; }
                }

                [DisplayAttribute("Angle", 1)]
                [NumberAttribute(-90.0, 90.0, 0.0, 0.0, 1.0)]
                public double Angle
                {
                        get { return this.angle; }
                        // Stores the angle folded into -90..90, so 135 is kept as -45.
                        set { this.angle = DirectionalBlur.BoundedAngle(value); }
                }

                [DisplayAttribute("Channel", 2)]
                public ColorChannel Channel
                {
                        get { return this.channel; }
                        set { this.channel = value; }
                }


                public double ChannelBlurScale
                {
                        get { return this.scale; }
                        set { this.scale = value; }
                }

                public double ChannelBlurOffset
                {
                        get { return this.offset; }
                        set { this.offset = value; }
                }
        
                public override string ToString()
                {
                        return "Directional Blur";
                }

                /// <summary>
                /// When the filter is enabled and may grow the box, the box grows as much as a
                /// Gaussian of the blur amount on both axes would, whatever the angle.
                /// </summary>
                public override System.Drawing.RectangleF ModifyBoundingRect(System.Drawing.RectangleF rect, double pixelAspect)
                {
                        if (this.Enabled && this.ExpandBoundingBox)
                        {
                                GaussianBlur gauss = new GaussianBlur(this.blur, this.blur, ColorChannel.All);
                                rect = gauss.ModifyBoundingRect(rect, pixelAspect);
                        }
                        return rect;
                }

                /// <summary>
                /// Reports an effect even when the blur amount is 0.
                /// </summary>
                public override bool HasEffect
                {
                        get	{ return true; }
                }

                /// <summary>
                /// Reduces the angle to [0, 360), adding 360 because C# % keeps a negative sign,
                /// then folds by 180 or 360 into -90..90. For example, 300 becomes -60, 200 becomes
                /// 20, 270 becomes -90, and -30 goes to 330 and back to -30.
                /// </summary>
                private static double BoundedAngle(double angle)
                {
                        angle %= 360.0;
                        if (angle < 0.0)
                        {
                                angle += 360.0;
                        }

                        if (angle <= 90.0)
                        {
                                // Angles up to 90 are already in range.
                                ; // nothing...
                        }
                        else if ((angle > 90.0) && (angle < 270.0))
                        {
                                angle -= 180.0;
                        }
                        else
                        {
                                angle -= 360.0;
                        }

                        return angle;
                }


                /// <summary>
                /// Signed angle in radians from pt0 to pt1, taken as atan2 of the cross and dot
                /// products. The result lies in -π..π and does not depend on the vectors' lengths.
                /// </summary>
                private static double AngleBetweenVectors(PointF pt0, PointF pt1)
                {
                        PointD v0 = PointD.FromPointF(pt0);
                        PointD v1 = PointD.FromPointF(pt1);
                        return Math.Atan2(((v0.X * v1.Y) - (v0.Y * v1.X)), ((v0.X * v1.X) + (v0.Y * v1.Y)));
                }

                private void DirectionalBlur_InplaceProcessCore(ImageLock imageLock, double pixelAspect)
                {
                        // The angle is bounded to -90..90 again before the pure-axis tests.
                        double tmpangle = Macro.bound(this.angle, -90.0, 90.0);

                        // we want to handle the cases of "pure" blurs as an observation
                        // that higher performance can be obtained by using the correct
                        // blur.
                        bool isPureVertical = Macro.IsWithinEpsilon(tmpangle,  0, 0.1);
                        // An angle of 0 is a vertical blur, and ±90 is a horizontal one.
                        bool isPureHorizontal = (Macro.IsWithinEpsilon(tmpangle, -90, 0.1) || Macro.IsWithinEpsilon(tmpangle, +90, 0.1));
                        
                        // Starts with no blur on either axis, so only the axis set below blurs.
                        // The channel scale and offset are passed on in every case.
                        GaussianBlur gauss = new GaussianBlur(0.0, 0.0, this.channel);
                        gauss.ChannelBlurScale = this.ChannelBlurScale;
                        gauss.ChannelBlurOffset = this.ChannelBlurOffset;
                        if (isPureVertical || isPureHorizontal)
                        {
                                if (isPureVertical)
                                {
                                        gauss.VerticalBlur = this.blur;
                                        gauss.vVerticalBlur = this.vblur;
                                }
                                else
                                {
                                        gauss.HorizontalBlur = this.blur;
                                        gauss.vHorizontalBlur = this.vblur;
                                }
                                gauss.Process(imageLock, pixelAspect);
                        }
                        else
                        {
                                double gaussblur = this.blur;

                                // For non-square pixels, the unit vector (0, -1) is scaled by the
                                // aspect ratio and rotated by the angle. The angle it then makes
                                // with (0, -1) becomes the corrected angle, and the blur amount is
                                // multiplied by its new length.
                                if (!Macro.IsWithinEpsilon(pixelAspect, 1.0, 0.001))
                                {
                                        // In the case where the image is not square, we want to apply a fractional
                                        // scalar to the sampling frequencies to achieve predictable results...
                                        PointF vector = new PointF(0.0f, -1.0f);
                                        Matrix2D trans = new Matrix2D();
                                        if (pixelAspect >= 1.0)
                                        {
                                                trans.Scale((float)(1.0 / pixelAspect), 1.0f);
                                        }
                                        else
                                        {
                                                trans.Scale(1.0f, (float)(pixelAspect));
                                        }
                                        trans.Rotate((float)(tmpangle));
                                        PointF transformed = trans.TransformPoint(vector);

                                        double radians = AngleBetweenVectors(vector, transformed);
                                        tmpangle = BoundedAngle((radians * 180.0) / Math.PI);
                                        gaussblur = gaussblur * (Math.Sqrt((transformed.X * transformed.X) + (transformed.Y * transformed.Y)));
                                }

                                // Picks a 45° sector: -90..-45 gives 0, -45..0 gives 1, 0..45
                                // gives 2, and 45..90 gives 3, with exactly 90 clamped from 4 to
                                // 3. For example, -60 gives 30/45, which truncates to 0, and 30
                                // gives 2.67, which truncates to 2.
                                int rotation = Macro.bound((int)((tmpangle + 90.0) / 45.0), 0, 3);

                            //  We have a couple cases here we need to endeavour to handle
                            //  the general version of the blur expects that the image be
                            //  sampled along one of the axes so we will shear the image...
                                int newwidth = imageLock.Width;
                                int newheight = imageLock.Height;
                                double shear = 0.0;
                                // Sectors 0 and 3 lie nearer horizontal: the image is sheared
                                // vertically, its height grows, and the blur runs horizontally.
                                // Sectors 1 and 2 shear horizontally, widen the image, and blur
                                // vertically. The shear angle always falls within 0..45°, so its
                                // tangent is at most 1 and the growth is at most one image width
                                // or height.
                                switch (rotation)
                                {
                                case 0:
                                        {
                                                // For example, angle -60 gives 30°, whose tangent is
                                                // about 0.577. On a 100×100 image that means
                                                // shearpixels ≈ 57.7, shear ≈ 0.577, and a temporary
                                                // image of 100×158.
                                                double radians = (tmpangle + 90.0) * Math.PI / 180.0;
                                                double shearpixels = Math.Tan(radians) * imageLock.Width;
                                                shear = shearpixels / imageLock.Width;
                                                newheight = (int)Math.Ceiling(newheight + shearpixels);
                                                gauss.HorizontalBlur = gaussblur;
                                        }
                                        break;
                                case 3:
                                        {
                                                double radians = (90.0 - tmpangle) * Math.PI / 180.0;
                                                double shearpixels = Math.Tan(radians) * imageLock.Width;
                                                shear = shearpixels / imageLock.Width;
                                                newheight = (int)Math.Ceiling(newheight + shearpixels);
                                                gauss.HorizontalBlur = gaussblur;
                                        }
                                        break;
                                case 1:
                                        {
                                                double radians = (-tmpangle) * Math.PI / 180.0;
                                                double shearpixels = Math.Tan(radians) * imageLock.Height;
                                                shear = shearpixels / imageLock.Height;
                                                newwidth = (int)Math.Ceiling(newwidth + shearpixels);
                                                gauss.VerticalBlur = gaussblur;
                                        }
                                        break;
                                case 2:
                                        {
                                                double radians = (tmpangle) * Math.PI / 180.0;
                                                double shearpixels = Math.Tan(radians) * imageLock.Height;
                                                shear = shearpixels / imageLock.Height;
                                                newwidth = (int)Math.Ceiling(newwidth + shearpixels);
                                                gauss.VerticalBlur = gaussblur;
                                        }
                                        break;
                                }
                                // The temporary image has the enlarged size so the sheared pixels
                                // fit. ShearNative receives the sector as its quadrant and the
                                // shear ratio.
                                ImageLock imageTemp = ImageManager.Instance.GetImageLock(newwidth, newheight, imageLock.PixelFormat);
                                ShearNative(imageLock.Scan0, imageLock.Stride, imageLock.Width, imageLock.Height, imageTemp.Scan0, imageTemp.Stride, imageTemp.Width, imageTemp.Height, rotation, shear);
                                // Both axis amounts are multiplied by the original image width to
                                // turn them into pixels, and the axis left at 0 stays 0. A pixel
                                // aspect of 1 is passed because any aspect correction is already
                                // folded into the angle and amount.
                                if (gaussblur > 0.0)
                                {
                                        gauss.DefaultUnitType = StandardFilter.FilterUnit.Pixel;
                                        gauss.HorizontalBlur = (imageLock.Width * gauss.HorizontalBlur);
                                        gauss.VerticalBlur = (imageLock.Width * gauss.VerticalBlur);
                                        gauss.Process(imageTemp, 1.0);
                                }
                                // Shearing back by -shear writes the blurred result into the
                                // original buffer at its original size. The temporary image is
                                // then released.
                                ShearNative(imageTemp.Scan0, imageTemp.Stride, imageTemp.Width, imageTemp.Height, imageLock.Scan0, imageLock.Stride, imageLock.Width, imageLock.Height, rotation, -shear);
                                imageTemp.Dispose();
                        }
                }

		/// <summary>
		/// Reads from the first buffer and writes into the second, each described by its own
		/// stride, width and height.
		/// </summary>
		[DllImport("CoreGraphics.Native.dll", EntryPoint = "Shear")]
		static extern bool ShearNative(IntPtr ptr, int cbScan, int width, int height, IntPtr ptrOut, int cbScanOut, int widthOut, int heightOut, int quadrant, double shear);

	
		/// <summary>
		/// In the shear path, the blur amount is multiplied by the image width to get pixels. An
		/// angle of 0 means a vertical blur.
		/// </summary>
		double	blur = 0.1;
                double scale = 1.0;
                double offset = 0.0;
                double angle = 0.0;
		Evaluator vblur = null;
                ColorChannel channel = ColorChannel.All;
        }
}
