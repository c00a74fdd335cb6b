/*
 * Multiplies an image's pixels by an elliptical mask. The ellipse is described in coordinates from
 * 0 to 1 and is drawn white on a transparent canvas. When Blur is above zero, the canvas is made
 * larger than the image so the softened edge is not cut off. The canvas is then blurred, and only
 * the part the size of the image, taken from its centre, is applied. Inverted changes the scale
 * and offset passed to the native MaskMultiply.
 */
using System;
using System.Drawing;

using TelveTix.CorePrimitives;
using TelveTix.CoreGraphics.NodeLibrary;
using TelveTix.CoreGraphics.ParamLibrary;


namespace TelveTix.CoreGraphics.FilterLibrary
{
	public class EllipseMask : MaskDefinition
	{
		private double width = 0.5;
		private double height = 0.5;
		private double xpos = 0.5;
		private double ypos = 0.5;
		
		double blur = 0;
		bool inverted = false;

		[Display("Softness", 0), Number(0, 0.7, 0.0, 0, 100)]
		public double Blur
		{
			get { return this.blur; }
			set 
			{
				this.blur = value;
			}
		}
		
		[Number(0.0, 1.0, 0.5, 0, 100)]
		[Display("Width", 0)]
		public double Width
		{
			get {return this.width; }
			set
			{
				this.width = value;
			}
		}
		
		[Display("Height", 0), Number(0, 1.0, 0.5, 0, 100)]
		public double Height
		{
			get {return this.height; }
			set
			{
				this.height = value;
			}
		}
		
		[Number(0.0, 1.0, 0.5, 0, 100)]
		[Display("X position", 0)]
		public double XPosition
		{
			get {return this.xpos; }
			set
			{
				this.xpos = value;
			}
		}
		
		[Display("Y position", 0), Number(0.0, 1.0, 0.5, 0, 100)]
		public double YPos
		{
			get {return this.ypos; }
			set
			{
				this.ypos = value;
			}
		}
		
		public bool Inverted
		{
			get { return inverted; }
			set { inverted = value; }
		}
		
		public EllipseMask()
		{
			this.ProcessCore+=new ProcessCallback(EllipseMask_ProcessCore);
		}

		private ImageLock EllipseMask_ProcessCore(ImageLock imageSrc, double pixelaspect)
		{
			Color colTransp = Color.FromArgb(0, 0, 0, 0);
			Color white = Color.FromArgb(255, 255, 255, 255);
			int width = imageSrc.Width;
			int height = imageSrc.Height;
			
			// A blur needs room past the image border, so the canvas grows by a quarter, e.g.
			// 640x480 becomes 800x600. Without blur, the canvas is the same size as the image.
			if (this.blur > 0)
			{
				width = (int)(imageSrc.Width * 1.25);
				height = (int)(imageSrc.Height * 1.25);
			}
			
			ImageLock contourMask = ImageManager.Instance.GetFilledImageLock(width, height, imageSrc.PixelFormat, colTransp);
			EllipseNode circle = new EllipseNode();
			circle.Visible = true;
			
			// The rectangle is centred on (xpos, ypos) in unit coordinates: width 0.5 at x 0.5
			// spans 0.25 to 0.75.
			circle.RectangleF = new RectangleF((float)(this.xpos-(this.width/2)), 
				(float)(this.ypos-(this.height/2)), (float)(this.width), (float)(this.height));
			
			circle.Style = new ShapeNodeStyle(white, Color.Empty, 0f);
			
			// GDI+ matrix calls prepend by default, so the last call acts on a point first. A
			// point p becomes (p - 0.5) * imageSize + canvasCentre, which puts 0.5 at the centre
			// of the canvas. The scale uses the image size, not the canvas size, so the ellipse
			// stays image-sized.
			Matrix2D mtx = new Matrix2D();
			mtx.Translate(width/2f, height/2f);
			mtx.Scale(imageSrc.Width, imageSrc.Height);
			mtx.Translate(-0.5f, -0.5f);
			
circle.DrawTo(contourMask, mtx);
			
			if (this.blur > 0)
			{
				// Only the blue channel is blurred. MaskMultiply below is given channel index 0,
				// the first byte of each 32-bit GDI+ pixel, which is blue.
				GaussianBlur gaussianBlur = new GaussianBlur(this.blur, this.blur, ColorChannel.Blue);

				contourMask = gaussianBlur.Process(contourMask, pixelaspect);	
			}

			// This is where the image-sized window starts inside the canvas: (800 - 640) / 2 = 80.
			// It is zero when there is no blur.
			int offsetx = ((width - imageSrc.Width) / 2);
			int offsety = ((height - imageSrc.Height) / 2);
			
			// The pointer is moved by whole rows (stride) and by 4 bytes per pixel, so the mask is
			// read from the centred window.
			IntPtr ptr = new IntPtr(contourMask.Scan0.ToInt64() + (offsety*contourMask.Stride) + (offsetx*4));
			
			double scale = 1;
			double offset = 0;
			
			if (inverted)
			{
				scale = -1;
				offset = 255;
			}
			MaskDefinition.MaskMultiply(imageSrc.Scan0, imageSrc.Stride, ptr, contourMask.Stride, imageSrc.Width, imageSrc.Height, 0, scale, offset); 
			// The enlarged canvas is a temporary and is released here. The result lives in
			// imageSrc, which was changed in place.
			contourMask.Dispose();
			
			return imageSrc;
		}
	}
}
