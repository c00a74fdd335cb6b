using System.Drawing;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;
using TelveTix.CorePrimitives;
using TelveTix.CoreGraphics;

namespace TelveTix.CoreGraphics.NodeLibrary
{
    /// <summary>
    /// Node which draws an image, loaded from a file or assigned directly.
    /// </summary>
    public class ImageNode : Node
    {
        /// <summary>
        /// External file path from which to load an image.
        /// </summary>
        private string path = string.Empty;
        /// <summary>
        /// When set to an empty rectangle, the image will be drawn in its entirety.
        /// </summary>
        private RectangleF rectfSrc = new RectangleF(0,0,0,0);
        /// <summary>
        /// Rectangle within which to draw the image.  When empty rectangle, size will be adjusted
        /// to that of the image.
        /// </summary>
        private RectangleF rectfDst = new RectangleF(0,0,0,0);
        /// <summary>
        /// Owned by this node when AutoDispose is set; it is disposed when replaced.
        /// </summary>
        private System.Drawing.Image image;
        
        /// <summary>
        /// When true, this image will rasterize the first time it is drawn.  It will be the same size
        /// as rectfDest, which will be enlarged or reduced if the rect has changed since the last time.
        /// Raise this when using the ImageNode within a very complex path which performs poorly in the 
        /// target enviroment, or to speed interpolated resizing and draw times.
        /// </summary>
        private bool enableSmartCache;
        /// <summary>
        /// Pixel cache of image.
        /// </summary>
        private Bitmap bitmapCache;
        private bool autoDispose = true;

        private InterpolationMode interpolationMode = InterpolationMode.Bilinear;

        public ImageNode() 
        {
            Draw += new DrawHandler(ImageNode_Draw);
            DisplayName = "Image Node";
        }
        
        /// <summary>
        /// Destination rectangle, within which to draw the image.  If RectfSrc is an empty rectangle, this
        /// rectangle will be sized to use the entire image.  Otherwise, this rectangle will be sized to encompass
        /// the portion of the image described in RectfSrc.
        /// </summary>
        [XmlElement("rectDst")]
        public RectangleF RectfDst 
        {
            get 
            {
                return rectfDst;
            }
            set 
            {
                bool changed = true;

                // The cache is dropped only if the size changes by more than 1e-5. A pure move
                // keeps it, since the cache is drawn at rectfDst's position.
                if (Macro.IsWithinEpsilon(this.rectfDst.Width, value.Width, 1e-5) &&
                    Macro.IsWithinEpsilon(this.rectfDst.Height, value.Height, 1e-5))
                {
                    changed = false;
                }

                this.rectfDst = value; 

                if (changed)
                {
                    InvalidateCache();
                }
            }
        }

        /// <summary>
        /// Invalidate pixel cache generated when EnableSmartCache is true.  This cache
        /// must be regenerated the next time this Node is rendered.
        /// </summary>
        private void InvalidateCache ()
        {
            if (bitmapCache != null)
            {
                bitmapCache.Dispose();
                bitmapCache = null;
            }
        }

        /// <summary>
        /// Rectangle portioning an image from which the entire, or just a portion of the contained image 
        /// will be drawn.  If this rectangle is empty, the square will be the entire image.  If this square is
        /// specified, ImageNode will use the specified square to select a subset of the source image and draw
        /// that portion of the image within the RectfDst square.  If RectfDest is empty, no image will be drawn.
        /// If RectfSource is empty, RectfDest will be set to something addressing the entire contents of the image.
        /// </summary>
        [XmlElement("rectSrc")]
        public RectangleF RectfSrc 
        {
            get 
            {
                return rectfSrc;
            }
            set 
            {
                rectfSrc = value;
                InvalidateCache();
            }
        }

        /// <summary>
        /// File path from which this image will be loaded when it needs to render.
        /// </summary>
        [XmlElement("imagePath")]
        public string ImagePath
        {
            get
            {
                return path;
            }
            set
            {
                // Clearing the image first, which disposes it under AutoDispose, makes the new
                // path load on the next draw.
                Image = null;
                path = value;
            }
        }

        /// <summary>
        /// Image contained by this node.  May be set in the same fashion as ImagePath to
        /// use loaded images instead of allowing ImageNode to load the image from disk
        /// when it is needed.
        /// </summary>
        [XmlIgnore]
        public System.Drawing.Image Image 
        {
            get { return image; }
            set 
            {
                if (image != null && this.autoDispose)
                {
                    image.Dispose();
                    image = null;
                }

                InvalidateCache();
                image = value;
            }
        }

        [XmlAttribute("interpolationMode")]
        public InterpolationMode InterpolationMode 
        { 
            get { return interpolationMode; } 
            set 
            { 
                interpolationMode = value;
                InvalidateCache();
            } 
        }

        [XmlAttribute("enableSmartCache")]
        public bool EnableSmartCache 
        { 
            get { return enableSmartCache; } 
            set 
            { 
                enableSmartCache = value; 
                // Turning the cache on does not build it; the next draw does.
                if (!enableSmartCache)
                    InvalidateCache();
            } 
        }

        /// <summary>
        /// Specifies whether this image will automatically dispose its contained
        /// image when it is replaced.
        /// </summary>
        [XmlIgnore]
        public bool AutoDispose { get { return autoDispose; } set { autoDispose = value; } }
        
        public override RectangleF BoundingBox
        {
            get
            {
                return rectfDst;
            }
        }

        public override Node.ResizeResult ResizeNode(float scaleX, float scaleY)
        {
            // Goes through the setter, so a size change drops the cache.
            RectfDst = new RectangleF(this.rectfDst.Left * scaleX, this.rectfDst.Top * scaleY, this.rectfDst.Width * scaleX, this.rectfDst.Height * scaleY);
            return ResizeResult.Continue;
        }

        private void ImageNode_Draw(GraphicsState gs)
        {
            if (image == null && string.Empty != path)
            {
                // Loaded lazily on the first draw. FromFile throws if the file cannot be read, and
                // GDI+ keeps the file open while the image lives.
                image = System.Drawing.Image.FromFile(path, false);
            }

            if (image != null)
            {
                // An empty source means the whole image.
                RectangleF rectf = rectfSrc.IsEmpty ? 
                    new RectangleF(0, 0, image.Width, image.Height) : 
                    rectfSrc;

                // The cache is built only for a destination of at least half a pixel on each side.
                // Its size is rounded to the nearest pixel: 10.4 gives 10 and 10.5 gives 11.
                if (enableSmartCache && bitmapCache == null && rectfDst.Width >= 0.5f && rectfDst.Height >= 0.5f)
                {
                    Size size = new Size((int)(rectfDst.Width+0.5f), (int)(rectfDst.Height+0.5f));
                    this.bitmapCache = new Bitmap (size.Width, size.Height);
                    using (Graphics gfx = Graphics.FromImage(bitmapCache))
                    {
                        gfx.InterpolationMode = interpolationMode;
                        RectangleF rectfDest = new RectangleF(0,0, size.Width, size.Height);
                        gfx.DrawImage(image, rectfDest, rectf, GraphicsUnit.Pixel);
                    }
                }

                if (enableSmartCache && bitmapCache != null)
                {
                    // The cache is not scaled to rectfDst; its pixel size is fixed when it is
                    // built, and its position is truncated to whole units.
                    gs.Graphics.DrawImageUnscaled(bitmapCache, (int)rectfDst.Left, (int)rectfDst.Top);
                }
                else
                {
                    // The mode is pushed and popped so it does not carry over to later nodes.
                    gs.PushInterpolationMode(this.interpolationMode);
                    
                    gs.Graphics.DrawImage(image, rectfDst, rectf, GraphicsUnit.Pixel);

                    gs.PopInterpolationMode();
                }
            }
        }
  }
}
