/*
 * Scene node that applies an image filter to its children. When drawing, it renders its visible
 * children into an offscreen premultiplied ARGB bitmap the size of its bounding box. It runs the
 * filter on that bitmap and draws the result back at the same device position. The filter is set
 * either as an instance or by class name inside the FilterLibrary namespace, found by reflection.
 * XML goes through the concrete StandardFilter property because the serializer cannot handle the
 * interface. With no filter or a disabled filter, drawing falls back to the base Node.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Xml.Serialization;
using System.Drawing;
using TelveTix.CorePrimitives;
using TelveTix.CoreGraphics.FilterLibrary;

namespace TelveTix.CoreGraphics.NodeLibrary
{
	[XmlInclude(typeof(FilterLibrary.StandardFilter))]
	public class FilterNode : Node
	{
		private IStandardFilter filter;
		
		public FilterNode()
		{
		}
		
		/// <summary>
		/// The name is joined to the FilterLibrary namespace, so only types there are found.
		/// Type.GetType throws when the type is missing, and a type with no parameterless
		/// constructor makes ci null, so the Invoke call fails.
		/// </summary>
		public FilterNode(string filter)
		{
			try
			{
				string filterName = "TelveTix.CoreGraphics.FilterLibrary."+filter;
				Type type = Type.GetType(filterName, true);
				
				ConstructorInfo ci = type.GetConstructor(Type.EmptyTypes);
				
				Filter = (IStandardFilter)ci.Invoke(new object [] {});
				this.DisplayName = Filter.ToString();
			}
			catch (Exception exc)
			{
				throw exc;
			}
		}
		
		public FilterNode(IStandardFilter filter)
		{
			this.filter = filter;
			this.DisplayName = filter.ToString();
		}
		
		public override object PrimaryObject
		{
			get { return this.filter; }
		}
		
		
		[XmlIgnore]
		public IStandardFilter Filter
		{
			get { return this.filter; }
			set { this.filter = value; }
		}

		[XmlElement(ElementName="StandardFilter", IsNullable=true)]
		public StandardFilter StandardFilter
		{
			// The cast throws InvalidCastException if the filter implements IStandardFilter
			// without deriving from StandardFilter.
			get { return (StandardFilter)this.filter; }
			set { this.filter = value as IStandardFilter; }
		}
		
		public override void OnInnerDraw(GraphicsState gs, bool isometric, int ixlevel, float separation)
		{
			if (filter != null && filter.Enabled)
			{
				// The bounds are converted to whole device pixels. An empty rectangle draws
				// nothing, not even the children.
				Rectangle r = Node.ConvertToBoundingRectangle(this.CalculateBoundingBox(gs, false, true));
				
				if (r.IsEmpty)
					return;
					
				using (Bitmap bmp = new Bitmap(r.Width, r.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb))
				{
					//grab all the nodes and render into using bitmap
					int numRendered = 0;

					using (Graphics g = Graphics.FromImage(bmp))
					{
						GraphicsState gsTmp = new GraphicsState(g);
						
						// This maps the node's coordinates into the bitmap. The node's matrix runs
						// first, then the shift by the rectangle's corner. A child at device (100,
						// 50) with r at (100, 50) lands at bitmap (0, 0).
						gsTmp.Matrix.Reset();
						gsTmp.Matrix.Translate(-r.Left, -r.Top);
						gsTmp.Matrix.Multiply(gs.Matrix);
						
						gsTmp.Graphics.Clear(Color.FromArgb(0, 0, 0, 0));
					
						ArrayList nodes = this.Children;
				
						foreach (Node node in nodes)
						{
							if (node.Visible)
							{
								node.OnDraw(gsTmp, false, 0, 0.0F);
								numRendered++;
							}
						}
					}
			
					// When no child was visible, the filter is not run and nothing is drawn.
					if (numRendered > 0)
					{
						double pixelAspect = gs.PixelAspect;
						using (ImageLock src = ImageManager.Instance.ConvertToImageLock(ImageManager.LockType.ReadWrite, bmp, false))
						{
							// Process may return the lock it was given or a new one, as GlowPro
							// does. Both are wrapped in using blocks.
							using (ImageLock tmp = filter.Process(src, pixelAspect)) //tmp is returned from process
							{
								using (Bitmap b = ImageManager.Instance.BitmapFromImageLock(tmp))
								{
									gs.PushMatrix();
								
									// The matrix is reset so the bitmap goes down untransformed at
									// device pixel (r.Left, r.Top). PopMatrix then restores the
									// caller's transform.
									gs.Matrix.Reset();
								
									gs.Graphics.DrawImageUnscaled(b, r.Left, r.Top);
									
									gs.PopMatrix();
								}
							}
						}
					}
				}
			}
			else
				base.OnInnerDraw(gs, isometric, ixlevel, separation);
		}
		
		
		public override RectangleF ModifyBoundingBox(RectangleF rect, double pixelAspect)
		{
		    // The box grows only when the filter is set, enabled and asks for it, for effects such
		    // as blur that spread past the content.
		    if (this.filter != null && this.filter.Enabled && this.filter.ExpandBoundingBox)
				return this.filter.ModifyBoundingRect(rect, pixelAspect);
			else
				return rect;
		}

		public override ResizeResult ResizeNode(float scaleX, float scaleY)
		{
			// Nothing on this node is scaled, and Continue is returned.
			return Node.ResizeResult.Continue;
		}
	}
}
