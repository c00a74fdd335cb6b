/*
 * Adds a colored glow driven by an image's alpha. Process copies the alpha channel into a scratch
 * premultiplied buffer and Gaussian-blurs it by Amount. It then maps the blurred alpha through a
 * two-stop color LUT and composites the result over the image for an inner glow, or under it for
 * an outer glow. ModifyBoundingRect grows the bounds by what the same blur would need.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using TelveTix.CorePrimitives;
using TelveTix.CoreGraphics.ParamLibrary;

namespace TelveTix.CoreGraphics.FilterLibrary
{
    public class Glow : StandardFilter
    {
        [DllImport("CoreGraphics.Native.dll", EntryPoint = "ChannelMap")]
        static extern bool ChannelMapNative(
	        IntPtr ptr,
	        int cbScan,
            int channel,
	        int width,
	        int height,
            ARGBPACKED[] lut
            );
        
        private double amount = 0;

        [Display("Glow Amount", 0)]
        [Number(0, 0.2, 0, 0, 500)]
        public double Amount
        {
            get { return amount; }
            set { amount = value; }
        }
        
        private XmlColorFloat color = XmlColorFloat.FromArgb(255, 252, 255, 19);

        [Display("Glow Color", 1)]
        public XmlColorFloat Color
        {
            get { return color; }
            set { color = value; }
        }

        private bool enableGradient = false;

        public bool EnableGradient
        {
            get { return enableGradient; }
            set { enableGradient = value; }
        }

        private Gradient gradient = new Gradient();

        public Gradient Gradient
        {
            get { return gradient; }
            set { gradient = value; }
        }

        private bool innerGlow = false;

        public bool InnerGlow
        {
            get { return innerGlow; }
            set { innerGlow = value; }
        }

        public Glow()
            : base()
        {

        }

        public override string ToString()
        {
            return "Alpha Glow";
        }

        /// <summary>
        /// When the filter is enabled with ExpandBoundingBox, a GaussianBlur of the same Amount
        /// supplies expanded bounds, which are merged with the input rect. Otherwise rect is merged
        /// with itself.
        /// </summary>
        public override RectangleF ModifyBoundingRect(RectangleF rect, double pixelAspect)
        {
            RectangleF blurBounds = rect;

            // Set the bounding box
            if (this.Enabled && this.ExpandBoundingBox)
            {
                GaussianBlur blur = new GaussianBlur(this.amount, this.amount, ColorChannel.All);
                blurBounds = blur.ModifyBoundingRect(blurBounds, pixelAspect);
            }

            return Node.MergeBoundingBox(rect, blurBounds);
        }

        public override ImageLock Process(ImageLock image, double pixelAspect)
        {
            ImageLock result = image;
            ARGBPACKED[] lut;

            // With Amount 0 or the filter disabled, the input comes back untouched. The
            // constructor registers no callback, so all work happens in this override.
            if (Amount > 0 && Enabled)
            {
                using (ImageLock blurSrc = ImageManager.Instance.GetImageLock(image.Width, image.Height, PixelFormat.PArgb32bpp))
                {
                    Rectangle rect = new Rectangle(0, 0, image.Width, image.Height);

                    // Only alpha is copied into the scratch image, so the blur and the LUT follow
                    // the shape's coverage, not its colors.
                    Composite.CopyChannel(
                                        blurSrc,
                                        ColorChannel.Alpha,
                                        0, 0,
                                        image,
                                        ColorChannel.Alpha,
                                        rect);

                    #region Define Glow Parameter
                    GaussianBlur blur = new GaussianBlur(this.Amount, this.Amount, ColorChannel.Alpha);

                    // For an inner glow the LUT maps low blurred alpha to Color and full alpha to
                    // transparent, so color appears where coverage falls off toward edges. The
                    // outer branch reverses the two stops.
                    if (this.InnerGlow)
                    {
                        blur.ChannelBlurOffset = 0;
                        blur.ChannelBlurScale = 1.0;
                        Gradient gradient = new Gradient();

                        gradient.AddGradientPoint(0, this.Color);
                        gradient.AddGradientPoint(1, XmlColorFloat.FromArgb(0f, 0f, 0f, 0f));
                    
                        lut = gradient.GetLUT(256);
                    }
                    else
                    {
                        blur.ChannelBlurOffset = 0;
                        blur.ChannelBlurScale = 1.0;
                        Gradient gradient = new Gradient();

                        gradient.AddGradientPoint(0, XmlColorFloat.FromArgb(0f, 0f, 0f, 0f));
                        gradient.AddGradientPoint(1, this.Color);
                    
                        lut = gradient.GetLUT(256);
                    }
                    #endregion

                    using (ImageLock colorBlur = blur.Process(blurSrc, pixelAspect))
                    {
                        // Recolors colorBlur through the LUT, using its alpha channel as the
                        // lookup channel.
                        ChannelMapNative(
                            colorBlur.Scan0,
                            colorBlur.Stride,
                            (int)ColorChannel.Alpha,
                            colorBlur.Width,
                            colorBlur.Height,
                            lut);

                        // The inner glow is drawn over the image and the outer glow under it, so
                        // the outer color shows only where the image itself is not opaque.
                        if (InnerGlow)
                        {
                            Composite.Over(image, colorBlur);
                        }
                        else
                        {
                            Composite.Under(image, colorBlur);
                        }
                    }

                    // The image is composited in place and returned as the same lock.
                    result = image;
                }
            }

            return result;
        }
    }
}
