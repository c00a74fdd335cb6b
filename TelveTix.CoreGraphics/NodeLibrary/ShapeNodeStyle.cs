using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;
using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics.NodeLibrary
{
	/// <summary>
	/// Style information relating to a node on a page
	/// </summary>
	public class ShapeNodeStyle
	{
		#region Constructors

		/// <summary>
		/// Serializable
		/// </summary>
		public ShapeNodeStyle()
		{
		}

		/// <summary>
		/// Deep copy
		/// </summary>
		/// <returns>A copy of this instance</returns>
		public ShapeNodeStyle Clone()
		{
			// The constructor only takes the ARGB values, so both colour strings are copied
			// afterwards; this keeps the full serialized form of each colour in the copy, not just
			// its channels.
			ShapeNodeStyle style = new ShapeNodeStyle(xclrFill.Color, xclrStroke.Color, strokeThickness);
			style._fillString = _fillString;
			style._strokeString = _strokeString;
			return style;
		}

		/// <summary>
		/// Constructor with parameters
		/// </summary>
		/// <param name="fill">Color to fill the node with</param>
		/// <param name="stroke">Color to stroke the node with</param>
		/// <param name="strokeThickness">Thickness of stroke</param>
		public ShapeNodeStyle(Color fill, Color stroke, float strokeThickness)
		{
			// Colours are rebuilt channel by channel from the System.Drawing values, so a named or
			// system colour is stored only as its ARGB value.
			xclrFill = XmlColor.FromArgb(fill.A, fill.R, fill.G, fill.B);
			xclrStroke = XmlColor.FromArgb(stroke.A, stroke.R, stroke.G, stroke.B);
			this.strokeThickness = strokeThickness;
		}

		#endregion

		#region fields
		/// <summary>
		/// Both colours default to fully transparent, so a default style is not Visible, and
		/// CreateStroke and CreateFillBrush return null for it.
		/// </summary>
		private XmlColor xclrFill = XmlColor.FromArgb(0,0,0,0);
		private XmlColor xclrStroke = XmlColor.FromArgb(0,0,0,0);
		private float strokeThickness = 1.0f;
		#endregion

		#region Properties

		/// <summary>
		/// Color used to render fill of page items that are rectangles or ellipses
		/// </summary>
		[Display("Fill Color", 0)]
		[XmlAttribute("fill")]
		public string _fillString { get { return xclrFill._colorstring; } set { xclrFill._colorstring = value; } }

		/// <summary>
		/// Color used to render fill of page items that are rectangles or ellipses
		/// </summary>
		[XmlIgnore]
		public XmlColor Fill { get { return xclrFill; } set { xclrFill = value; } }

		/// <summary>
		/// Stroke color
		/// </summary>
		[XmlAttribute("stroke")]
		[Display("Stroke Color", 1)]
		public string _strokeString { get { return xclrStroke._colorstring; } set { xclrStroke._colorstring = value; } }
		
		/// <summary>
		/// Stroke color
		/// </summary>
		[XmlIgnore]
		public XmlColor Stroke { get { return xclrStroke; } set { xclrStroke=value; } }

		/// <summary>
		/// Stroke width
		/// </summary>
		[XmlAttribute("stroke-thickness")]
		public float StrokeThickness
		{
			get { return this.strokeThickness; }
			set { this.strokeThickness = value; }
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Returns true if the fillstyle is visible (non-zero alpha)
		/// </summary>
		[XmlIgnore]
		public bool Visible
		{
			get
			{
				Color fill = Fill.Color;
				Color stroke = Stroke.Color;
				// Invisible only when there is no fill and the stroke would not draw. This matches
				// the test CreateStroke uses for returning null.
				if(fill.A==0 && (stroke.A==0 || strokeThickness<=0.0f))
					return false;
				else
					return true;
			}
		}

		/// <summary>
		/// Create a pen to draw with using the parameters set in this class
		/// </summary>
		/// <param name="contextNode">The context for the locating of any gradient/pattern node</param>
		/// <returns>A Pen object is returned to the calling procedure</returns>
		public Pen CreateStroke(Node contextNode)
		{
			Pen pen = null;
			Color xclr = Stroke.Color;
			if(xclr.A!=0 && strokeThickness>0.0f)
			{
				// When the stroke names a gradient, the pen takes the colour of that gradient's
				// first stop, because a Pen here carries one colour. If the id resolves to no
				// gradient node, the pen stays null.
				if(Stroke.Url!=string.Empty && Stroke.Url!=null)
				{
					// retrieve the gradient/pattern node specified for use as the pen color (or closest approximation)
					Node node = contextNode.FindChildById(Stroke.Url);
					if(node is RadialGradientNode)
					{
						// radial gradient
						RadialGradientNode radial = (RadialGradientNode)node;
						// Radial is tested before GradientNode because, judging by the cast at
						// 207, radial gradients also derive from GradientNode.
						GradientStop stop = (GradientStop)radial.Stops[0];
						pen = new Pen(stop.Color.Color, this.StrokeThickness);
					}
					else if(node is GradientNode)
					{
						// linear gradient
						GradientNode gradient = (GradientNode)node;
						GradientStop stop = (GradientStop)gradient.Stops[0];
						pen = new Pen(stop.Color.Color, this.StrokeThickness);
					}
				}
				else
				{
					pen = new Pen(Stroke.Color, this.StrokeThickness);
				}
			}
			return pen;
		}

		/// <summary>
		/// Convert a gradient/fill's tile method to a System.Drawing.Drawing2D.WrapMode enum member
		/// </summary>
		/// <param name="tileMethod">The tile method as an enum member</param>
		/// <returns>The System.Drawing.Drawing2D.WrapMode enum member</returns>
		private WrapMode WrapModeFromTileMethod(GradientNode.TileMethodEnum tileMethod)
		{
			WrapMode wrapMode = WrapMode.Tile;

			switch(tileMethod)
			{
				// Hold maps to the same mode as Reflect. The hold look comes from the padded end
				// stops built in CreateFillBrush, not from the wrap mode.
				case GradientNode.TileMethodEnum.Hold:
					wrapMode = WrapMode.TileFlipXY;
					break;
				case GradientNode.TileMethodEnum.Reflect:
					wrapMode = WrapMode.TileFlipXY;
					break;
				case GradientNode.TileMethodEnum.Repeat:
					wrapMode = WrapMode.Tile;
					break;
				default:
					wrapMode = WrapMode.TileFlipXY;
					break;
			}

			return wrapMode;
		}

		/// <summary>
		/// Create a brush to fill with using the parameters set in this class
		/// </summary>
		/// <param name="contextNode">The context for the locating of any gradient/pattern node</param>
		/// <returns>A Brush object is returned to the calling procedure</returns>
		public Brush CreateFillBrush(Node contextNode)
		{
			// supported color fill methods:
			//   solid (this.FillParam.Solid)
			//   linear gradient (this.FillParam.GradientLinear)
			//   radial gradient (this.FillParam.GradientRadial)

			/* solid fills depend upon the alpha component to be set (other continuing params are ignored):
			 * if alpha is zero then the fill is disabled
			 * if alpha is greater than zero and no gradients are active then a solid fill is created at the appropriate alpha
			 * if a gradient is active then the action of the alpha is to ignore the appropriate layer of the master fill enum
			 */

			Brush brush = null;

			Color xclr = Fill.Color;
			// A zero fill alpha disables the fill even when a gradient is named, so the alpha acts
			// as an on/off switch for gradients too.
			if(xclr.A!=0)
			{
				if(Fill.Url!=string.Empty && Fill.Url!=null)
				{
					GradientNode gradientNode = (GradientNode)contextNode.FindChildById(Fill.Url);
					RectangleF boundingRect = contextNode.BoundingBox;

					// A missing gradient node or an empty bounding box leaves the brush null
					// rather than falling back to a solid fill.
					if(gradientNode!=null && !boundingRect.IsEmpty)
					{
						if(gradientNode is LinearGradientNode)
						{
							bool hold = (gradientNode.TileMethod==GradientNode.TileMethodEnum.Hold);
							// For hold, the gradient vector is lengthened by 5 lengths on each
							// side, 11 lengths in all. Stop offsets are then squeezed into the
							// middle eleventh: offset 0 maps to 5/11 and offset 1 to 6/11.
							float expanded = hold ? 5.0f : 0.0f;
							float range = hold ? (expanded*2.0f)+1.0f : 1.0f;

							// linear gradient
							LinearGradientNode linearGradientNode = (LinearGradientNode)gradientNode;
							float x1 = linearGradientNode.X1;
							float y1 = linearGradientNode.Y1;
							float x2 = linearGradientNode.X2;
							float y2 = linearGradientNode.Y2;

							// now because the GDI+ gradients are non-normalized, we need to first
							// expand the endpoints of the gradient if gradient hold mode is set
							// to the multiple of the length of the gradient vector; this causes
							// GDI+ to clip off the border of the fill where the original gradient hands off
							float dx = x2 - x1;
							float dy = y2 - y1;
							x1 -= dx * expanded;
							y1 -= dy * expanded;
							x2 += dx * expanded;
							y2 += dy * expanded;

							// create our gradient brush
							LinearGradientBrush linearGradientBrush = new LinearGradientBrush(new PointF(x1, y1), new PointF(x2, y2), Color.Red, Color.Blue);

							// transform this gradient according to our units/gradient transform properties
							switch(linearGradientNode.CoordinateSpaceUnits)
							{
								case Node.CoordinateSpace.Current:
									// the gradient object currently exists in screen space
									// thus we set the Transform property directly
									linearGradientBrush.MultiplyTransform(linearGradientNode.GradientTransform.StandardMatrix,
										MatrixOrder.Append);
									break;
								// This matrix maps the unit square onto the shape's bounding box.
								// Example: a box at (10,20) of size 100x50 sends (1,1) to
								// (110,70). The gradient transform is appended after it, so that
								// transform acts in screen units.
								case Node.CoordinateSpace.NormalizedBoundingBox:
									// the gradient object is normalized to the bounding box of the fill object
									// therefore we must stretch it to the bounding box of the shape
									Matrix normalizedToScreenSpace = new Matrix(boundingRect.Width, 0, 0, boundingRect.Height, boundingRect.X, boundingRect.Y);
									linearGradientBrush.MultiplyTransform(normalizedToScreenSpace, MatrixOrder.Append);
									normalizedToScreenSpace.Dispose();
									linearGradientBrush.MultiplyTransform(linearGradientNode.GradientTransform.StandardMatrix,
										MatrixOrder.Append);
									break;
								default:
									throw new Exception("unknown coordinate space specified for gradient node");
							}

							// paint our stops into the brush
							float[] positions = new float[gradientNode.Stops.Count + (hold ? 2 : 0)];
							Color[] colors = new Color[gradientNode.Stops.Count + (hold ? 2 : 0)];
							if (hold)
							{
								positions[0] = 0.0f;
								positions[gradientNode.Stops.Count + 1] = 1.0f;
								colors[0] = ((GradientStop)gradientNode.Stops[0]).Color.Color;
								colors[gradientNode.Stops.Count + 1] = ((GradientStop)gradientNode.Stops[gradientNode.Stops.Count-1]).Color.Color;
							}
							for (int i = 0; i < gradientNode.Stops.Count; i++)
							{
								GradientStop stop = (GradientStop)gradientNode.Stops[i];
								int pos = hold ? i + 1 : i;
								positions[pos] = (stop.Offset + expanded) / range;
								colors[pos] = stop.Color.Color;
							}
							
							// create our blend object and add in the positions and colors in the correct order
							ColorBlend colorBlend = new ColorBlend();
							colorBlend.Positions = positions;
							colorBlend.Colors = colors;
							// ColorBlend requires its first position to be 0 and its last to be 1.
							// Without hold, the stop offsets themselves must start at 0 and end at
							// 1.
							linearGradientBrush.InterpolationColors = colorBlend;

							// set up the wrap mode
							linearGradientBrush.WrapMode = this.WrapModeFromTileMethod(linearGradientNode.TileMethod);

							// assign our object to the return output
							brush = linearGradientBrush;

						}
						else
						{
							// its a radial gradient
							RadialGradientNode radial = (RadialGradientNode)gradientNode;
							bool hold = (radial.TileMethod == GradientNode.TileMethodEnum.Hold);
							float expanded = hold ? 5.0f : 0.0f;
							// For a radial hold, only the outside is padded: the circle radius
							// grows to 6 times the radius, and offsets are divided by 6. An offset
							// of 1 becomes position 1 - 1/6, about 0.83.
							float range = hold ? expanded + 1.0f : 1.0f;

							// create circular bounds path for use as the radial gradient path
							GraphicsPath circlePath = new GraphicsPath();
							float xtendProp = radial.Radius + (expanded * radial.Radius);
							PointF[] propPoint = new PointF[]{new PointF(radial.Cx, radial.Cy),
								                                 new PointF(radial.Fx, radial.Fy)};
							circlePath.AddEllipse(propPoint[0].X-xtendProp, propPoint[0].Y-xtendProp,
								xtendProp*2.0f, xtendProp*2.0f);

							// bring this path into the correct coordinate space
							switch(radial.CoordinateSpaceUnits)
							{
								case Node.CoordinateSpace.Current:
									// only the gradient transform applies since everything is in "current" space
									circlePath.Transform(radial.GradientTransform.StandardMatrix);
									radial.GradientTransform.TransformPoints(propPoint);
									break;
								case Node.CoordinateSpace.NormalizedBoundingBox:
									Matrix2D normalizedToScreenSpace = new Matrix2D(new Matrix(boundingRect.Width, 0, 0, boundingRect.Height, boundingRect.X, boundingRect.Y));
									normalizedToScreenSpace.Multiply(radial.GradientTransform);
									circlePath.Transform(normalizedToScreenSpace.StandardMatrix);
									normalizedToScreenSpace.TransformPoints(propPoint);
									normalizedToScreenSpace.StandardMatrix.Dispose();
									break;
								default:
									throw new Exception("unknown coordinate space specified for gradient node");
							}

							// create our path based gradient brush
							PathGradientBrush pathGradientBrush = new PathGradientBrush(circlePath);
							circlePath.Dispose();

							// paint our stops into the brush (need to reverse stops since GDI+ gradient goes from outer to inner)
							float[] positions = new float[radial.Stops.Count + (hold ? 1 : 0)];
							Color[] colors = new Color[radial.Stops.Count + (hold ? 1 : 0)];
							if (hold)
							{
								positions[0] = 0.0f;
								// For hold, the outermost slot repeats the last stop colour, which
								// fills the enlarged ring outside the original radius.
								colors[0] = ((GradientStop)radial.Stops[radial.Stops.Count - 1]).Color.Color;
							}
							for (int i = 0; i < radial.Stops.Count; i++)
							{
								GradientStop stop = (GradientStop)radial.Stops[radial.Stops.Count-1-i];
								int pos = hold ? i + 1 : i;
								// Positions are clamped to [0,1] so offsets outside that range
								// cannot break the blend.
								positions[pos] = Macro.bound(1.0f - (stop.Offset / range), 0.0f, 1.0f);
								colors[pos] = stop.Color.Color;
							}
							ColorBlend colorBlend = new ColorBlend();
							colorBlend.Positions = positions;
							colorBlend.Colors = colors;
							pathGradientBrush.InterpolationColors = colorBlend;

							// now set our fill point and the wrap mode
							pathGradientBrush.CenterPoint = propPoint[0];
							pathGradientBrush.WrapMode = this.WrapModeFromTileMethod(radial.TileMethod);

							// assign our object to the return output
							brush = pathGradientBrush;
						}
					}
				}
				else
				{
					// its a solid fill
					brush = new SolidBrush(Fill.Color);
				}
			}

			return brush;
		}

		#endregion
	}
}
