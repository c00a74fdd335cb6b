/*
 * Sharpens an image only where it has edges. The source is sharpened with an unsharp mask, a copy
 * is turned into an edge mask by edge detection and a mask generator, and a native routine then
 * blends the unsharpened copy with the sharpened image under that mask. ShowOption can return the
 * plain sharpened image or the mask instead of the blend, and the method disposes each
 * intermediate image it created that it does not return.
 */
using System;
using System.Runtime.InteropServices;
using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics.FilterLibrary {
  public class SelectiveSharpen : StandardFilter {
    /// <summary>
    /// Native blend of two same-sized images under a mask, with the mask values passed through
    /// masklut.
    /// </summary>
    [DllImport("CoreGraphics.Native.dll", EntryPoint = "MaskedBlend")]
    private static extern bool MaskedBlendNative(IntPtr ptr0, int cbScan0, IntPtr maskPtr, int cbScanMask, IntPtr ptr1, int cbScan1, int width, int height, ARGBPACKED[] masklut);
    
    public enum ShowState { Sharpened, Mask, Final }
    private double sharpenRadius = 0.002929687500;
    private double strength = 1.0;
    private double sensitivity = 0.05;
    private double edgeRadius = 0.001953125;
    private double edgeEnhance = 0.5;
    private ShowState showState = ShowState.Final;

    public SelectiveSharpen() {
      this.ProcessCore += new StandardFilter.ProcessCallback(SelectiveSharpen_ProcessCore);
    }

    [Display("Strength", 0)]
    [Number(0.0, 1.0, 1.0, 0, 100)]
    public double Strength {
      get { return strength; }
      set { strength = value; }
    }

    /// <summary>
    /// Radius and the edge settings are fractions rather than pixels; the attribute's scale factor
    /// shows them to the user on a larger range.
    /// </summary>
    [Number(0.0, 0.05, 0.0029296875, 0, 2000)]
    [Display("Sharpen Radius", 1)]
    public double SharpenRadius {
      get { return sharpenRadius; }
      set { sharpenRadius = value; }
    }

    [Number(0.0, 0.05, 0.001953125, 0, 2000)]
    [Display("Edge Radius", 2)]
    public double EdgeRadius {
      get { return edgeRadius; }
      set { edgeRadius = value; }
    }

    [Number(0.0, 0.2, 0.05, 0, 500, NumberAttribute.NumericCategory.Generic)]
    [Display("Edge Threshold", 2)]
    public double Sensitivity {
      get { return sensitivity; }
      set { sensitivity = value; }
    }

    [Number(0.0, 1.0, 0.5, 0, 100)]
    [Display("Edge Enhancement", 2)]
    public double EdgeEnhance {
      get { return edgeEnhance; }
      set { edgeEnhance = value; }
    }

    [Display("Show", 2)]
    public ShowState ShowOption {
      get { return showState; }
      set { showState = value; }
    }


    public override string ToString() {
      return "Selective Sharpen";
    }

    /// <summary>
    /// In Sharpened mode the unsharp result comes back at once, and no clones or mask are made.
    /// </summary>
    private ImageLock SelectiveSharpen_ProcessCore(ImageLock imageSrc, double pixelAspect) {
      // create copy for sharpening
      // morph copy into edge mask
      // blend
      UnsharpMask um = new UnsharpMask();
      um.Radius = this.sharpenRadius;
      um.Strength = this.strength;
      if (this.showState == ShowState.Sharpened) {
        imageSrc = um.Process(imageSrc, pixelAspect);
        return imageSrc;
      }
      // Both clones must be taken before um.Process replaces imageSrc, so bmBlend keeps the
      // unsharpened pixels and bmMask starts from them too.
      ImageLock bmBlend = ImageManager.Instance.Clone(imageSrc);
      ImageLock bmMask = ImageManager.Instance.Clone(imageSrc);
      imageSrc = um.Process(imageSrc, pixelAspect);

      EdgeDetect ed = new EdgeDetect();
      ed.Mask = true;
      // A zero threshold keeps every edge strength; cutting off weak edges is left to the mask
      // generator's Start value.
      ed.Threshold = 0.0;
      bmMask = ed.Process(bmMask, pixelAspect);

      // With om at 1 the table is the identity, i maps to i on all colour channels with full
      // alpha, so the mask is used as it is.
      ARGBPACKED[] lutMask = new ARGBPACKED[256];
      double om = 1.0;
      for (int i = 0; i < 256; i++) {
        lutMask[i].b = (byte)CorePrimitives.Macro.min((double)i * om, 255.0);
        lutMask[i].g = (byte)CorePrimitives.Macro.min((double)i * om, 255.0);
        lutMask[i].r = (byte)CorePrimitives.Macro.min((double)i * om, 255.0);
        lutMask[i].a = 255;
      }

      // Shapes the raw edge map: the start threshold is Sensitivity with a ramp of a fifth of it
      // (0.05 gives 0.01), and Scale is 1 + 4 * EdgeEnhance, so the default 0.5 gives 3.0.
      MaskGenerator lm = new MaskGenerator();
      lm.Blur = this.edgeRadius;
      lm.Start = this.sensitivity;
      lm.StartRamp = this.sensitivity / 5.0;
      lm.End = 1.0;
      lm.Scale = 1.0 + this.edgeEnhance * 4.0; 
      bmMask = lm.Process(bmMask, pixelAspect);
      // In Mask mode the edge mask itself is returned, and the original copy and the sharpened
      // image are released.
      if (this.ShowOption == SelectiveSharpen.ShowState.Mask) {
        bmBlend.Dispose();
        imageSrc.Dispose();
        bmBlend = bmMask;
      } else {
        // bmBlend is passed as the first image and is the one returned, so after this call it
        // holds the masked mix of the original and the sharpened pixels.
        MaskedBlendNative(bmBlend.Scan0, bmBlend.Stride, bmMask.Scan0, bmMask.Stride, imageSrc.Scan0, imageSrc.Stride, imageSrc.Width, imageSrc.Height, lutMask);
        bmMask.Dispose();
        imageSrc.Dispose();
      }
      return bmBlend;
    }
  }
}
