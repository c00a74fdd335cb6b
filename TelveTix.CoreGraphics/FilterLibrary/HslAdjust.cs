/*
 * Filter that changes the hue, saturation or lightness of an image in one of three modes. Rotate
 * and Tint build a colour matrix and apply it to the image, while ScaleOffset hands the locked
 * pixel buffer to a native routine that rewrites it in place. The processing callback is hooked
 * into StandardFilter in the constructor, and Mode selects which of the other properties are read.
 */
using System;
using System.Runtime.InteropServices;
using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics.FilterLibrary {
	/// <summary>
	/// Plain triple of HSL values, used by the filter both as per-channel multipliers and as
	/// per-channel offsets.
	/// </summary>
	public struct Hsl {
    public Hsl(double h, double s, double l) {
			hue = h;
			saturation = s;
			lightness = l;
		}
    public double hue;
    public double saturation;
    public double lightness;
  }

  /// <summary>
  /// HslAdjust changes the hue, saturation and lightness of an image,
  /// either by rotating the hues, by tinting, or by a scale and offset.
  /// </summary>
  public class HslAdjust : StandardFilter {

    public enum AdjustmentMode { Rotate, Tint, ScaleOffset };
    /// <summary>
    /// Native routine that changes each pixel's hue, saturation and lightness by a per-channel
    /// scale and offset, working directly on the buffer at ptr with row stride cbScan.
    /// </summary>
    [DllImport("CoreGraphics.Native.dll", EntryPoint = "HslScaleOffset")]
    private static extern bool HslScaleOffsetNative(IntPtr ptr, int cbScan, int width, int height, double h_scale, double s_scale, double l_scale, double h_offset, double s_offset, double l_offset);

    private AdjustmentMode mode = AdjustmentMode.Tint;
    private float rotation = 0;

    private float tintHue = 0;
    private float tintSaturation = 0;

    private Hsl offset;
    /// <summary>
    /// Starts at (1,1,1) so ScaleOffset mode with a zero Offset starts as identity scaling.
    /// </summary>
    private Hsl scale = new Hsl(1, 1, 1);

    public HslAdjust() {
      this.ProcessCore += new StandardFilter.ProcessCallback(this.HslAdjust_ProcessCore);
    }
    
    [Display("Mode", 0)]
    public AdjustmentMode Mode {
      get { return mode; }
      set { mode = value; }
    }

    [Display("Tint Hue", 1)]
    public float TintHue {
      get { return tintHue; }
      set { tintHue = value; }
    }

    [Display("Tint Saturation", 2)]
    public float TintSaturation {
      get { return tintSaturation; }
      set { tintSaturation = value; }
    }

    [Display("Offset", 3)]
    public Hsl Offset {
      get { return offset; }
      set { offset = value; }
    }

    [Display("Scale", 4)]
    public Hsl Scale {
      get { return scale; }
      set { scale = value; }
    }

    [Display("Rotation", 5)]
    public float Rotation {
      get { return rotation; }
      set { rotation = value; }
    }


    public override string ToString() {
      return "HSL Adjust";
    }

    /// <summary>
    /// Always reports an effect, so the filter is never skipped for having neutral settings.
    /// </summary>
    public override bool HasEffect {
      get {
        return true;
      }
    }

    /// <summary>
    /// Chooses the transform from mode; only ScaleOffset returns the source lock itself, the other
    /// modes return the result of the colour matrix transform.
    /// </summary>
    private ImageLock HslAdjust_ProcessCore(ImageLock imageSrc, double pixelAspect) {
      ColorMatrixClass cmc = new ColorMatrixClass();

      switch (this.mode) {
        case HslAdjust.AdjustmentMode.Rotate:
          // Rotation is held in degrees and converted to radians for the matrix, e.g. 90 becomes
          // about 1.571.
          cmc.HueRotate((float)(this.rotation * System.Math.PI / 180.0), true);
          break;

        case HslAdjust.AdjustmentMode.Tint:
          // The image is first turned fully grey; colour is only added back when a positive tint
          // saturation is set, otherwise Tint gives plain greyscale.
          cmc.Saturation(0.0f);
          if (tintSaturation > 0f) {
            // The tint amount passed on is 0.299 times TintSaturation, e.g. 0.5 becomes 0.1495.
            cmc.Colorize(tintHue, 0.299f * tintSaturation);
          }
          break;

        case HslAdjust.AdjustmentMode.ScaleOffset:
          // Modifies imageSrc in place through its pixel pointer, so the same lock is returned
          // with no copy.
          HslAdjust_InplaceProcessCore(imageSrc);
          return imageSrc;
      }
      return cmc.TransformImage(imageSrc, true);
    }

    /// <summary>
    /// Runs the native HSL routine on the locked buffer, choosing scale and offset values from the
    /// mode.
    /// </summary>
    private void HslAdjust_InplaceProcessCore(ImageLock imageLock) {
      switch (this.mode) {
        case HslAdjust.AdjustmentMode.ScaleOffset:
          HslScaleOffsetNative(imageLock.Scan0, imageLock.Stride, imageLock.Width, imageLock.Height,
            this.scale.hue, this.scale.saturation, this.scale.lightness,
            offset.hue, offset.saturation, offset.lightness);
          break;
        case HslAdjust.AdjustmentMode.Tint:
          // With hue and saturation scales of 0 and a lightness scale of 1, every pixel takes
          // tintHue and tintSaturation as its hue and saturation while keeping its own lightness.
          HslScaleOffsetNative(imageLock.Scan0, imageLock.Stride, imageLock.Width, imageLock.Height,
            0.0, 0.0, 1.0, tintHue, tintSaturation, 0.0);
          break;
      }
    }
  }
}
