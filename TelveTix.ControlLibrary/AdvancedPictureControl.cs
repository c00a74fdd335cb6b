/*
 * Hosts a picture viewer built from nodes on a widget host: an image layer, a bar of debug check
 * boxes, a node-view overlay, a scanline graph, a panner, a histogram and an optional busy
 * indicator. Setting the Image feeds the image node, histogram and scangraph, then RecalcInternals
 * sizes and places the panner and histogram, sets the visible part of the image and repositions
 * the scangraph. Positions use logical coordinates, fractions 0..1 of the image, which
 * LogicalToPhysical and PhysicalToLogical convert to and from client pixels, using either a
 * fit-to-window scale or the panner's selection. The panner selection and dyScan are shared state,
 * read by layout, drag handlers and the scanline lookup.
 */
#region Using directives

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using TelveTix.CorePrimitives;
using TelveTix.CoreUI;

using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.Layout;

using TelveTix.CoreGraphics.NodeLibrary;
using TelveTix.WidgetLibrary;

#endregion // Using directives

namespace TelveTix.ControlLibrary
{
	public class AdvancedPictureControl : System.Windows.Forms.UserControl
	{
		private System.ComponentModel.Container components;
		private WidgetHostControl widgetHostControl;

		private bool debugOverlayAdded = false;

		/// <summary>
		/// Taken from widgetHostControl.Host in the constructor; every node is added through it.
		/// </summary>
		WidgetHost widgetHost;

		/// <summary>
		/// When true the whole image is scaled into the client area and the panner is hidden; when
		/// false the image is shown at one image pixel per screen pixel and the panner picks the
		/// visible part.
		/// </summary>
		private bool   scaleToFit = true;
		private Corner pannerLocation = Corner.TopRight;

		Panner		panner = new Panner();
		HistogramPlot	histogramPlot = new HistogramPlot();

		ScanGraph	scangraph = new ScanGraph();
		/// <summary>
		/// Scanline position as a fraction of image height; the row read is
		/// (int)(dyScan*(Height-1)), so a 401-row image starts on row 200.
		/// </summary>
		double 		dyScan = 0.5d;

		private bool	histogramEnabled;

		NodeView		nodeView = new NodeView();
		CanvasNode		nodeViewCanvas = new CanvasNode();
		ImageNode		imageNode = new ImageNode();

		public enum Corner {TopLeft, TopRight, BottomLeft, BottomRight}
		private			enum Hitcode {None, Widget}

		CanvasNode		busySignal;
		/// <summary>
		/// Counts outstanding busy requests so that nested enable/disable pairs only toggle
		/// visibility on the 0-to-1 and 1-to-0 transitions.
		/// </summary>
		int			cBusySignals = 0;

		public AdvancedPictureControl()
		{
			InitializeComponent();

			panner.HeaderEnabled = true;
			histogramPlot.HeaderEnabled = true;

			// widgetHostControl only exists after InitializeComponent, so this must follow that
			// call.
			widgetHost = widgetHostControl.Host;
			SizeChanged += new EventHandler(AdvancedPictureControl_SizeChanged);

			//Ok, first off add the image node as it is the "back end"
			imageNode.Id = "imagenode";
			widgetHost.Add(imageNode);
			
			//First things first, let's put together our debug switches
			CanvasNode debugSwitchesNode = new CanvasNode();
			LayoutRectangle debugSwitchSizeRect = new LayoutRectangle();
			debugSwitchSizeRect.Width = new LayoutValue(1.0d, LayoutValue.UnitType.Percent);
			debugSwitchSizeRect.Height = new LayoutValue(2.5d, LayoutValue.UnitType.Em);
			debugSwitchesNode.Box.ContentRectangle = debugSwitchSizeRect;
			debugSwitchesNode.Id = "switches";
			debugSwitchesNode.Dimensions = new SizeF(20f, 20f);
			debugSwitchesNode.Visible = true;
			// The three editors below bind to HistogramEnabled, ScanGraphEnabled and ScaleToFit,
			// which are public properties of this control.
			debugSwitchesNode.DataContext = this;
			widgetHost.Add(debugSwitchesNode);
			
			RectangleNode debugSwitchesNodeChild = new RectangleNode();
			debugSwitchesNodeChild.Visible = true;
			debugSwitchesNodeChild.RectangleF = new RectangleF(0, 0, 20, 20);
			debugSwitchesNodeChild.Style.Fill = XmlColor.FromArgb(128, 255,255,255);
			debugSwitchesNode.Add(debugSwitchesNodeChild);

			// One margin frame and one size rectangle are shared by all three editors.
			LayoutFrame debugSwitchMargin = new LayoutFrame(0.25, 0.25, 0.25, 0.25, LayoutValue.UnitType.Em);
			LayoutRectangle debugEditorRect = new LayoutRectangle();
			debugEditorRect.Width = new LayoutValue(11.0d, LayoutValue.UnitType.Em);
			debugEditorRect.Height = new LayoutValue(2.0d, LayoutValue.UnitType.Em);
			BooleanEditor debugSwitchEditor = null;

			debugSwitchEditor = new BooleanEditor("HistogramEnabled", "Show Histogram", Editor.UIStyle.CheckBox);
			debugSwitchEditor.Visible = true;
			debugSwitchEditor.Id = "show_histogram";
			debugSwitchEditor.Box.Inlined = true;
			debugSwitchEditor.Box.Margin = debugSwitchMargin;
			debugSwitchEditor.Box.ContentRectangle = debugEditorRect;
			debugSwitchesNode.Add(debugSwitchEditor);
			debugSwitchEditor.DataContext = null;

			debugSwitchEditor = new BooleanEditor("ScanGraphEnabled", "Show Scangraph", Editor.UIStyle.CheckBox);
			debugSwitchEditor.Visible = true;
			debugSwitchEditor.Id = "show_scangraph";
			debugSwitchEditor.Box.Inlined = true;
			debugSwitchEditor.Box.Margin = debugSwitchMargin;
			debugSwitchEditor.Box.ContentRectangle = debugEditorRect;
			debugSwitchesNode.Add(debugSwitchEditor);
			debugSwitchEditor.DataContext = null;

			debugSwitchEditor = new BooleanEditor("ScaleToFit", "Scale to Fit", Editor.UIStyle.CheckBox);
			debugSwitchEditor.Visible = true;
			debugSwitchEditor.Id = "scaletofit";
			debugSwitchEditor.Box.Inlined = true;
			debugSwitchEditor.Box.Margin = debugSwitchMargin;
			debugSwitchEditor.Box.ContentRectangle = debugEditorRect;
			debugSwitchesNode.Add(debugSwitchEditor);
			debugSwitchEditor.DataContext = null;

			LayoutRectangle nodeViewRect = new LayoutRectangle();
			nodeViewRect.Width = new LayoutValue(1.0d, LayoutValue.UnitType.Percent);
			// The -1.0em offset takes back the 0.5em left and right margins set on the view below.
			nodeViewRect.Width._offset = "-1.0em";
			nodeViewRect.Height = new LayoutValue(2.0d, LayoutValue.UnitType.Em);

			//Set up the rootnodeview's rects
			nodeView.Box.ContentRectangle = nodeViewRect;
			nodeView.Box.Margin = new LayoutFrame(0.5d, 0.5d, 0.5d, 0.5d, LayoutValue.UnitType.Em);
			nodeView.Id = "rootnodeview";

			//Add it as a child of the nodeviewHost
			nodeViewCanvas.Add(nodeView);

			//Set up nodeview host rects
			LayoutRectangle nodeViewHostRect = new LayoutRectangle();
			nodeViewHostRect.Width = new LayoutValue(120.0d, LayoutValue.UnitType.Pixel);
			nodeViewCanvas.Box.ContentRectangle = nodeViewHostRect;
			nodeViewCanvas.Box.Margin = new LayoutFrame(0, 0, 0, 0, LayoutValue.UnitType.Em);
			nodeViewCanvas.Id = "nodeviewHost";

			nodeViewCanvas.Style = new ShapeNodeStyle();
			nodeViewCanvas.Style.Fill = XmlColor.FromArgb(48,255,255,255);
			
			nodeViewCanvas.Visible = true;
			nodeViewCanvas.Dimensions = new SizeF(100f, 100f);
			widgetHost.Add(nodeViewCanvas);

			//Add the scangraph as a canvas node
			scangraph.Id = "scangraph";
			widgetHost.Add(scangraph);

			//And finally add the panner
			panner.Id = "panner";
			widgetHost.Add(panner, true);

			//And the histogramPlot
			histogramPlot.Id = "histogram";
			widgetHost.Add(histogramPlot, true);

			// Load our busy-signal
			//
			try
			{
				// Any failure while loading the resource is swallowed, leaving busySignal null;
				// enableBusySignal checks for null before touching it.
				busySignal = (CanvasNode)Node.Deserialize(ResManager.GetStream(this, "busy.xml"), this, true, null);

				busySignal.Visible = false;
				widgetHost.Add(busySignal);
			}
			catch (Exception )
			{
			}

			// Set some delegates
			//
			scangraph.DragValidate += new ScanGraph.DragValidator(scangraph_DragValidate);
			scangraph.DragNotify += new ScanGraph.DragNotifyHandler(scangraph_DragNotify);
			panner.SelectionChanged += new Panner.SelectionChangeHandler(panner_SelectionChanged);

			// Add the debug overlay
			AddDebugOverlay();
		}

		private void AddDebugOverlay()
		{
			// Guard so the label and editor are added only once.
			if (!debugOverlayAdded)
			{
				// Lets add a twerky little widget that controls the isometric separation
				//
				TextEdit isometricLabel = new TextEdit();
				// Editor for a double, bound below to IsometricSeparation on the widget host
				// rather than on this control.
				Editor isometricEditor = Factory.CreateObjectEditor(typeof(double), true, Editor.UIStyle.CheckBox);

				isometricLabel.Id = "isometriclabel";
				isometricEditor.Id = "isometriceditor";

				isometricLabel.Text = "isometric separation";
				isometricEditor.Binding = "IsometricSeparation";
				isometricEditor.DataContext = widgetHost;

				// Position
				LayoutRectangle layoutLabel = new LayoutRectangle();
				LayoutRectangle layoutEditor = new LayoutRectangle();
				LayoutFrame		margin = new LayoutFrame(0, 0.5, 0.5, 0, LayoutValue.UnitType.Em);

				layoutLabel.Width = new LayoutValue(100, LayoutValue.UnitType.Pixel);
				layoutLabel.Height = new LayoutValue(2, LayoutValue.UnitType.Em);

				layoutEditor.Width = new LayoutValue(130, LayoutValue.UnitType.Pixel);
				layoutEditor.Height = new LayoutValue(2, LayoutValue.UnitType.Em);

				isometricLabel.Box.ContentRectangle = layoutLabel;
				isometricLabel.Box.Margin = margin;
				isometricEditor.Box.ContentRectangle = layoutEditor;
				isometricEditor.Box.Inlined = true;
				isometricEditor.Box.Margin = margin;

				isometricLabel.Visible = true;
				isometricLabel.ReadProtect = true;
				isometricEditor.Visible = true;
				isometricEditor.LazyNotification = false;

				// Let's inline it
				//
				isometricLabel.Box.Inlined = true;
				isometricLabel.BackgroundColor = Color.FromArgb(48,255,255,255);
				isometricEditor.Box.Inlined = true;

				// And add the label & editor
				//
				widgetHost.Add(isometricLabel);
				widgetHost.Add(isometricEditor);

				debugOverlayAdded = true;
			}
		}


		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null) 
				{
					components.Dispose();
				}
				if (imageNode != null)
				{
					imageNode.Image = null;
					imageNode = null;
				}
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.widgetHostControl = new WidgetHostControl();
			this.SuspendLayout();
			// 
			// widgetHostControl
			// 
			this.widgetHostControl.Anchor = (((AnchorStyles.Top | AnchorStyles.Bottom) 
				| AnchorStyles.Left) 
				| AnchorStyles.Right);
			this.widgetHostControl.Location = new System.Drawing.Point(0, 0);
			this.widgetHostControl.Name = "widgetHostControl";
			this.widgetHostControl.Size = new System.Drawing.Size(696, 392);
			this.widgetHostControl.TabIndex = 0;
			// 
			// AdvancedPictureControl
			// 
			this.Controls.Add(this.widgetHostControl);
			this.Name = "AdvancedPictureControl";
			this.Size = new System.Drawing.Size(696, 392);
			this.ResumeLayout(false);
		}
		#endregion

		public Image Image
		{
			get {return imageNode.Image;}
			set
			{
				// Order matters: histogram and scangraph are rebuilt from the new image first,
				// then RecalcInternals runs with imageChanged true so the panner background picks
				// up the new image.
				imageNode.EnableSmartCache = true;
				imageNode.Image = value;
				imageNode.Visible = true;

				if (HistogramEnabled)
				{
					histogramPlot.Histogram = new Histogram(value);
				}

				if (ScanGraphEnabled && null != value)
				{
					// The row comes from dyScan, so the scanline keeps its relative height across
					// image changes.
					scangraph.SetScanlineData((Bitmap)value, (int)(dyScan*(Image.Height-1)));
				}

				RecalcInternals(true, true);

				SafeInvalidate();
			}
		}

		public Node GraphOverlay
		{
			get { return nodeView.NodeElement; }
			set 
			{
				nodeView.NodeElement = value;
				// The view is shown only while an overlay is set; RecalcInternals then reruns
				// layout and ShowHideChildren.
				nodeView.Visible = !(value == null);
				RecalcInternals(false, false);

				SafeInvalidate();
			}
		}

		private void enableBusySignal(bool enable)
		{
			if (enable)
			{
				// Pre-increment and pre-decrement: after two enables and one disable the counter
				// is 1 and the signal stays visible.
				if (1 == ++cBusySignals && busySignal != null)
				{
					busySignal.Visible = true;
				}
			}
			else
			{
				if (0 == --cBusySignals && busySignal != null)
				{
					busySignal.Visible = false;
				}
			}
		}

		/// <summary>
		/// Delegate matching enableBusySignal so it can be passed to AsyncCall.AutoInvoke with a
		/// boxed argument array.
		/// </summary>
		private delegate void _enableBusySignal(bool enable);

		public void EnableBusySignal(bool enable)
		{
			AsyncCall.AutoInvoke( this, false, new _enableBusySignal(enableBusySignal), new object[] { enable } );
		}

		#region Properties

		public bool AutoDispose
		{
			get { return imageNode.AutoDispose;}
			set { imageNode.AutoDispose = value;}
		}

		public System.Drawing.Drawing2D.InterpolationMode InterpolationMode
		{
			get {return imageNode.InterpolationMode;}
			set {imageNode.InterpolationMode = value; SafeInvalidate();}
		}

		public bool ScaleToFit
		{
			get { return scaleToFit; }
			set 
			{ 
				scaleToFit = value;
				// Panning has no meaning while the whole image is fitted, so the panner is shown
				// only when scaling is off.
				panner.Visible = !value;

				RecalcInternals(false, false);
				SafeInvalidate();
			}
		}

		public bool HistogramEnabled
		{
			get { return histogramEnabled; }
			set
			{
				histogramEnabled = value;
				histogramPlot.Visible = value;
				// The histogram is recomputed from the current image each time it is switched on,
				// not cached.
				if (histogramEnabled)
				{
					histogramPlot.Histogram = new Histogram(imageNode.Image);
				}

				SafeInvalidate();
			}
		}

		public bool ScanGraphEnabled
		{
			// The enabled state is stored only as the scangraph's visibility.
			get {return scangraph.Visible; }
			set
			{
				scangraph.Visible = value;
				if (null != Image)
				{
					if (value)
					{
						scangraph.SetScanlineData((Bitmap) Image, (int)(dyScan*(Image.Height-1)));
					}
				}
				SafeInvalidate();
			}
		}

		public Corner PannerLocation
		{
			get { return pannerLocation; }
			// RecalcInternals applies the corner only while the panner has no width yet, so after
			// first placement a new corner does not move it.
			set { pannerLocation = value; RecalcInternals(false, false); SafeInvalidate(); }
		}

		#endregion

		#region Private Methods
		private void SafeInvalidate()
		{
			// Called off the control's thread it returns without repainting.
			if (InvokeRequired)
				return;
			Invalidate();
		}

		/// <summary>
		/// Maps logical (0..1) image coordinates to client pixels. In fit mode s is the limiting
		/// scale: client 800x400, image 400x400 gives caspect 2 &gt; iaspect 1, so s = sy = 1, the
		/// image is centred with a 200 px left offset, and dx = 1 lands at 599. In pan mode the
		/// scale is 1 and the selection shifts the image: w = 1000, client width 500, selection
		/// left 0.25 and width 0.5 put dx = 0.25 at about x = 0.
		/// </summary>
		private PointF LogicalToPhysical(double dx, double dy)
		{
			if (null !=  imageNode.Image)
			{
				Rectangle r = ClientRectangle;
				int		w = imageNode.Image.Width, h = imageNode.Image.Height;

				// Determine scale factors
				//
				if (scaleToFit)
				{
					double iaspect = (double)w / h;
					double sx = (double) r.Width /		w;
					double sy = (double) r.Height/		h;
					double caspect = (double) r.Width /  r.Height;
					double s  = caspect > iaspect ? sy : sx;
					return new PointF((float)(r.Left+0.5*(r.Width-w*s)+s*dx*(w-1)),
						(float)(r.Top+0.5*(r.Height-h*s)+s*dy*(h-1)));
				}
				else
				{
					return new PointF((float)(r.Left+0.5*(r.Width-w*panner.Selection.Width)-panner.Selection.Left*w+dx*(w-1)),
						(float)(r.Top+0.5*(r.Height-h*panner.Selection.Height)-panner.Selection.Top*h+dy*(h-1)));
				}
			}
			// No image: every point maps to the origin.
			return new PointF(0, 0);
		}

		/// <summary>
		/// Exact inverse of LogicalToPhysical, using the same scale choice and the same (w-1) and
		/// (h-1) spans.
		/// </summary>
		private PointF PhysicalToLogical(double dx, double dy)
		{
			 if (null != imageNode.Image)
			{
				Rectangle r = ClientRectangle;
				int		w = imageNode.Image.Width, h = imageNode.Image.Height;

				// Determine scale factors
				//
				if (scaleToFit)
				{
					double iaspect = (double)w / h;
					double sx = (double) r.Width /		w;
					double sy = (double) r.Height/		h;
					double caspect = (double) r.Width /  r.Height;
					double s  = caspect > iaspect ? sy : sx;
					return new PointF((float)((dx - r.Left-0.5*(r.Width-w*s))/s/(w-1)),
						(float)((dy - r.Top-0.5*(r.Height-h*s))/s/(h-1)));
				}
				else
				{
					return new PointF((float)((dx - r.Left-0.5*(r.Width-w*panner.Selection.Width)+panner.Selection.Left*w)/(w-1)),
						(float)((dy - r.Top-0.5*(r.Height-h*panner.Selection.Height)+panner.Selection.Top*h)/(h-1)));
				}
			}
			return new PointF(0, 0);
		}

		/// <summary>
		/// The graph spans the displayed image width at the dyScan row and is 64 px tall; normally
		/// it sits above the scanline (top = y-64), inverted it hangs below it (top = y). The +0.5
		/// rounds to the nearest pixel.
		/// </summary>
		private void RecalcScangraphPosition()
		{
			if (null != imageNode.Image)
			{
				// Position scangraph
				//
				PointF	p = LogicalToPhysical(0, dyScan);
				PointF	q = LogicalToPhysical(1, dyScan);
				bool	inverted = scangraph.Inverted;
				scangraph.Placement = new Rectangle((int)(p.X+0.5), inverted ? (int)(p.Y+0.5) : (int)(p.Y-64+0.5), (int)(q.X-p.X+0.5), 64);
			}
		}

		/// <summary>
		/// Recomputes all layout from the image and client size; imageChanged refreshes the panner
		/// background, and sizeChanged is not read here.
		/// </summary>
		private void RecalcInternals(bool imageChanged, bool sizeChanged)
		{
			if (imageChanged)
			{
				panner.BackgroundImage = imageNode.Image;
			}

			// Compute panner size
			//
			Rectangle r = ClientRectangle;
			if (null != imageNode.Image)
			{
				//---------------------
				// PANNER
				//
				// Align the panner max dimension to 120 pixels
				//
				int		w = imageNode.Image.Width;
				int		h = imageNode.Image.Height;
				double	iaspect = (double)w / h;
				double	pdim = 120.0;
				int		pw, ph;

				// The panner's longer side is 120 px: a 1600x900 image (aspect about 1.78) gives
				// pw 120 and ph (int)(67.5+0.5) = 68.
				if (iaspect > 1)
				{
					pw = (int)(pdim);
					ph = (int)(pdim/iaspect+0.5);
				}
				else
				{
					ph = (int)(pdim);	
					pw = (int)(pdim*iaspect+0.5);
				}

				// Position Panner at the chosen corner
				//
				Rectangle pr = panner.Placement;
				// A zero width means the panner was never placed, so it goes to the chosen corner
				// 10 px in; after that its location is kept and only its size follows the image.
				if (0 >= pr.Width)
				{
					switch (PannerLocation)
					{
						case Corner.TopLeft:	panner.Placement = new Rectangle(  r.Left+10,   r.Top+10,    pw, ph);	break;
						case Corner.TopRight:	panner.Placement = new Rectangle(r.Right-pw-10,   r.Top+10,    pw, ph);	break;
						case Corner.BottomLeft:	panner.Placement = new Rectangle(  r.Left+10, r.Bottom-ph-10, pw, ph);	break;
						case Corner.BottomRight: panner.Placement = new Rectangle(r.Right-pw-10, r.Bottom-ph-10, pw, ph);	break;
					}
				}
				else
				{
					panner.Placement = new Rectangle(panner.Placement.Location.X, panner.Placement.Location.Y, pw, ph);
				}

				//---------------------
				// HISTOGRAM
				//
				if (0 >= histogramPlot.Placement.Width)
				{
					int hw = 280;
					int hh = 90;

					histogramPlot.Placement = new Rectangle(r.Left+(r.Width-hw)/2, r.Bottom-hh-10, hw, hh);
				}

				//---------------------
				// VIEWPORT
				//
				if (scaleToFit)
				{
					panner.Selection = new RectangleF(0, 0, 1, 1);
				}
				else
				{
					// Visible fraction is client size over image size, capped at 1; the selection
					// keeps its centre but is clamped inside the image. Image width 2000, client
					// 500: ox = 0.25, and a centre of 0.9 gives x = bound(0.775, 0, 0.75) = 0.75.
					double ox = (double)r.Width / w;
					double oy = (double)r.Height / h;
					ox = Macro.min(ox, 1);
					oy = Macro.min(oy, 1);

					double cx = panner.Selection.Left + panner.Selection.Width/2;
					double cy = panner.Selection.Top + panner.Selection.Height/2;
					double x = Macro.bound(cx-ox/2, 0, 1-ox);
					double y = Macro.bound(cy-oy/2, 0, 1-oy);

					panner.Selection = new RectangleF((float)x, (float)y, (float)ox, (float)oy);
				}

				// Compute display image rectangle
				//
				PointF	pts = LogicalToPhysical(panner.Selection.Left, panner.Selection.Top);
				PointF	pte = LogicalToPhysical(panner.Selection.Right, panner.Selection.Bottom);
				imageNode.RectfDst = new RectangleF(pts, new SizeF(pte.X-pts.X, pte.Y-pts.Y));

				// Position scangraph
				//
				RecalcScangraphPosition();
			}

			// Refresh after all placements so the host redraws with the new layout.
			nodeView.ShowHideChildren(true, true);
			widgetHost.Refresh();
		}

		// Helper to fill an outer rect except the interior given by inner rect
		//
		private void FillOuterRectangle(Graphics g, Color clr, Rectangle rectOuter, Rectangle rectInner)
		{
			using (Brush fb = new SolidBrush(clr))
			{
				if (rectOuter.Top < rectInner.Top)
					g.FillRectangle(fb, rectOuter.Left, rectOuter.Top, rectOuter.Width, rectInner.Top-rectOuter.Top);
				if (rectOuter.Bottom > rectInner.Bottom)
					g.FillRectangle(fb, rectOuter.Left, rectInner.Bottom, rectOuter.Width, rectOuter.Bottom-rectInner.Bottom);
				if (rectOuter.Left < rectInner.Left)
					g.FillRectangle(fb, rectOuter.Left, rectInner.Top, rectInner.Left-rectOuter.Left, rectInner.Height);
				if (rectOuter.Right > rectInner.Right)
					g.FillRectangle(fb, rectInner.Right, rectInner.Top, rectOuter.Right-rectInner.Right, rectInner.Height);
			}
		}

		private void panner_SelectionChanged(Panner panner)
		{
			// The source rectangle is the panner selection scaled to the image's pixel bounds.
			imageNode.RectfSrc = this.panner.GetScaledSelectionF(new Rectangle(0, 0, imageNode.Image.Width, imageNode.Image.Height), false);
			RecalcScangraphPosition();
		}

		/// <summary>
		/// Keeps a dragged scangraph within the displayed image's vertical extent. Passing the top
		/// pins it to the top edge and flips it to inverted; reaching the bottom pins its bottom
		/// edge and clears inverted.
		/// </summary>
		private Rectangle scangraph_DragValidate(Rectangle rect, ref bool inverted)
		{
			// Position scangraph
			//
			PointF	p = LogicalToPhysical(0, 0);
			PointF	q = LogicalToPhysical(1, 1);

			if (!scaleToFit)
			{
				p = LogicalToPhysical(panner.Selection.Left, panner.Selection.Top);
				q = LogicalToPhysical(panner.Selection.Right, panner.Selection.Bottom);
			}

			int t = (int)(p.Y+0.5);
			int b = (int)(q.Y+0.5);

			if (rect.Top < t)
			{
				if (!inverted)
					inverted = true;
				rect.Location = new Point(rect.Left, t);
			}
			else if (rect.Bottom >= b)
			{
				rect.Location = new Point(rect.Left, b-rect.Height);
				if (inverted)
					inverted = false;
			}
			return rect;
		}

		private void scangraph_DragNotify()
		{
			if (null != imageNode.Image)
			{
				Rectangle r = scangraph.Placement;
				// The anchored edge is the scanline: top when inverted, bottom otherwise, matching
				// RecalcScangraphPosition.
				int y = scangraph.Inverted ? r.Top : r.Bottom;
				PointF p = PhysicalToLogical(r.Left, y);
				// Clamped to 0..1 so the computed row always lies inside the image.
				dyScan = Macro.bound(p.Y, 0, 1);
				scangraph.SetScanlineData((Bitmap)imageNode.Image, (int)(dyScan*(Image.Height-1)));
			}
		}

		private void AdvancedPictureControl_SizeChanged(object sender, System.EventArgs e)
		{
			// imageChanged is false, so the panner background is not reassigned on resize.
			RecalcInternals(false, true);
		}

		#endregion
	}
}
