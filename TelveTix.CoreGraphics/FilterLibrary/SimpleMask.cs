/*
 * Wraps a replaceable MaskDefinition as a filter. Setting Type creates a fresh mask of that kind
 * through MaskDefinition.Create. The constructor runs the setter so mask and type match.
 * Processing delegates to the mask, except in MaskOnly mode, which shows the mask on a black
 * background. HasEffect is false only when the mode is Disabled, and Effect and Source are handled
 * alike here.
 */
using System;
using System.Drawing;
using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics.FilterLibrary
{
	public class SimpleMask : StandardFilter
	{
		public enum MaskMode
		{
			Disabled,Effect,Source,
			[Display("Show mask only")]
			MaskOnly,
		}
		
		MaskMode mode;
		[Display("Mask mode")]
		public MaskMode Mode
		{
			get {return this.mode;}
			set {this.mode = value;}
		}
		
		MaskDefinition.Type type = MaskDefinition.Type.Wipe;
		[Display("Mask type"),PeerModifier]
		public MaskDefinition.Type Type
		{
			get {return this.type;}
			// The new mask is created before type is stored, so a failing Create leaves type
			// unchanged. Any settings on the previous Mask are dropped.
			set {
				try {
					this.mask = MaskDefinition.Create(value);
				}
				catch(Exception e) {
					throw e;
				}
				type = value;
			}
		}
		
		MaskDefinition mask = MaskDefinition.Create(MaskDefinition.Type.Wipe);
		[Display("",Tags="topleading")]
		public MaskDefinition Mask
		{
			get {return this.mask;}
			set {this.mask = value;}
		}
		
		public override string ToString()
		{
			return "Simple Mask";
		}

		public override bool HasEffect
		{
			get {return this.mode != MaskMode.Disabled;}
		}

		ImageLock SimpleMask_ProcessCore(ImageLock imageSrc, double pixelAspect)
		{
			if (this.mode == MaskMode.MaskOnly)
			{
				// The mask runs on an all-white image so its output is the mask shape itself. That
				// output is laid over the source after the source is filled with opaque black.
				ImageLock imgMask = ImageManager.Instance.GetFilledImageLock(imageSrc.Width,imageSrc.Height,imageSrc.PixelFormat,Color.FromArgb(255,255,255,255));
				imgMask = this.mask.Process(imgMask,pixelAspect);
				Composite.Fill(imageSrc,Color.FromArgb(255,0,0,0));
				Composite.Over(imageSrc,imgMask);
				imgMask.Dispose();
				return imageSrc;
			}
			
			return this.mask.Process(imageSrc,pixelAspect);
		}

		public SimpleMask()
		{
			this.ProcessCore += new StandardFilter.ProcessCallback(this.SimpleMask_ProcessCore);
			this.Type = this.type;
		}
	}
}
