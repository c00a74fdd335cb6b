/*
 * Cuts a rounded rectangle mask out of the image. A white rounded rectangle in normalized
 * coordinates is drawn onto a transparent buffer, optionally blurred, then combined with the
 * source through MaskMultiply, and imageSrc is returned. When Softness is above zero, the buffer
 * is 25% larger than the image. This gives the blur room beyond the image border, and only the
 * centred image-sized region is read back.
 */
using System;
using System.Drawing;
using TelveTix.CorePrimitives;
using TelveTix.CoreGraphics.NodeLibrary;

namespace TelveTix.CoreGraphics.FilterLibrary
{
	public class RectangleMask : MaskDefinition
	{
		ImageLock RectangleMask_ProcessCore(ImageLock imageSrc, double pixelaspect)
		{
			Color clrTransparent = Color.FromArgb(0,0,0,0);
			Color clrWhite = Color.FromArgb(255,255,255,255);
			int lwidth = imageSrc.Width;
			int lheight = imageSrc.Height;

			if (blur > 0.0)
			{
				// For example an 800x600 image gets a 1000x750 buffer, giving offsets of 100 and
				// 75 at the pointer step below.
				lwidth = (int)((float)imageSrc.Width * 1.25);
				lheight = (int)((float)imageSrc.Height * 1.25);
			}
			
			ImageLock imgRect = ImageManager.Instance.GetFilledImageLock(lwidth,lheight,imageSrc.PixelFormat,clrTransparent);
			
			RectangleNode rn = new RectangleNode();
			rn.Visible = true;
			// The rectangle is centred on xpos/ypos with normalized width and height.
			rn.RectangleF = new RectangleF((float)(this.xpos-width/2.0),(float)(this.ypos-height/2.0),(float)width,(float)height);
			rn.Style = new ShapeNodeStyle(clrWhite,Color.Empty,0);
			
			double aspect = (double)imageSrc.Width/(double)imageSrc.Height;
			
			// The X radius is divided by the image and pixel aspect so both radii match in pixels.
			// For 800x600 with pixel aspect 1 and corner 1, Y is 0.333*600 = 200 and X is 0.25*800
			// = 200.
			rn.XRadius = (float)(this.corner/pixelaspect/3.0/aspect);
			rn.YRadius = (float)(this.corner/3.0);
			
			// Maps normalized coordinates to pixels scaled by the image size and centred in the
			// buffer.
			Matrix2D m2d = new Matrix2D();
			m2d.Translate((float)(lwidth/2.0),(float)(lheight/2.0));
			m2d.Scale(imageSrc.Width,imageSrc.Height);
			m2d.Translate(-0.5f,-0.5f);
			
			rn.DrawTo(imgRect,m2d);
			
			if (blur > 0.0)
			{
				// Only the blue channel is blurred.
				GaussianBlur gb = new GaussianBlur(blur,blur,ColorChannel.Blue);
				imgRect = gb.Process(imgRect,pixelaspect);
			}

			int xoffset = (lwidth-imageSrc.Width)/2;
			int yoffset = (lheight-imageSrc.Height)/2;

			// Moves the pointer to the top-left of the image-sized region, counting 4 bytes per
			// pixel.
			IntPtr offset = new IntPtr(imgRect.Scan0.ToInt64()+(yoffset*imgRect.Stride)+(xoffset*4));

			double mul = 1; double add = 0;
			// Inverting turns each mask value v into 255 - v, so the inside of the rectangle
			// becomes 0.
			if (this.inverted)	{mul = -1; add = 255;}
			MaskDefinition.MaskMultiply(imageSrc.Scan0,imageSrc.Stride,offset,imgRect.Stride,imageSrc.Width,imageSrc.Height,0,mul,add);

			imgRect.Dispose();

			return imageSrc;
		}

		public RectangleMask()
		{
			this.ProcessCore += new StandardFilter.ProcessCallback(RectangleMask_ProcessCore);
		}
		
		double blur = 0;
		[Display("Softness"),Number(0,0.5,0,0,100)]
		public double Blur
		{
			get {return this.blur;}
			set {this.blur = value;}
		}
		
		double width = 0.5;
		[Display("Width"),Number(0,1,0.5,0,100)]
		public double Width
		{
			get {return this.width;}
			set {this.width = value;}
		}
		
		double height = 0.5;
		[Display("Height"),Number(0,1,0.5,0,100)]
		public double Height
		{
			get {return this.height;}
			set {this.height = value;}
		}
		
		double corner = 0;
		[Display("Corner radius"),Number(0,1,0,0,100)]
		public double CornerRadius
		{
			get {return this.corner;}
			set {this.corner = value;}
		}
		
		double xpos = 0.5;
		[Display("X position"),Number(0,1,0.5,0,100)]
		public double XPosition
		{
			get {return this.xpos;}
			set {this.xpos = value;}
		}
		
		double ypos = 0.5;
		[Display("Y position"),Number(0,1,0.5,0,100)]
		public double YPos
		{
			get {return this.ypos;}
			set {this.ypos = value;}
		}
		
		bool inverted = false;
		public bool Inverted
		{
			get {return this.inverted;}
			set {this.inverted = value;}
		}
	}
}
