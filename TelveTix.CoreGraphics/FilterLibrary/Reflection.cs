/*
 * Draws a mirrored, fading copy of an image's upper part below a horizontal line placed at
 * VerticalOffset times the height. Reflection_ProcessCore is attached to ProcessCore in the
 * constructor. It clones the input and optionally blurs the source, with blur strength dropping to
 * zero at that line. It then multiplies the source by a gradient mask, fills below the line with
 * Color, and draws the masked band upside down onto the clone. The fields are read only while
 * processing, so changes apply on the next run.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace TelveTix.CoreGraphics.FilterLibrary
{
    //
    // Reflection
    //
    public class Reflection : StandardFilter
    {
        /// <summary>
        /// When false, the background fill below the line replaces pixels outright (SourceCopy);
        /// when true it is blended over them.
        /// </summary>
        private bool preserveBackground = false;
        /// <summary>
        /// Fraction of the height where the mirror line sits: the default 0.62 on a 100-pixel image
        /// puts it at row 62.
        /// </summary>
        private double dyOffset = 0.62;
        private double blur = 0.0048828125;
        /// <summary>
        /// Scaled by 0.9 to place the start of the fade band: falloff 0.5 with the line at 62 gives
        /// 62 * 0.45 = 27.9.
        /// </summary>
        private double falloff = 0.5;
        private double opacity = 0.8;
        private XmlColorFloat color = XmlColorFloat.FromArgb(0x00, 0x00, 0x00, 0x00);

        //
        // Constructor
        //

        public Reflection()
        {
            ProcessCore += new ProcessCallback(Reflection_ProcessCore);
        }

        //
        // Vertical Offset
        //

        [CorePrimitives.Number(0.0, 1.0, 0.6, 0, 100)]
        [CorePrimitives.Display("Vertical Offset", 0)]
        public double VerticalOffset
        {
            get { return dyOffset; }
            set { dyOffset = value; }
        }

        //
        // Blur
        //

        [CorePrimitives.Number(0, 1, 0, 0, 100)]
        [CorePrimitives.Display("Blur", 1)]
        public double Blur
        {
            get { return blur; }
            set { blur = value; }
        }

        //
        // Opacity
        //

        [CorePrimitives.Number(0, 1, 0.8, 0, 100)]
        [CorePrimitives.Display("Opacity", 2)]
        public double Opacity
        {
            get { return opacity; }
            set { opacity = value; }
        }

        //
        // Falloff
        //

        [CorePrimitives.Number(0, 0.9, 0.5, 0, 100 / 0.9)]
        [CorePrimitives.Display("Falloff", 3)]
        public double Falloff
        {
            get { return falloff; }
            set { falloff = value; }
        }

        //
        // Color
        //

        public XmlColorFloat Color
        {
            get { return color; }
            set { color = value; }
        }

        //
        // Preserve Background
        //

        public bool PreserveBackground
        {
            get { return preserveBackground; }
            set { preserveBackground = value; }
        }

        //
        // ToString()
        //

        public override string ToString()
        {
            return "Reflection";
        }

        //
        // ProcessCore()
        //

        ImageLock Reflection_ProcessCore(ImageLock imageSrc, double pixelAspect)
        {
            //
            // Compute Y Offset
            //

            float y = (float) (dyOffset * imageSrc.Height);

            //
            // Clone original for use later
            //

            ImageLock imageReflection = ImageManager.Instance.Clone(imageSrc);

            //
            // Add blur to lower region
            //

            if (blur > 0)
            {
                GaussianBlur blurFilter = new GaussianBlur(blur, 0, ColorChannel.All);
                ParamLibrary.GradientEvaluator paramBlur = new ParamLibrary.GradientEvaluator();
                // Blur strength is keyed by fraction of height: full blur at the top and zero at
                // the line's fraction (0.62 by default). After flipping, the most blurred rows
                // land farthest below the line. When y is 0 only the first key is added.
                paramBlur.AddValue(0.0, blur);
                if (y != 0)
                {
                    paramBlur.AddValue(y / imageSrc.Height, 0);
                }
                blurFilter.vHorizontalBlur = paramBlur;
                // imageSrc now refers to the blurred result, while the clone made above keeps the
                // unblurred pixels that stay above the line.
                imageSrc = blurFilter.Process(imageSrc, pixelAspect);
            }

            //
            // Create Opacity Mask
            //

            ImageLock imageAlpha = ImageManager.Instance.GetImageLock(imageSrc.Width, imageSrc.Height, imageSrc.PixelFormat);
            // Start of the fade band. It is below y whenever y is positive, because falloff times
            // 0.9 stays under 1 for falloff values under about 1.11.
            float yFade = y * (float) (falloff * 0.9);
            using (Bitmap bitmap = ImageManager.Instance.BitmapFromImageLock(imageAlpha))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    GraphicsState state = new GraphicsState(graphics);

                    PointF ptFalloffStart = new PointF(0, yFade);
                    PointF ptFalloffEnd = new PointF(0, y);

                    // Opacity as 0..255: 0.8 gives 204.5, truncated to 204. The same value in all
                    // four channels lets the multiply scale color and alpha alike.
                    int nAlpha = (int) (opacity * 255 + 0.5);
                    Color clrFalloffStart = System.Drawing.Color.FromArgb(nAlpha, nAlpha, nAlpha, nAlpha);
                    Color clrFalloffEnd = System.Drawing.Color.FromArgb(0, 0, 0, 0);

                    // Source Copy
                    state.PushCompositingMode(CompositingMode.SourceCopy);

                    // Gradient (none when the offset is zero: its ends would coincide)
                    if (y > yFade)
                    using (LinearGradientBrush brushFalloff = new LinearGradientBrush(
                        ptFalloffStart,
                        ptFalloffEnd,
                        clrFalloffEnd,
                        clrFalloffStart))
                    {
                        // The brush runs from transparent black at yFade to the opacity color at
                        // y, so the mask rises toward the line. TileFlipXY mirrors the gradient
                        // for the rows the rectangle extends past y instead of restarting it.
                        brushFalloff.WrapMode = WrapMode.TileFlipXY;
                        // The extra 4 rows past y cover the fractional rows at the line, including
                        // the 2 extra rows copied below.
                        RectangleF rectFalloff = new RectangleF(
                            0,
                            ptFalloffStart.Y,
                            imageAlpha.Width,
                            (y - ptFalloffStart.Y) + 4);
                        state.Graphics.FillRectangle(brushFalloff, rectFalloff);
                    }

                    // Black
                    using (Brush brushBlack = new SolidBrush(clrFalloffEnd))
                        state.Graphics.FillRectangle(brushBlack, 0, 0, imageAlpha.Width, ((int) ptFalloffStart.Y) + 1);

                    // Restore
                    state.PopCompositingMode(); // Restore
                }
            }

            //
            // Put Multiply
            //

            Composite.CompositeOp(imageSrc, imageAlpha, Composite.CompositeMode.Multiply, 1.0);
            // The mask is needed only for the multiply, so it is released right away.
            imageAlpha.Dispose(); // Release Alpha memory

            //
            // Draw original and reflection data
            //

            using (Bitmap bitmap = ImageManager.Instance.BitmapFromImageLock(imageReflection))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    GraphicsState state = new GraphicsState(graphics);

                    //
                    // Reflection Background Color
                    //

                    using (Bitmap bitmapOriginal = ImageManager.Instance.BitmapFromImageLock(imageSrc))
                    {
                        using (Brush brushBackground = new SolidBrush(color.Color))
                        {
                            if (!preserveBackground)
                                state.PushCompositingMode(CompositingMode.SourceCopy);
                            // Only rows from y down get the background, so the clone keeps its
                            // original pixels above the line.
                            state.Graphics.FillRectangle(brushBackground, 0, y, imageSrc.Width, imageSrc.Height - y);
                            if (!preserveBackground)
                                state.PopCompositingMode();
                        }

                        state.PushMatrix();
                        // Translating by 2y and flipping maps source row r to 2y - r. With y 62
                        // and yFade 27.9, the band 27.9..64 lands on rows 96.1 up to 60. The
                        // opaque end sits at the line and the transparent yFade end lies farthest
                        // below it.
                        state.Matrix.Translate(0, y + y);
                        state.Matrix.Scale(1, -1);
                        {
                            // Source and destination rectangles are equal because the matrix does
                            // the mirroring; the 2 extra rows overlap the line so no gap shows.
                            RectangleF rectSrc = new RectangleF(0, yFade, imageSrc.Width, y - yFade + 2);
                            {
                                RectangleF rectDst = new RectangleF(0, yFade, imageSrc.Width, y - yFade + 2);
                                state.Graphics.DrawImage(bitmapOriginal, rectDst, rectSrc, GraphicsUnit.Pixel);
                                // Popping here restores the untransformed matrix before the
                                // graphics objects are disposed.
                                state.PopMatrix();
                            }
                        }
                    }
                }
            }

            //
            // Release memory
            //

            imageSrc.Dispose();
            // Only the clone outlives the call; the image held in imageSrc, blurred or not, was
            // released just above.
            return imageReflection;
        }
    }
}
