/*
 * Soft-contrast filter that works in place. It can first stretch levels through a lookup table. It
 * then builds a contrast layer from a desaturated copy of the image, which can be blurred,
 * range-trimmed through a spline and tinted, and blends that layer over the image with Overlay at
 * the Strength amount. An attached Vignette runs last, but only once its exterior effect is set to
 * something other than None, which the constructor sets. Each of the stretch, contrast, blur, trim
 * and tint steps is skipped when its controlling value is 0.
 */
using System;
using System.Runtime.InteropServices;

using TelveTix.CorePrimitives;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.ParamLibrary;

namespace TelveTix.CoreGraphics.FilterLibrary
{
	public class Softlight : StandardFilter
        {
                [DisplayAttribute("Stretch range", 0, Category="Effect"),
                        NumberAttribute(0.0, 1.0, 0.0, 0.0, 100.0)]
                public double Stretch
                {
                        get	{ return this.stretch;	}
                        set	{ this.stretch = value;	}
                }

                [DisplayAttribute("Contrast", 0, Category="Effect"),
                        NumberAttribute(0.0, 1.0, 0.50, 0.0, 100.0)]
                public double Strength
                {
                        get	{ return this.strength;	}
                        set	{ this.strength = value;	}
                }

                [DisplayAttribute("Diffusion", 1, Category="Effect"),
                        NumberAttribute(0.0, 0.5, 0.20, 0.0, 200.0)]
                public double Diffusion
                {
                        get	{ return this.diffusion;	}
                        set	{ this.diffusion = value;	}
                }

                [DisplayAttribute("Low trim", 0, Category="Effect"),
                        NumberAttribute(0.0, 1.0, 0.0, 0.0, 100.0)]
                public double LowTrim
                {
                        get	{ return this.lowTrim;	}
                        set	{ this.lowTrim = value;	}
                }

                [DisplayAttribute("High trim", 0, Category="Effect"),
                        NumberAttribute(0.0, 1.0, 0.0, 0.0, 100.0)]
                public double HighTrim
                {
                        get	{ return this.highTrim;	}
                        set	{ this.highTrim = value;	}
                }

                [DisplayAttribute("Tint", 2, Category="Effect"),
                        NumberAttribute(0.0, 1.0, 0.0, 0.0, 100.0)]
                public double Saturation
                {
                        get	{ return this.saturation;	}
                        set	{ this.saturation = value;	}
                }

                [DisplayAttribute("Correction hue", 3, Category="Effect"),
                        NumberAttribute(0.0, 1.0, 0.30, 0.0, 360.0, NumberAttribute.NumericCategory.Angle)]
                public double Hue
                {
                        get	{ return this.hue;	}
                        set	{ this.hue = value;	}
                }

                /// <summary>
                /// The setter casts to Vignette, so any other StandardFilter type throws
                /// InvalidCastException. Null is accepted and simply skips the vignette step.
                /// </summary>
                [DisplayAttribute("", 9, Category="Vignette")]
                public StandardFilter VignetteEffect
                {
                        get	{ return vignette;	}
                        set	{ vignette = (Vignette)value; }
                }

                public override string ToString ()
                {
                        return "Soft Contrast";
                }

                double diffusion = 0.2;
                double stretch;
                double strength = 0.5;
                double lowTrim;
                double highTrim;
                double saturation;
                double hue = 0.3;
                Vignette vignette = new Vignette();

                public Softlight ()
                {
                        this.InplaceProcessCore += new InplaceProcessCallback(this.Softlight_InplaceProcessCore);
                        // The vignette starts disabled.
                        this.vignette.ExteriorEffectType = Vignette.EffectType.None;
                }

                private void Softlight_InplaceProcessCore(ImageLock image, double pixelAspect)
                {
                        // Stretch levels
                        if (stretch > 0.0)
                        {
				// Brightens by up to 20%: each value is i·(1 + 0.2·stretch), rounded and capped at
				// 255. With stretch 1, input 100 maps to 120 and anything from 213 up maps to 255.
				// The alpha entries are the identity.
				ARGBPACKED[] lut = new ARGBPACKED[256];
                                for (int i = 0; i < 256; ++i)
                                {
                                        byte lut_value = (byte)Math.Min(((i * (1.0 + (this.stretch * 0.20))) + 0.5), 255);
                                        lut[i].b = lut[i].g = lut[i].r = lut_value;
                                        lut[i].a = (byte)i;
                                }
				LutWithAlphaClampNative(image.Scan0, image.Stride, image.Width, image.Height, lut);
                        }

                        // Strength
                        if (this.strength > 0.0)
                        {
                                Desaturate filter = new Desaturate();
                                // The contrast layer is built from a clone, so the image itself
                                // changes only at the final composite. The clone is disposed when
                                // the using block ends.
                                using (ImageLock clone = ImageManager.Instance.Clone(image))
                                {
                                        ImageLock cloneConverted = filter.Process(clone, pixelAspect);

                                        // Diffusion softens the contrast layer with a Gaussian of
                                        // that amount on both axes.
                                        if (diffusion > 0.0)
                                        {
                                                GaussianBlur blur = new GaussianBlur(diffusion, diffusion, ColorChannel.All);
                                                cloneConverted = blur.Process(cloneConverted, pixelAspect);
                                        }
                                        if ((this.lowTrim > 0.0) || (this.highTrim > 0.0))
                                        {
                                                // A TCB spline through (0, lower), (0.5, 0.5) and
                                                // (1, upper), with continuity -1 at the ends,
                                                // compresses the layer's range around the middle
                                                // key. Each trim can pull its end in by at most
                                                // 0.25; for example, lowTrim 0.4 sets the low key to
                                                // 0.1.
                                                Spline spline = new Spline(Spline.SplineType.TCB);
                                                double tension = 0.0;
                                                double continuity = -1.0;
                                                double lower = (0.0 + (this.lowTrim * 0.25));
                                                double upper = (1.0 - (this.highTrim * 0.25));
                                                spline.AddValue(0.0, lower, tension, continuity, 0.0);
                                                spline.AddValue(0.5, 0.5, tension, 0.0, 0.0);
                                                spline.AddValue(1.0, upper, tension, continuity, 0.0);

                                                ARGBPACKED[] lut = new ARGBPACKED[256];
                                                for (int i = 0; i < 256; ++i)
                                                {
                                                //      evaluate spline at i
                                                        double val = spline.Evaluate(((double)i) / 255.0); 
                                                        // Rounds to the nearest level and bounds the result
                                                        // to 0..255 in case the curve overshoots.
                                                        byte imagevalue = (byte)Macro.bound((val * 255.0) + 0.5, 0.0, 255.0);
                                                        lut[i].b = lut[i].g = lut[i].r = imagevalue;
                                                        lut[i].a = (byte)i;
                                                }
                                                LutWithAlphaClampNative(cloneConverted.Scan0, cloneConverted.Stride, cloneConverted.Width, cloneConverted.Height, lut);
                                        }
                                        // Saturation is the tint amount: the layer is tinted
                                        // towards Hue by HslAdjust in Tint mode.
                                        if (this.saturation > 0.0)
                                        {
                                                HslAdjust hueSat = new HslAdjust();
                                                hueSat.Mode = HslAdjust.AdjustmentMode.Tint;
                                                hueSat.TintHue = (float)(this.hue);
                                                hueSat.TintSaturation = (float)this.saturation;
                                                cloneConverted = hueSat.Process(cloneConverted, pixelAspect);
                                        }
                                        // The image itself changes only here, in the Overlay
                                        // composite of the finished layer, with Strength as the
                                        // blend amount.
                                        Composite.CompositeOp(image, cloneConverted, Composite.CompositeMode.Overlay, this.strength);
                                        cloneConverted.Dispose();
                                }
                        }

                        // Runs only when a vignette is attached and its exterior effect is
                        // enabled.
                        if ((this.vignette != null) && (vignette.ExteriorEffectType != Vignette.EffectType.None))
                        {
                                image = vignette.Process(image, pixelAspect);
                        }
                }

		/// <summary>
		/// Applies the 256-entry table to the buffer in place, with Stride as the row length.
		/// </summary>
		[DllImport("CoreGraphics.Native.dll", EntryPoint = "LutWithAlphaClamp")]
		static extern bool LutWithAlphaClampNative(IntPtr ptr, int cbScan, int width, int height, ARGBPACKED[] lut);
	}	
}
