/*
 * Builds a colour palette around a primary colour. It converts the primary to LCh, places hues at
 * fixed angular offsets from it, and for each hue makes a grid of darker and less saturated
 * shades. Setting Harmony replaces the offsets and resets all three step counts, so HueSteps,
 * ValueSteps and SaturationSteps must be set after Harmony or they are overwritten. Scheme
 * recomputes everything from the current fields on every read, using the two converter instances
 * held by the object.
 */
using System;
using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics {
  public class ColorScheme {
    public enum HarmonyPreset { Monochromatic, Analogous, Complementary, SplitComplementary, Triadic, Tetrad }

    /// <summary>
    /// Angle in degrees used by Analogous, which places hues at -30 and +30 from the primary and
    /// leaves the primary hue itself out.
    /// </summary>
    private const float colorWheelStep = 30f;
    private XmlColorFloat clrPrimary;
    private float[] radialOffsets;
    private HarmonyPreset harmony;
    private int hueSteps;
    private int valueSteps;
    private int saturationSteps;

    /// <summary>
    /// Converts the primary colour into LCh so hue can be shifted while lightness and chroma stay
    /// the same; rgbConverter maps each result back.
    /// </summary>
    ColorSpaceConverter lchConverter = new ColorSpaceConverter(ColorSpaceConverter.ColorSpace.sRGBPrime, ColorSpaceConverter.ColorSpace.Lch);
    ColorSpaceConverter rgbConverter = new ColorSpaceConverter(ColorSpaceConverter.ColorSpace.Lch, ColorSpaceConverter.ColorSpace.sRGBPrime);

    /// <summary>
    /// Going through the Harmony setter means radialOffsets is filled and valueSteps is 3 from the
    /// start, so Scheme works right after construction.
    /// </summary>
    public ColorScheme() {
      Harmony = HarmonyPreset.Complementary;
    }

    public XmlColorFloat PrimaryColor {
      get { return clrPrimary; }
      set { clrPrimary = value; }
    }

    public float[] RadialOffsets {
      get { return radialOffsets; }
      set { radialOffsets = value; }
    }

    public int SaturationSteps {
      get { return saturationSteps; }
      set { saturationSteps = value; }
    }

    public int ValueSteps {
      get { return valueSteps; }
      set { valueSteps = value; }
    }

    public int HueSteps {
      get { return hueSteps; }
      set { hueSteps = value; }
    }

    /// <summary>
    /// Returns one shade array per hue, with the preset hues in order and HueSteps interpolated
    /// hues between each neighbouring pair.
    /// </summary>
    public XmlColorFloat[][] Scheme {
      get {
        int offsetCount = radialOffsets.Length;
        // For Triadic {0,120,240} with hueSteps 2 this gives 3 + 2*2 = 7 entries; no steps are
        // added after the last offset.
        int count = offsetCount + (offsetCount - 1) * hueSteps;
        XmlColorFloat[][] scheme = new XmlColorFloat[count][];
        float lightness, chroma, hue;
        lchConverter.Convert(clrPrimary.Red, clrPrimary.Green, clrPrimary.Blue, out lightness, out chroma, out hue);
        for (int i = 0; i < offsetCount; i++) {
          // Preset hues land at every (1 + hueSteps)th slot: 0, 3 and 6 in the 7-entry example.
          scheme[i * (1 + hueSteps)] = colorScheme(lightness, chroma, hue + radialOffsets[i]);
          if (hueSteps > 0 && i + 1 < offsetCount) {
            // Splits the gap between neighbouring offsets evenly: (120 - 0) / 3 = 40, so slots 1
            // and 2 get hue +40 and +80.
            float hueStep = (radialOffsets[i + 1] - radialOffsets[i]) / (hueSteps + 1);
            for (int j = 0; j < hueSteps; j++) {
              scheme[(1 + hueSteps) * i + j + 1] = colorScheme(lightness, chroma, hue + radialOffsets[i] + hueStep * (j + 1));
            }
          }
        }
        return scheme;
      }
    }

    /// <summary>
    /// Any known preset replaces RadialOffsets and resets the step counts to 0 hue, 0 saturation
    /// and 3 value steps.
    /// </summary>
    public HarmonyPreset Harmony {
      get { return harmony; }
      set {
        harmony = value;
        switch (harmony) {
          case HarmonyPreset.Monochromatic:
            radialOffsets = new float[] { 0f };
            break;
          case HarmonyPreset.Analogous:
            radialOffsets = new float[] { -colorWheelStep, colorWheelStep };
            break;
          case HarmonyPreset.Complementary:
            radialOffsets = new float[] { 0f, 180f };
            break;
          case HarmonyPreset.SplitComplementary:
            radialOffsets = new float[] { 0f, 150f, 210f };
            break;
          case HarmonyPreset.Triadic:
            radialOffsets = new float[] { 0f, 120f, 240f };
            break;
          case HarmonyPreset.Tetrad:
            radialOffsets = new float[] { 0f, 90f, 180f, 270f };
            break;
          default:
            // A value outside the enum still sets harmony but leaves offsets and step counts as
            // they were.
            return;
        }
        saturationSteps = 0;
        hueSteps = 0;
        valueSteps = 3;
      }
    }

    /// <summary>
    /// Returns (saturationSteps+1) * (valueSteps+1) colours for one hue, laid out row by row with
    /// value as the row and saturation as the column.
    /// </summary>
    private XmlColorFloat[] colorScheme(float l, float c, float h) {
      int saturationCount = saturationSteps + 1;
      int valueCount = valueSteps + 1;
      XmlColorFloat[] colors = new XmlColorFloat[saturationCount * valueCount];
      float valueStep = 1f / valueCount;
      float saturationStep = 1f / saturationCount;
      for (int v = 0; v < valueCount; v++) {
        // Lightness falls linearly and never reaches zero: with the default 3 value steps the rows
        // use 1, 0.75, 0.5 and 0.25 of l.
        float lightness = l * (1f - v * valueStep);
        for (int s = 0; s < saturationCount; s++) {
          // Chroma falls the same way; with 0 saturation steps only full chroma is used.
          float chroma = c * (1f - s * saturationStep);
          float r, g, b;
          rgbConverter.Convert(lightness, chroma, h, out r, out g, out b);
          // LCh to sRGB can leave the 0..1 gamut, so each channel is clamped before the opaque
          // colour is built.
          r = Macro.bound(r, 0f, 1f);
          g = Macro.bound(g, 0f, 1f);
          b = Macro.bound(b, 0f, 1f);
          colors[v * saturationCount + s] = XmlColorFloat.FromArgb(1f, r, g, b);
        }
      }
      return colors;
    }
  }
}
