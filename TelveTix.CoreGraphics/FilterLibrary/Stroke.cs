/*
 * Draws a canvas of brush strokes over an image. The constructor fills the canvas with one
 * semi-transparent StrokeNode made of five samples. The canvas measures 1x1, so sample positions
 * are fractions of the image. The StrokeWidth and ShowSamples setters pass their values down to
 * every StrokeNode through Traverse. Processing scales the unit canvas to the image size in pixels
 * and draws onto the input in place.
 */
using System.Drawing;
using System.Drawing.Imaging;

using TelveTix.CorePrimitives;
using TelveTix.CoreGraphics.ParamLibrary;
using TelveTix.CoreGraphics.NodeLibrary;

namespace TelveTix.CoreGraphics.FilterLibrary
{
	public class Stroke : StandardFilter
	{
		double strokeWidth = 0.05;
		bool showSamples = true;
		/// <summary>
		/// The default canvas is replaced wholesale when StrokeContainer is set. A new canvas does
		/// not receive the current StrokeWidth or ShowSamples until those setters run again.
		/// </summary>
		CanvasNode strokeContainer = new CanvasNode();

		public Stroke()
		{
			this.ProcessCore+=new ProcessCallback(Stroke_ProcessCore);
            StrokeNode sn = new StrokeNode();
            sn.Visible = true;
            sn.Style = new ShapeNodeStyle(Color.FromArgb(128, 255, 255, 255), Color.FromArgb(128, 0, 0, 0), 0);
            sn.AddRawSample(0, new StrokeNode.StylusSample(0.1, 0.5, 0));
            sn.AddRawSample(0.2, new StrokeNode.StylusSample(0.3, 0.45, 0.3));
            sn.AddRawSample(0.4, new StrokeNode.StylusSample(0.7, 0.6, 0.6));
            sn.AddRawSample(0.7, new StrokeNode.StylusSample(0.75, 0.7, 0.8));
            sn.AddRawSample(0.9, new StrokeNode.StylusSample(0.5, 0.8, 1.0));
            this.strokeContainer.Add(sn);
            this.strokeContainer.Dimensions = new SizeF(1.0F, 1.0F);
            this.strokeContainer.Visible = true;
		}
        [Display("Strokes", 0), Canvas(CanvasAttribute.CanvasType.Strokes)]
        public CanvasNode StrokeContainer
        {
            get { return this.strokeContainer; }
            set { this.strokeContainer = value; }
        }

        [Display("Stroke Width", 1), Number(0, .1, 0.05, 0, 1)]
		public double StrokeWidth
		{
			get {return this.strokeWidth; }
			set
			{
				this.strokeWidth = value;
				// The width is passed as a boxed double, which ApplyStrokeWidth unboxes with a
				// cast that needs exactly a double.
				strokeContainer.Traverse(new Node.NodeHandler(ApplyStrokeWidth), true, true, strokeWidth);
			}
		}
		
		[Display("Show Samples[debug]", 1)]
		public bool ShowSamples
		{
			get { return showSamples; }
			set 
			{
				showSamples = value; 
				
				// The property setter can store null, so this guard skips the traverse when there
				// is no canvas.
				if (strokeContainer != null)
					{
						strokeContainer.Traverse(new Node.NodeHandler(ToggleSampleOverlay), true, true, showSamples);
					}	
				}
		}
		
		public override string ToString()
		{
			return "Stroke";
		}
		
		/// <summary>
		/// Handles one node during a traverse. Only StrokeNode instances change, and every node
		/// returns true.
		/// </summary>
		private bool ToggleSampleOverlay(Node node, params object[] args)
		{
			if (node is StrokeNode)
			{
				StrokeNode strokeNode = (StrokeNode)node;
				strokeNode.ShowHandles = (bool)args[0];
			}
			return true;
		}

		/// <summary>
		/// args[0] must be a boxed double. A float or int would throw InvalidCastException when
		/// unboxed.
		/// </summary>
		private bool ApplyStrokeWidth(Node node, params object[] args)
		{
			if (node is StrokeNode)
			{
				((StrokeNode)node).StrokeWidth = (double)args[0];
			}
			return true;
		}
		
		private ImageLock Stroke_ProcessCore(ImageLock imageSrc, double pixelAspect)
		{
            Matrix2D mtx = new Matrix2D();
            // Unit canvas coordinates are stretched to pixels. The x axis is also multiplied by
            // the pixel aspect, so strokes keep their shape on non-square pixels.
            mtx.Scale((float)(imageSrc.Width * pixelAspect), (float)imageSrc.Height);
            this.strokeContainer.DrawTo(imageSrc, mtx);
			
            return imageSrc;
		}
	}
}
