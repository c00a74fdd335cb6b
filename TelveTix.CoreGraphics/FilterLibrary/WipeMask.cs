/*
 * Builds a single-edge wipe mask at a chosen angle and applies it to the source in place. The
 * constructor hooks WipeMask_ProcessCore onto ProcessCore. That method paints a rotated
 * white-to-grey linear gradient on a transparent buffer, with its edge placed by progress and
 * softened by falloff. MaskMultiply then combines it with imageSrc, which is returned. Strength
 * sets how dark the wiped side becomes.
 */
using System;
using System.Drawing.Drawing2D;
using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics.FilterLibrary
{
	public class WipeMask : MaskDefinition
	{
		double ShortestDistance(PointD pt0, PointD pt1, PointD pt)
		{
			PointD delt = pt1-pt0;
			
			return ((pt0.Y - pt1.Y)*pt.X + (pt1.X - pt0.X)*pt.Y + (pt0.X * pt1.Y - pt1.X * pt0.Y)) / delt.Magnitude;
		}
		
		ImageLock WipeMask_ProcessCore(ImageLock imageSrc, double pixelaspect)
		{
			using (ImageLock imgMask = ImageManager.Instance.GetFilledImageLock(imageSrc.Width,imageSrc.Height,imageSrc.PixelFormat,System.Drawing.Color.FromArgb(0,0,0,0)))
			{
				float tiny = 0.001f;
				// Falloff is raised to at least 0.001 and also pads the corners below, so the edge
				// can leave the image fully.
				float foffs = Macro.max((float)this.falloff,tiny);
				
				Matrix2D m2d = new Matrix2D();
				m2d.Rotate((float)this.angle);
				PointD rvec = PointD.FromPointF(m2d.TransformVector(new System.Drawing.PointF(0,-1f)));
				
				PointD pmin; PointD pmax;
				// The start corner follows the angle's quadrant, and the end corner is opposite
				// it.
				if (this.angle < 90)
				{
					pmin = PointD.FromXY(0.0-foffs,0.0-foffs);
					pmax = PointD.FromXY(1.0+foffs,1.0+foffs);
				}
				else if (this.angle < 180)
				{
					pmin = PointD.FromXY(1.0+foffs,0.0-foffs);
					pmax = PointD.FromXY(0.0-foffs,1.0+foffs);
				}
				else if (this.angle < 270)
				{
					pmin = PointD.FromXY(1.0+foffs,1.0+foffs);
					pmax = PointD.FromXY(0.0-foffs,0.0-foffs);
				}
				else
				{
					pmin = PointD.FromXY(0.0-foffs,1.0+foffs);
					pmax = PointD.FromXY(1.0+foffs,0.0-foffs);
				}
		
				pmin.Scale(imageSrc.Width,imageSrc.Height);
				pmax.Scale(imageSrc.Width,imageSrc.Height);
				// Projects the gradient axis onto the perpendicular of rvec so it runs across the
				// wipe edge from corner to corner.
				double dist = this.ShortestDistance(pmin,pmin+rvec,pmax);
				PointD pmax2 = pmin + PointD.FromXY(-rvec.Y,rvec.X)*dist;

				// The grey level of the wiped side: strength 1 gives 0, and strength 0.5 gives
				// (0.5*255)+0.5 = 128.
				int palpha = (int)(((1.0-this.Strength)*255.0)+0.5);
								
				using(LinearGradientBrush lgb = new LinearGradientBrush(pmin.PointFloat,pmax2.PointFloat,System.Drawing.Color.White,System.Drawing.Color.FromArgb(255,palpha,palpha,palpha)))
				{
					Blend blend = new Blend();
					// With falloff 0, foffs is 0.001, e is 1.002 and c ≈ 0.001. Progress 0.5 then
					// puts the edge at s1 ≈ 0.4995.
					float e = 1f+foffs*2f;
					float c = foffs/e;
					
					float s1 = (float)(this.progress*(1.0-c));
					
					if (s1 > 0f)
					{
						// White, which keeps the pixels, runs up to s1, then ramps to the palpha
						// grey over one padding width c.
						blend.Factors = new float[] {0f,0f,1f,1f};
						blend.Positions = new float[] {0f,s1,s1+c,1f};
					}
					else
					{
						// At progress 0, every position takes the grey end colour.
						blend.Factors = new float[] {1f,1f};
						blend.Positions = new float[] {0f,1f};
					}
					
					lgb.Blend = blend;
						
					using (System.Drawing.Bitmap bmp = ImageManager.Instance.BitmapFromImageLock(imgMask))
					{
						using (System.Drawing.Graphics gg = System.Drawing.Graphics.FromImage(bmp))
						{
							gg.FillRectangle(lgb,0f,0f,(float)imageSrc.Width,(float)imageSrc.Height);
						}
					}
				}
						
				MaskDefinition.MaskMultiply(imageSrc.Scan0,imageSrc.Stride,imgMask.Scan0,imgMask.Stride,imageSrc.Width,imageSrc.Height,0,1.0,0.0);
			}

			return imageSrc;
		}
		
		public WipeMask()
		{
			this.ProcessCore += new StandardFilter.ProcessCallback(WipeMask_ProcessCore);
		}
		
		double progress = 0.5;
		[Display("Progress"),Number(0,1,0.5,0,100)]
		public double Progress
		{
			get {return this.progress;}
			set {this.progress = value;}
		}

		double falloff = 0;
		[Display("Falloff"),Number(0,0.25,0,0,100)]
		public double Falloff
		{
			get {return this.falloff;}
			set {this.falloff = value;}
		}
		
		double angle = 0;
		[Display("Angle"),Number(0,360,0,0,1)]
		public double Angle
		{
			get {return this.angle;}
			set {this.angle = value;}
		}		
		
		double strength = 1;
		[Display("Strength"),Number(0,1,1,0,100)]
		public double Strength
		{
			get {return this.strength;}
			set {this.strength = value;}
		}
	}
}
