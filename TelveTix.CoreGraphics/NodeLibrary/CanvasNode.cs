using System;
using System.Xml.Serialization;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.Runtime.CompilerServices;

using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.Layout;
using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics.NodeLibrary
{
	/// <summary>
	/// A rectangle node whose canvas children are laid out by its LayoutBox. The canvas always
	/// spans 0,0 to its Dimensions in its own space, and a LayoutTransform places it within the
	/// parent.
	/// </summary>
	public class CanvasNode : RectangleNode
	{
        #region Events

        /// <summary>
        /// Raised as soon as the dimensions of the canvas change.
        /// </summary>
		public delegate void DimensionChangeHandler(CanvasNode canvas);

		/// <summary>
		/// Event handling for dimension changes
		/// </summary>
		private DimensionChangeHandler dimensionChangeEvent;
		
		/// <summary>
		/// Raised when the layout of the canvas is generated for the given dimensions.
		/// </summary>
		public delegate void DynamicLayoutHandler(CanvasNode canvas, double layoutWidth, double layoutHeight);
		
		/// <summary>
		/// Event handling for geometry change
		/// </summary>
		private DynamicLayoutHandler dynamicLayoutEvent;

		public event DynamicLayoutHandler DynamicLayout
		{
			// Synchronized locks this instance for the duration of add and remove, so concurrent
			// subscriptions do not lose a handler.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				this.dynamicLayoutEvent += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				this.dynamicLayoutEvent -= value;
			}
		}

		public event DimensionChangeHandler DimensionChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				this.dimensionChangeEvent += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				this.dimensionChangeEvent -= value;
			}
		}

		#endregion

		/// Default constructor.
		public CanvasNode()
		{
			// Both constructors hook the same handlers. A further constructor must hook them too,
			// or the canvas is not drawn.
			Draw += new DrawHandler(CanvasNode_Draw);
			PreDraw += new DrawHandler(CanvasNode_PreDraw);
		}


		/// Construction from basics.
		public CanvasNode(string id, bool visible)
		{
			Id			= id;
			Visible		= visible;

			Draw += new DrawHandler(CanvasNode_Draw);
			PreDraw += new DrawHandler(CanvasNode_PreDraw);
		}



		/// <summary>
		/// The current dimensions of the canvas node.
		/// </summary>
		[XmlElement("dimensions")] 
		public SizeF Dimensions { get { return sizef; } set { sizef = value; if (dimensionChangeEvent != null) dimensionChangeEvent(this); } }

		/// <summary>
		/// The rectangle of the canvas inside its padding. Setting it changes the dimensions.
		/// </summary>
		[XmlElement("rect")] 
		public override RectangleF RectangleF
		{
			get
			{
				// Padding is always resolved in pixels with a font size of 10, relative to the
				// current dimensions. The result is the inner rectangle at the padding offset.
				LayoutValue.UnitType type = LayoutValue.UnitType.Pixel;
				double fontsize = 10f;
				CookedMargin padding = box.GetCookedMargin(type, fontsize, sizef.Width, sizef.Height, LayoutBox.MarginType.Padding);
				return padding.ApplyToRectangle(new RectangleF(0, 0, sizef.Width, sizef.Height));
			}
			// Only width and height are kept; the position is dropped. Writing sizef directly does
			// not raise DimensionChanged.
			set { sizef = new SizeF(value.Width, value.Height); }
		}
	
	
		/// <summary>
		/// Gets the box of the canvas which determines its layout behaviour.
		/// </summary>
		[XmlElement("layout")] 
		public LayoutBox Box { get { return box; } set { box = value; } } 
		
		/// The bounding box of this canvas.
		public override RectangleF BoundingBox
		{
			get 
			{
				RectangleF r = new RectangleF(0, 0, sizef.Width, sizef.Height);
				// The stroke is centred on the edge, so half its thickness lies outside on every
				// side. A 100x50 canvas with thickness 4 gives -2,-2,104x54.
				r.Inflate(Style.StrokeThickness / 2, Style.StrokeThickness / 2);

				return r;
			}
		}

		/// Determines whether the specified point is within the canvas.
		public override bool Contains(float x, float y)
		{
			// Tests only the unpadded canvas area, without the stroke margin that BoundingBox
			// adds.
			RectangleF r = new RectangleF(0, 0, sizef.Width, sizef.Height);
			return r.Contains(x, y);
		}


        /// <summary>
        /// Resize the Canvas to the specified width and height.
        /// </summary>
        public void Resize(float width, float height)
        {
			// With no size yet, the new size also serves as the old size. The override below uses
			// only the new size.
			if (Dimensions.IsEmpty)
			{
				Resize(new SizeF(width, height), new SizeF(width, height));
			}
            else
			{
				Resize(Dimensions, new SizeF(width, height));
			}
        }

        /// Update the layout, according to the current settings.
		public void UpdateLayout()
		{
			// Skips auto measurement, so the content rectangle does not override the current
			// dimensions and no second pass runs.
			GenerateLayout(Dimensions.Width, Dimensions.Height, true);
		}


		/// Rectify the layout at position.
		public void Pin(float xpos, float ypos)
		{
			// The pin is stored in pixels in the content rectangle, which is created if absent.
			// The transform is set to the same offset so it applies before any re-layout.
			LayoutValue yvalue = new LayoutValue(ypos, LayoutValue.UnitType.Pixel);
			LayoutValue xvalue = new LayoutValue(xpos, LayoutValue.UnitType.Pixel);
			if (box.ContentRectangle == null)
			{
				LayoutRectangle content = new LayoutRectangle();
				content.Top = yvalue;
				content.Left = xvalue;
				box.ContentRectangle = content;
			}
			else
			{
				box.ContentRectangle.Top = yvalue;
				box.ContentRectangle.Left = xvalue;
			}
			LayoutTransform.Reset();
			LayoutTransform.Translate(xpos, ypos);
		}


        /// <summary>
        /// The source of the SVG _skin_ used by Canvas.
        /// </summary>
		[XmlElement("svgimport")]
		public SvgImport Import 
		{
			get 
			{	
				return null;	// Unused
			}
		
			set 
			{
				svg = value;
				// Immediate imports happen here with this canvas as the argument; delayed ones
				// wait for PostDeserialize, where the resource space is known. The skin is
				// scale-only, so layout scales it rather than reflowing it.
				if(svg.DelayedImport == false)
				{
					CanvasNode skin = svg.Import(true, this);
					skin.box.ScaleOnly = true;
					SetSkin(skin, "svgskin");
				}
			}
		}

		/// <summary>
		/// Provides access to the _skin_ of the canvas.
		/// </summary>
		protected CanvasNode Skin
		{
			get { return skin; }
		}



		/// <summary>
		/// Sets the _skin_ of the canvas node.
		/// </summary>
		protected void SetSkin(CanvasNode canvas, string id)
		{
			// There is at most one skin child; the previous one is removed by its Id before it is
			// replaced.
			if (skin != null)
			{
				Remove(skin.Id);
				skin = null;
			}

			// add new _skin_
			skin = canvas;
			skin.Id = id;
			// set the content rectangle to be the full size of the parent
			skin.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.Full);
			// The canvas adopts the skin's size, which raises DimensionChanged before the skin is
			// added.
			Dimensions = skin.Dimensions;

			Add(skin);
		}
		
		/// <summary>
		/// Sets the _skin_ of the canvas node.
		/// </summary>
		protected void LoadSkin(object resourceSpace, string path, string id)
		{
			// With a resource space, path names a resource read through ResManager; otherwise it
			// is passed to Deserialize as it is. The cast throws InvalidCastException if the root
			// is not a CanvasNode.
			CanvasNode skin = null;
			if (resourceSpace != null)
				skin = (CanvasNode)Node.Deserialize(ResManager.GetStream(resourceSpace, path), resourceSpace, true, Host);
			else
				skin = (CanvasNode)Node.Deserialize(path, Host);

			SetSkin(skin, id);
		}



		// Internals ................................................................


		/// <summary>
		/// The dimensions of this node.
		/// </summary>
		private SizeF sizef = new SizeF(0, 0);

		private LayoutBox box = new LayoutBox();


		/// <summary>
		/// This object is evaluated after XML deserialization.
		/// </summary>
		private SvgImport svg;


		/// <summary>
		/// This node is used as a cache for a loaded Svg skin.
		/// </summary>
		private CanvasNode skin = null;


		/// <summary>
		/// Notify the post-deserialization here.
		/// </summary>
		protected override void PostDeserialize(object host, object resourceSpace)
		{
			base.PostDeserialize (host, resourceSpace);
			if(svg != null)
			{
				if(svg.DelayedImport == true)
				{
					CanvasNode skin = svg.Import(true, resourceSpace);
					skin.box.ScaleOnly = true;
					SetSkin(skin, "svgskin");
				}
			}
		}


		/// <summary>
		/// Regenerates the layout for the scaled dimensions.
		/// </summary>
		public override ResizeResult ResizeNode(float scaleX, float scaleY)
		{
			// Terminate tells the caller not to resize the children itself, because GenerateLayout
			// has already placed them.
			GenerateLayout(Dimensions.Width * scaleX, Dimensions.Height * scaleY, false);
			
			// return 'terminate', since the layout of the children has been regenerated
			return ResizeResult.Terminate;
		}

		/// <summary>
		/// Regenerates the layout for the new size.
		/// </summary>
		public override void Resize(SizeF oldSize, SizeF newSize)
		{
			GenerateLayout(newSize.Width, newSize.Height, false);
		}




        /// <summary>
        /// Collapses adjacent margins. With the same sign, the larger magnitude wins and keeps that
        /// sign: (10,20) gives 20 and (-10,-20) gives -20. With mixed signs they add: (10,-4) gives
        /// 6. Zero counts as positive, so (0,-5) gives -5.
        /// </summary>
        private double CollapseMargins(double previous, double current)
        {
            double result = previous;
            bool bPrev = previous < 0;
            bool bCurr = current < 0;
            if (bPrev != bCurr)
                result = previous + current;
            else
            {
                result = Macro.max(Math.Abs(previous), Math.Abs(current)) * (bPrev ? -1 : 1);
            }
            return result;
        }


        static int GenerateLayoutCalls;
        /// <summary>
        /// This method recursively walks through the canvas hierarchy to determine the
        /// exact layout dimensions of this node.
        /// </summary>
		#region Layout geometry
		
		protected void GenerateLayout(double width, double height, bool skipAutoMeasurement)
		{
            // Flow layout. Canvas children that are neither explicitly positioned nor scale-only,
            // or a lone canvas wrapped in a FilterNode, are stacked top to bottom, and inlined
            // ones share a row while they fit. An infinite side means the size is measured from
            // the content. If the content exceeds the given size, one more pass runs with the
            // grown size and skipAutoMeasurement set, which stops further passes.
            GenerateLayoutCalls++;
            

            if (box.ScaleOnly)
			{
				// Scale-only boxes are scaled relative to their current dimensions; Dimensions
				// itself is left unchanged.
				LayoutTransform.Scale((float)(width / this.Dimensions.Width), (float)(height / this.Dimensions.Height));	
				return;
			}

            // Notify listeners about the geometry the layout is generated for.
			if (dynamicLayoutEvent != null)
			{
				// Listeners get the requested size before the content rectangle and minimums
				// adjust it.
				dynamicLayoutEvent(this, width, height);
			}

			// This function deals with pixel values only.
			LayoutValue.UnitType type = LayoutValue.UnitType.Pixel;
			double fontsize = 10f;

			// Create the layout box content
			if (!skipAutoMeasurement && (box.ContentRectangle != null))
			{
				// On the re-evaluation pass this is skipped, so the measured size is kept.
				height = box.ContentRectangle.GetHeight(fontsize, height, double.PositiveInfinity);
				width = box.ContentRectangle.GetWidth(fontsize, width, double.PositiveInfinity);
			}
			
			if (box.Min != null)
			{
				// Minimums apply only to finite sides, so an infinite side stays open for
				// measurement.
				if ((box.Min.Width != null) && !double.IsInfinity(width))
				{
					width = Macro.max(box.Min.Width.GetValue(type, fontsize, width), width);
				}

				if ((box.Min.Height != null) && !double.IsInfinity(height))
				{
					height = Macro.max(box.Min.Height.GetValue(type, fontsize, height), height);
				}
			}

			double maxY = 0;
			double maxX = 0;
			bool bFoundCanvasChild = true;
			double lastY = 0;
			double maxYRow = 0;
			double maxYBuffer = 0;
			double lastX = 0;
			double prevRight = 0;
			int numInlineNodes = 0;
			foreach (Node node in Children)
			{
				CanvasNode child = node as CanvasNode;
				// A FilterNode holding exactly one canvas flows as that canvas. The second loop
				// below uses the same test.
				if (bFoundCanvasChild && child == null && node is FilterNode && node.Children.Count == 1 && node.Children[0] is CanvasNode) 
					child = (CanvasNode)node.Children[0];
				if ((child != null) && !child.box.IsExplicitlyPositioned && !child.box.ScaleOnly)
				{
                    var margin = child.box.GetCookedMargin(type, fontsize, width, height, LayoutBox.MarginType.Margin);
                    var padding_border = child.box.GetCookedMargin(type, fontsize, width, height, LayoutBox.MarginType.Border) 
                                       + child.box.GetCookedMargin(type, fontsize, width, height, LayoutBox.MarginType.Padding);
				    // The left margin is collapsed with the previous child's right margin within
				    // the row.
				    prevRight = CollapseMargins(prevRight, margin.Left);
				    bool allowLayout = true;
				    // Trial fit for a later inline child while the row has room: it is first laid
				    // out in the remaining width. The trial result is kept only if the child has a
				    // minimum width and came out wider than it; otherwise it is laid out again
				    // with the full width.
				    if (child.box.Inlined && !double.IsInfinity(width) && numInlineNodes > 0 && lastX + prevRight + margin.Right < width)
				    {
                        Debug.IndentLevel++;
                        child.GenerateLayout(width - lastX, height, false);
                        Debug.IndentLevel--;
				        if (child.box.Min != null && child.box.Min.Width != null)
				        {
				            double w = child.box.Min.Width.GetValue(type, fontsize, 0);
				            SizeF childSize = child.Dimensions;
				            if (childSize.Width- 0.01 > w)
				                allowLayout = false;
				        }
				    }
				    if (allowLayout)
				    {
                        Debug.IndentLevel++;
                        child.GenerateLayout(width, height, false);
                        Debug.IndentLevel--;
				    }
				    
				    SizeF childSizef = child.Dimensions;
                    // Children with no area take no space and are not moved.
                    if (childSizef.Width > 0 && childSizef.Height > 0)
                    {
                        SizeF stepSizef = new SizeF(childSizef.Width + (padding_border.Left + padding_border.Right),
                                                   childSizef.Height + (padding_border.Top + padding_border.Bottom));

                        if (numInlineNodes > 0)
                        {
                            // A new row starts when the child is not inlined or would overrun the
                            // width by more than 0.01. The row starts at maxYRow, the bottom
                            // without margins, while maxY takes the bottom including margins, so
                            // the bottom margins collapse with the next top margin.
                            if (!child.box.Inlined || lastX + prevRight + stepSizef.Width + margin.Right > width + 0.01)
                            {
                                lastX = 0;
                                lastY = maxYRow;
                                maxY = maxYBuffer;
                                numInlineNodes = 0;
                                prevRight = margin.Left;
                            }
                        }
                        
                        // The gap maxY - lastY is the previous row's bottom margin. A bottom
                        // margin of 10 followed by a top margin of 20 gives 20, not 30. On the
                        // first row the gap is 0, so the top margin is used as it is.
                        double marginYColl = CollapseMargins(maxY - lastY, margin.Top);
						double childYpos = lastY + marginYColl + padding_border.Top;

						child.LayoutTransform.Reset();
						child.LayoutTransform.Translate((float)(lastX + prevRight + padding_border.Left), (float)(childYpos));
						// The right margin is deferred in prevRight so that it collapses with the
						// next left margin.
						lastX += stepSizef.Width + prevRight;
                        prevRight = margin.Right;

                        maxYRow = Macro.max(childYpos + childSizef.Height + padding_border.Bottom, maxYRow);
                        maxYBuffer = Macro.max(childYpos + childSizef.Height + padding_border.Bottom + margin.Bottom, maxYBuffer);
                        numInlineNodes++;
						maxX = Macro.max(maxX, lastX);
                    }
				}
			}
            // The height includes the last bottom margin.
            maxY = maxYBuffer;


			// Calculate the total height.
			double autoHeight = maxY;
			
			// The 0.01 tolerance keeps float rounding from forcing another pass.
			bool bReevaluate = false;
			if (double.IsInfinity(height))
			{
				height = autoHeight;
			}
			else if (autoHeight > height + 0.01)
			{
				height = autoHeight;
				bReevaluate = true;
			}

			// Calculate the total width.
			double autoWidth = maxX;
			if (double.IsInfinity(width))
			{
				width = autoWidth;
			}
			else if (autoWidth > width + 0.01)
			{
				width = autoWidth;
				bReevaluate = true;
			}

			// Reevaluate child objects if they need a valid size to layout correctly.
			if (bReevaluate && skipAutoMeasurement == false)
			{
				Debug.IndentLevel++;
				GenerateLayout(width, height, true);
				Debug.IndentLevel--;
			}
			else
			{
				// Calculate the _start dimensions_
				if ((height == 0) || (width == 0))
					Dimensions = new SizeF((float)(width), (float)(1));
				else
				{
				    // The old size is kept so that non-canvas children are scaled from it to the
				    // new size.
				    SizeF prevsize = Dimensions;
					Dimensions = new SizeF((float)width, (float)height);
					foreach (Node node in Children)
					{
						CanvasNode child = node as CanvasNode;
						if (bFoundCanvasChild && child == null && node is FilterNode && node.Children.Count == 1 && node.Children[0] is CanvasNode) 
							child = (CanvasNode)node.Children[0];
						if (child != null)
						{
							// These children are placed only now, because their rectangle resolves
							// against the final parent size. Degenerate rectangles are skipped.
							if (child.box.IsExplicitlyPositioned || child.box.ScaleOnly)
							{
								RectangleF r = child.box.GetContentRectangle(fontsize, Dimensions.Width, Dimensions.Height, child.Dimensions, true);
								if ((r.Width > 0) && (r.Height > 0))
								{
									child.LayoutTransform.Reset();
									child.LayoutTransform.Translate(r.Left, r.Top);

									Debug.IndentLevel++;
									child.GenerateLayout(r.Width, r.Height, true);
									Debug.IndentLevel--;
								}
							}
						}
						else  // Resize all child nodes which are not canvases.
						{
							node.Resize(prevsize, Dimensions);
						}
					}
				}
			}
		}
		#endregion


        private void FillOuterRectangle(Graphics g, Color clr, RectangleF rectOuter, RectangleF rectInner)
        {
            using (Brush b = new SolidBrush(clr))
            {
                // Fills only the frame between the rectangles. The top and bottom strips span the
                // full outer width, and the side strips only the inner height, so the corners are
                // painted once.
                if (rectOuter.Top < rectInner.Top)
                    g.FillRectangle(b, rectOuter.Left, rectOuter.Top, rectOuter.Width, rectInner.Top - rectOuter.Top);
                if (rectOuter.Bottom > rectInner.Bottom)
                    g.FillRectangle(b, rectOuter.Left, rectInner.Bottom, rectOuter.Width, rectOuter.Bottom - rectInner.Bottom);
                if (rectOuter.Left < rectInner.Left)
                    g.FillRectangle(b, rectOuter.Left, rectInner.Top, rectInner.Left - rectOuter.Left, rectInner.Height);
                if (rectOuter.Right > rectInner.Right)
                    g.FillRectangle(b, rectInner.Right, rectInner.Top, rectOuter.Right - rectInner.Right, rectInner.Height);
            }
        }

		private void CanvasNode_PreDraw(GraphicsState gs)
		{
			return;
		}

		private void CanvasNode_Draw(GraphicsState gs)
		{
			// make a bit of _canvas_ 
			RectangleNode_Draw(gs);
		}
	}
}
