/*
 * Blends the outer region of an image toward an exterior image. Process builds the exterior as a
 * solid black, white or transparent fill, or as the output of ExteriorEffect run on a clone. It
 * renders the vignette shape by passing an opaque white image through the mask filter and may
 * scale that mask by Strength. The native MaskedFade then mixes the exterior into the input
 * through the mask. Setting ExteriorEffectType or MaskType rebuilds the matching helper filter, so
 * the constructor sets both.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

using TelveTix.CorePrimitives;
using TelveTix.CoreGraphics.ParamLibrary;

namespace TelveTix.CoreGraphics.FilterLibrary
{
    public class Vignette : StandardFilter
    {
        // Imports
        [DllImport("CoreGraphics.Native.dll", EntryPoint = "MaskedFade")]
        static extern bool MaskedFadeNative(
	        IntPtr ptr0,
	        int cbScan0,
            IntPtr maskPtr,
            int cbScanMask,
	        IntPtr ptr1,
	        int cbScan1,
	        int width,
	        int height);

        [DllImport("CoreGraphics.Native.dll", EntryPoint = "Lut")]
        static extern bool LutNative(
	        IntPtr ptr,
	        int cbScan,
	        int width,
	        int height,
            ARGBPACKED[] lut
            );

        /// <summary>
        /// Values are explicit from Black on: None 0, Blur 1, Black 4, White 5, Transparent 6. Any
        /// value without its own case in Vignette_ProcessCore goes through ExteriorEffect.
        /// </summary>
        public enum EffectType
        {
            None,
            Blur,
            Black=4,
            White,
            Transparent,
        };

        public enum VignetteMaskType
        {
            Ellipse,
            Rectangle
        };
        
        // Parameters
        private StandardFilter mask;

        private EffectType exteriorType = EffectType.Blur;
        /// <summary>
        /// Replaced in the constructor, which assigns ExteriorEffectType and so swaps this for the
        /// Blur type's GaussianBlur.
        /// </summary>
        private StandardFilter exterior = new Desaturate();

        private double strength = 1;

        public VignetteMaskType maskType = VignetteMaskType.Rectangle;

        [Display("Exterior effect",1)]
        [PeerModifier()]
        public EffectType ExteriorEffectType
        {
            get { return exteriorType; }
            // Each assignment discards any custom ExteriorEffect and builds the default filter for
            // the new type.
            set
            {
                exteriorType = value;
                exterior = CreateEffect(exteriorType);
            }
        }

        [Display("Strength", 2)]
        [Number(0, 1, 0, 0, 100)]
        public double Strength
        {
            get { return strength; }
            set { strength = value; }
        }

        [Display("", 3, Tags="topleading")]
        public StandardFilter ExteriorEffect
        {
            get { return exterior; }
            set { exterior = value; }
        }
        
        [Display("Vignette shape", 3)]
        public VignetteMaskType MaskType
        {
            get { return maskType; }
            set {
                try
                {
                // A new mask is built only when the type changes or no mask exists yet, so
                // reassigning the current type keeps a mask set through VignetteMask. Both shapes
                // are built inverted, with 0.2 blur and 0.8 width and height.
                if (maskType != value || mask==null)
                {
                    if (value == VignetteMaskType.Ellipse)
                    {
                        mask = new EllipseMask()
                            {
                                Inverted = true,
                                Blur = 0.2,
                                Width = 0.8,
                                Height = 0.8
                            };
                    }
                    else
                    {
                        mask = new RectangleMask()
                            {
                                Inverted = true,
                                Blur = 0.2,
                                Width = 0.8,
                                Height = 0.8,
                                CornerRadius = 0.15
                            };
                    }
                }
                }
                catch (Exception e)
                {
                    throw e;
                }
                maskType = value;
            }
        }

        [Display("", 0, Tags = "topleading")]
        public StandardFilter VignetteMask
        {
            get { return mask; }
            set { mask = value; }
        }

        public Vignette()
        {
            this.ProcessCore += new StandardFilter.ProcessCallback(Vignette_ProcessCore);
            // maskType already defaults to Rectangle, so the mask == null test is what makes this
            // call create the first mask.
            this.ExteriorEffectType = exteriorType;
            this.MaskType = VignetteMaskType.Rectangle;
        }

        public override string ToString()
        {
            return "Vignette";
        }

        private ImageLock Vignette_ProcessCore(ImageLock imageSrc, double pixelAspect)
        {
            ImageLock imageDst = null;
            ImageLock view = imageSrc;

            // The exterior is a new rectangle the size of the input 
            // filled with the exterior color or a processed version of the image
            switch (exteriorType)
            {
                case EffectType.Black:
                    imageDst = ImageManager.Instance.GetFilledImageLock(
                        imageSrc.Width,
                        imageSrc.Height, 
                        imageSrc.PixelFormat,
                        System.Drawing.Color.FromArgb(255, 0, 0, 0));
                    break;
                case EffectType.White:
                    imageDst = ImageManager.Instance.GetFilledImageLock(
                        imageSrc.Width,
                        imageSrc.Height,
                        imageSrc.PixelFormat,
                        System.Drawing.Color.FromArgb(255, 255, 255, 255));
                    break;
                case EffectType.Transparent:
                    imageDst = ImageManager.Instance.GetFilledImageLock(
                        imageSrc.Width,
                        imageSrc.Height,
                        imageSrc.PixelFormat,
                        System.Drawing.Color.FromArgb(0, 0, 0, 0));
                    break;
                // None returns the input without building a mask.
                case EffectType.None:
                    return imageSrc;
                default:
                    // Blur, and any other value without its own case, runs ExteriorEffect on a
                    // clone so the input stays unaltered for the blend.
                    imageDst = ImageManager.Instance.Clone(imageSrc);
                    imageDst = exterior.Process(imageDst, pixelAspect);
                    break;
            }

            // Starting from opaque white, the mask filter leaves the vignette shape as the blend
            // weights.
            ImageLock blendMask = ImageManager.Instance.GetFilledImageLock(
                imageSrc.Width,
                imageSrc.Height,
                imageSrc.PixelFormat,
                System.Drawing.Color.FromArgb(255, 255, 255, 255));

            blendMask = mask.Process(blendMask, pixelAspect);

            // Scales the mask by Strength: 0.5 gives Math.Round(127.5) = 128 as the top value in
            // every channel, and 0 zeros the mask. At 1 or above the mask is used as is.
            if (strength < 1)
            {
                Gradient gradient = new Gradient();
                int value = (int)System.Math.Round(strength * 255);
                gradient.AddGradientPoint(0, XmlColorFloat.FromArgb(0, 0, 0, 0));
                gradient.AddGradientPoint(1, XmlColorFloat.FromArgb(value, value, value, value));
                ARGBPACKED[] lut = gradient.GetLUT(256);
                LutNative(blendMask.Scan0, blendMask.Stride, blendMask.Width, blendMask.Height, lut);
            }

            // view, the input lock, is passed as the first buffer and is also what the method
            // returns; imageDst and blendMask are the other two inputs.
            MaskedFadeNative(view.Scan0, view.Stride, 
                        blendMask.Scan0, blendMask.Stride, 
                        imageDst.Scan0, imageDst.Stride, 
                        imageDst.Width, imageDst.Height);


            // The exterior image and the mask are released here; only view leaves the method.
            imageDst.Dispose();
            blendMask.Dispose();

            return view;
        }

        private StandardFilter CreateEffect(EffectType effect)
        {
            StandardFilter ret = null;

            switch (effect)
            {
                case EffectType.Blur:
                    // Blur gets a GaussianBlur of 0.1 in both directions. Other types get a plain
                    // StandardFilter, which the Black, White, Transparent and None cases never
                    // run.
                    ret = new GaussianBlur(0.1, 0.1, ColorChannel.All);
                    break;
                default:
                    ret = new StandardFilter();
                    break;
            }

            return ret;
        }
    }    
}
