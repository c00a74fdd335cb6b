/*
 * Adds a soft, tinted light map to the image. The map is strongest in tones near a low midpoint.
 * When strength is positive, the source is cloned and a desaturated copy is made. That copy is
 * remapped through a lookup table built from a curve and a colorize matrix, then blurred. The
 * result is returned directly in MaskOnly mode, or added onto the clone at strength*maxstrength.
 * With strength at zero or below, imageSrc comes back untouched.
 */
using System;
using System.Runtime.InteropServices;
using TelveTix.CoreGraphics.ParamLibrary;
using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics.FilterLibrary
{
	public class FillLight : StandardFilter
	{
		[DllImport("CoreGraphics.Native.dll",EntryPoint="ChannelMap")]
		extern static bool ChannelMapNative(IntPtr ptr, int cbScan, int channel, int width, int height, ARGBPACKED[] lut);
		
		[DllImport("CoreGraphics.Native.dll",EntryPoint="Lut")]
		extern static bool LutNative(IntPtr ptr, int cbScan, int width, int height, ARGBPACKED[] lut);
		
		ImageLock FillLight_ProcessCore(ImageLock imageSrc, double pixelAspect)
		{
			ImageLock imgRet = imageSrc;
			if (this.strength > 0)
			{
				// The clone is the base for the Add composite and the returned image, kept apart
				// from the buffer handed to Desaturate.
				ImageLock imgSrcClone = ImageManager.Instance.Clone(imageSrc);
				
				Desaturate dsd = new Desaturate();
				ImageLock modif = dsd.Process(imageSrc,pixelAspect);
				
				Curve crv = new Curve();
				crv.AddValue(0,new BezierValue(0,0,0));
				// The curve is 0 at input 0 and at 0.85, and peaks at midpoint + bias*biasRange.
				// Bias ranges from -1 to 1, which moves the peak between 0.17 and 0.33, for
				// example bias 0.5 puts it at 0.29.
				crv.AddValue(this.midpoint+this.bias*this.biasRange,new BezierValue(0.3,0,0));
 				crv.AddValue(0.85,new BezierValue(0,0,0));

 				ColorMatrixClass cmc = new ColorMatrixClass();
 				// Tint amount is correction scaled by correctionRange, so the full Tint setting
 				// colorizes at 0.1.
 				cmc.Colorize((float)this.hue,(float)(this.correctionRange*this.correction));

				Gradient grdLut = new Gradient();
				// Samples the curve at 128 evenly spaced inputs i/127 and tints each grey value
				// into a gradient stop.
				int nlut = 128;
				for (int i=0; i<nlut; i++)
				{
					double dblut = (double)i/(double)(nlut-1);
					double dby = crv.Evaluate(dblut);
					XmlColorFloat col = XmlColorFloat.FromArgb(1,(float)dby,(float)dby,(float)dby);
					col = cmc.TransformColor(col);
					grdLut.AddGradientPoint(dblut,col);
				}
				
 				// The gradient is resampled to 256 entries, one per 8-bit input level.
 				ARGBPACKED[] lut = grdLut.GetLUT(256);
				
 				ChannelMapNative(modif.Scan0,modif.Stride,0,modif.Width,modif.Height,lut);
				
				GaussianBlur gb = new GaussianBlur(this.softness,this.softness,ColorChannel.All);
				modif = gb.Process(modif,pixelAspect);
				
				// MaskOnly returns the light map itself and releases the unused clone.
				if (this.MaskOnly)
				{
					imgRet = modif;
					imgSrcClone.Dispose();
				}
				else
				{
					// Strength 1 adds the map at 0.5 weight, because maxstrength caps the added
					// amount.
					Composite.CompositeOp(imgSrcClone,modif,Composite.CompositeMode.Add,this.strength*this.maxstrength);
					modif.Dispose();
					imgRet = imgSrcClone;
				}
			}
			return imgRet;
		}
		
		public FillLight()
		{
			this.ProcessCore += FillLight_ProcessCore;
		}
		
		double strength = 0.5;
		[Display("Strength"),Number(0,1,0.5,0,100)]
		public double Strength
		{
			get {return this.strength;}
			set {this.strength = value;}
		}
		
		/// <summary>
		/// maxstrength, biasRange and midpoint have no properties and stay fixed at these values.
		/// </summary>
		double maxstrength = 0.5;
		double bias = 0;
		double biasRange = 0.08;
		double midpoint = 0.25;
		[Display("Bias",1),Number(-1,1,0,0,100,NumberAttribute.NumericCategory.Balance)]
		public double Bias
		{
			get {return this.bias;}
			set {this.bias = value;}
		}
		
		double softness = 0;
		[Display("Softness",2),Number(0,0.2,0,0,500)]
		public double Softness
		{
			get {return this.softness;}
			set {this.softness = value;}
		}
		
		double correction = 0;
		double correctionRange = 0.1;
		[Display("Tint",2),Number(0,1,0,0,100)]
		public double Correction
		{
			get {return this.correction;}
			set {this.correction = value;}
		}
		
		double hue = 0;
		[Display("Hue",0),Number(0,1,0,0,360,NumberAttribute.NumericCategory.Angle)]
		public double Hue
		{
			get {return this.hue;}
			set {this.hue = value;}
		}
		
		bool maskonly = false;
		[Display("Mask Only",2,Tags="Debug")]
		public bool MaskOnly
		{
			get {return this.maskonly;}
			set {this.maskonly = value;}
		}
		
		public override string ToString()
		{
			return "Fill Light";
		}
	}

}
