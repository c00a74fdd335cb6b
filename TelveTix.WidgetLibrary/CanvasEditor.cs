/*
 * An editor widget that shows the bound canvas scaled to fill its client rectangle and edits it by
 * dragging. A press records its point in canvas units. When the host starts a drag, a shape under
 * that point is moved, or else a new stroke is begun, as the canvas attribute's type allows. Each
 * drag step updates the moved shape's transform or adds a sample to the stroke. At the end of the
 * drag, a cancel restores the previous state, and a completed drag is reported through
 * NotifyChange.
 */
using System;
using System.Drawing;

using TelveTix.CorePrimitives;
using TelveTix.CoreGraphics;
using TelveTix.CoreGraphics.Layout;
using TelveTix.CoreGraphics.NodeLibrary;
using TelveTix.CoreUI;
using GraphicsState = TelveTix.CoreGraphics.GraphicsState;

namespace TelveTix.WidgetLibrary
{
	/// <summary>
	/// Edits a canvas property (a unit-square canvas drawn over the image by its filter): shows the
	/// canvas scaled into the editor, moves its shapes and draws new strokes on it by dragging.
	/// </summary>
	public class CanvasEditor : Editor
	{
		private CanvasNode canvas;
		/// <summary>
		/// FullEditor allows both moving and drawing, Strokes turns off moving, and Shapes turns
		/// off drawing; FullEditor is also the value used when the property has no attribute.
		/// </summary>
		private CanvasAttribute.CanvasType canvasType = CanvasAttribute.CanvasType.FullEditor;

		private PointF ptDown;
		private Node moving;
		private Matrix2D transformSaved;
		private StrokeNode stroke;

		public CanvasEditor(UIStyle uistyle)
		{
			VisualStyle = uistyle;

			Draw += new Node.DrawHandler(CanvasEditor_Draw);
			Hittest += new HittestHandler(CanvasEditor_Hittest);
			MouseDown += new MouseDownHandler(CanvasEditor_MouseDown);
			BeginDrag += new BeginDragHandler(CanvasEditor_BeginDrag);
			Drag += new DragHandler(CanvasEditor_Drag);
			EndDrag += new EndDragHandler(CanvasEditor_EndDrag);
		}

		public override bool IsSupportedType(Type type)
		{
			return typeof(CanvasNode).IsAssignableFrom(type);
		}

		/// <summary>
		/// Does nothing without a context or with an empty Binding, in which case the previous
		/// canvas stays in place.
		/// </summary>
		public override void OnDataContextChange(bool typechange)
		{
			object obj = ActiveDataContext;
			if (obj != null && string.Empty != Binding)
			{
				canvas = (CanvasNode)DataBinding.GetProperty(obj, Binding);

				CanvasAttribute attrib = (CanvasAttribute)DataBinding.GetAttribute(obj, Binding, typeof(CanvasAttribute));
				canvasType = (attrib != null) ? attrib.Type : CanvasAttribute.CanvasType.FullEditor;

				Box.Min = new LayoutSize(12, 8, LayoutValue.UnitType.Em);
				Invalidate();
			}
		}

		// Position in canvas units (0..1 across the editor) of a point in host pixels
		private PointF ToCanvas(int x, int y)
		{
			PointF pt = Convert(new Point(x, y), Node.ConversionMask_HostToNode);
			Rectangle rect = ClientRectangle;
			// Dividing by at least 1 guards an empty rectangle; in a 200 by 100 editor at the
			// origin, local point (50, 25) maps to (0.25, 0.25).
			return new PointF((pt.X - rect.Left) / Macro.max(rect.Width, 1), (pt.Y - rect.Top) / Macro.max(rect.Height, 1));
		}

		private Node ShapeAt(PointF pt)
		{
			// Walks the children from last to first, so the last added child under the point is
			// the one returned.
			for (int ix = canvas.Children.Count - 1; ix >= 0; ix--)
			{
				Node node = (Node)canvas.Children[ix];
				// The point is mapped back through the inverse of the child's transform, so
				// Contains tests it in the child's own coordinates.
				Matrix2D inverse = node.Transform.Clone();
				inverse.Invert();
				PointF ptNode = inverse.TransformPoint(pt);
				if (node.Visible && node.Contains(ptNode.X, ptNode.Y))
					return node;
			}
			return null;
		}

		private void CanvasEditor_Draw(GraphicsState gs)
		{
			Rectangle rect = ClientRectangle;

			using (Brush brush = new SolidBrush(Color.FromArgb(64, 0, 0, 0)))
			{
				gs.Graphics.FillRectangle(brush, rect);
			}

			if (canvas != null && rect.Width > 0 && rect.Height > 0)
			{
				gs.PushMatrix();
				gs.Matrix.Translate(rect.Left, rect.Top);
				// Scaling by the client size maps the canvas's unit square onto the whole
				// rectangle.
				gs.Matrix.Scale(rect.Width, rect.Height);
				canvas.OnDraw(gs, false, 0, 0f);
				gs.PopMatrix();
			}

			using (Pen pen = new Pen(Color.FromArgb(168, 89, 104, 130)))
			{
				// Subtracting one from width and height keeps the right and bottom edges of the
				// frame inside the rectangle.
				gs.Graphics.DrawRectangle(pen, rect.Left, rect.Top, rect.Width - 1, rect.Height - 1);
			}
		}

		private bool CanvasEditor_Hittest(int x, int y)
		{
			// The whole client rectangle is the hit area, so a press anywhere in it reaches this
			// editor.
			return ClientRectangle.Contains(x, y);
		}

		private void CanvasEditor_MouseDown(MouseState ms)
		{
			// Stored now because the host raises BeginDrag only after the pointer passes the drag
			// threshold, and that event carries no position.
			ptDown = ToCanvas(ms.X, ms.Y);
		}

		private void CanvasEditor_BeginDrag(Node hit)
		{
			moving = null;
			stroke = null;
			// Both fields are cleared first, so a refused drag leaves Drag and EndDrag with
			// nothing to do.
			if (canvas == null || ReadProtect)
				return;

			if (canvasType != CanvasAttribute.CanvasType.Strokes)
			{
				moving = ShapeAt(ptDown);
				if (moving != null)
					transformSaved = moving.Transform.Clone();
			}

			if (moving == null && canvasType != CanvasAttribute.CanvasType.Shapes)
			{
				stroke = new StrokeNode();
				stroke.Visible = true;
				stroke.Style = new ShapeNodeStyle(Color.FromArgb(128, 255, 255, 255), Color.FromArgb(128, 0, 0, 0), 0);
				// The stroke starts at the press point, with the same third value, 0.5, that every
				// later sample gets.
				stroke.AddRawSample(0, new StrokeNode.StylusSample(ptDown.X, ptDown.Y, 0.5));
				canvas.Add(stroke);
			}
		}

		private void CanvasEditor_Drag(Point ptDelta, MouseState ms)
		{
			if (moving != null)
			{
				Rectangle rect = ClientRectangle;
				Matrix2D offset = new Matrix2D();
				// The pixel delta becomes canvas units through the client size: in a 200 by 100
				// editor, a drag of (20, 10) moves the shape by (0.1, 0.1).
				offset.Translate((float)ptDelta.X / Macro.max(rect.Width, 1), (float)ptDelta.Y / Macro.max(rect.Height, 1));

				// Built from the saved transform on every step, because the host's delta is the
				// total since the press.
				Matrix2D transform = transformSaved.Clone();
				transform.Append(offset);
				moving.Transform = transform;
			}
			else if (stroke != null)
			{
				PointF pt = ToCanvas(ms.X, ms.Y);
				stroke.AddRawSample(stroke.RawSamples.Count, new StrokeNode.StylusSample(pt.X, pt.Y, 0.5));
			}
			Invalidate();
		}

		private void CanvasEditor_EndDrag(bool cancel)
		{
			if (moving == null && stroke == null)
				return;

			if (cancel)
			{
				// A cancel restores the saved transform or removes the unfinished stroke, so the
				// canvas is left as it was before the drag.
				if (moving != null)
					moving.Transform = transformSaved;
				else
					canvas.Children.Remove(stroke);
			}
			moving = null;
			stroke = null;
			Invalidate();

			// Listeners hear only of completed drags; the peerModifier flag is read from the bound
			// data.
			if (!cancel)
				NotifyChange(DataBinding.IsPeerModifier(ActiveDataContext, Binding));
		}
	}
}
