using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace TelveTix.CoreGraphics
{
	/// <summary>
	/// Class that stores the graphics state (the graphics state is an object that tracks the state of the 
	/// Graphics object for the purposes of efficiency when the renderer is moving up and down the object
	/// tree. I.e. the renderer need only set the graphics object state parameters when they need to be
	/// changed.
	/// </summary>
	public class GraphicsState
	{
		#region Constructors

		private Graphics graphics;

		private Matrix2D mtx;
		private Stack mtxStack = new Stack();
		private Stack interpStack = new Stack();
		private Stack smoothingStack = new Stack();
		private Stack compositeStack = new Stack();
		private Stack textHintStack = new Stack();
		private Stack clipStack = new Stack();
		private double pixelAspect = 1.0;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="g">GDI+ graphics object</param>
		public GraphicsState(Graphics g)
		{
			this.graphics = g;
			// Starts from g's current transform; with a null g the matrix is identity and every
			// push and pop only does bookkeeping.
			mtx = g!=null ? new Matrix2D(g.Transform.Clone()) : new Matrix2D();
			// Edits made directly on the current matrix are sent on to Graphics through this
			// handler.
			mtx.Changed += new Matrix2D.ChangeHandler(mtx_Changed);

			// Each push saves the Graphics' prior mode, so a matching pop restores it; the matrix
			// push leaves the starting matrix at the stack base and a working clone current.
			PushSmoothingMode(SmoothingMode.AntiAlias);
			PushTextRenderingHint(TextRenderingHint.AntiAlias);
			PushCompositingMode(CompositingMode.SourceOver);
			PushMatrix();
		}
		#endregion

		#region Properties

		/// <summary>
		/// Gets the internal graphics object
		/// </summary>
		public Graphics Graphics
		{ get { return this.graphics; } }

		#endregion

		#region Public Methods

		/// <summary>
		/// Pushes a matrix onto the transformation stack
		/// </summary>
		public void PushMatrix()
		{
			// The saved matrix stays unchanged on the stack; later edits go to the clone.
			mtxStack.Push(mtx);
			mtx = mtx.Clone();
			if(Graphics!=null)
				Graphics.Transform = mtx.StandardMatrix;
		}

		/// <summary>
		/// Pops a matrix
		/// </summary>
		public void PopMatrix()
		{
			// Pops must pair with pushes; popping an empty Stack throws InvalidOperationException.
			mtx = (Matrix2D)mtxStack.Pop();
			if(Graphics!=null)
				Graphics.Transform = mtx.StandardMatrix.Clone();
		}

		/// <summary>
		/// Gets the matrix object 
		/// </summary>
		public Matrix2D Matrix
		{
			get { return mtx; }
		}

		/// <summary>
		/// Pushes an interpolation mode onto the graphics stack
		/// </summary>
		/// <param name="mode">interpoplation mode</param>
		public void PushInterpolationMode(InterpolationMode mode)
		{
			// With no Graphics nothing is pushed, and the pop skips too, so the stack stays
			// balanced either way.
			if(Graphics!=null)
			{
				interpStack.Push(Graphics.InterpolationMode);
				Graphics.InterpolationMode = mode;
			}
		}

		/// <summary>
		/// Pops an interpolation mode off the graphics state stack
		/// </summary>
		public void PopInterpolationMode()
		{
			if(Graphics!=null)
				Graphics.InterpolationMode = (InterpolationMode)interpStack.Pop();
		}
		
		/// <summary>
		/// Pushes a compositing mode onto the graphics stack
		/// </summary>
		/// <param name="mode">compositing mode</param>
		public void PushCompositingMode(CompositingMode mode)
		{
			if(Graphics!=null)
			{
				compositeStack.Push(Graphics.CompositingMode);
				Graphics.CompositingMode = mode;
			}
		}

		/// <summary>
		/// Pops a compositing mode off the graphics state stack
		/// </summary>
		public void PopCompositingMode()
		{
			if(Graphics!=null)
				Graphics.CompositingMode = (CompositingMode)compositeStack.Pop();
		}
		
		/// <summary>
		/// Pushes a smoothing mode onto the graphics stack
		/// </summary>
		/// <param name="mode">smoothing mode</param>
		public void PushSmoothingMode(SmoothingMode mode)
		{
			if(Graphics!=null)
			{
				smoothingStack.Push(Graphics.SmoothingMode);
				Graphics.SmoothingMode = mode;
			}
		}

		/// <summary>
		/// Pops a smoothing mode off the graphics state stack
		/// </summary>
		public void PopSmoothingMode()
		{
			if(Graphics!=null)
				Graphics.SmoothingMode = (SmoothingMode)smoothingStack.Pop();
		}
		
		/// <summary>
		/// Pushes a text rendering mode onto the graphics stack
		/// </summary>
		/// <param name="hint">text rendering mode</param>
		public void PushTextRenderingHint(TextRenderingHint hint)
		{
			if(Graphics!=null)
			{
				textHintStack.Push(Graphics.TextRenderingHint);
				Graphics.TextRenderingHint = hint;
			}
		}

		/// <summary>
		/// Pops a text rendering mode off the graphics state stack
		/// </summary>
		public void PopTextRenderingHint()
		{
			if(Graphics!=null)
				Graphics.TextRenderingHint = (TextRenderingHint)textHintStack.Pop();
		}

		/// <summary>
		/// Pushes a copy of the current region as clipping region
		/// </summary>
		public void PushClipRegion()
		{
			if(Graphics!=null)
			{
				// Each Graphics.Clip read returns a new Region: one copy is kept on the stack, the
				// other is reapplied and then disposed.
				clipStack.Push(Graphics.Clip);
				using (Region clip = Graphics.Clip)
					Graphics.Clip = clip;
			}
		}

		/// <summary>
		/// Pops a clipping region
		/// </summary>
		public void PopClipRegion()
		{
			if(Graphics!=null)
			{
				// The popped region is owned here and disposed once the setter has taken its copy.
				using (Region clip = (Region)clipStack.Pop())
					Graphics.Clip = clip;
			}
		}

		/// <summary>
		/// Gets or sets the pixel aspect used when rendering
		/// </summary>
		public double PixelAspect
		{
			// Only stored; nothing here applies it to Graphics.
			get { return this.pixelAspect; }
			set { this.pixelAspect = value; }
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Catch when the matrix has changed and apply it to GDI+.
		/// This allows for efficient transformation stack editing.
		/// </summary>
		private void mtx_Changed()
		{
			if(Graphics!=null)
				Graphics.Transform = mtx.StandardMatrix.Clone();
		}

		#endregion
	}
}
