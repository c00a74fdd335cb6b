using System;
using System.Collections;
using System.Xml;
using System.Xml.Serialization;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace TelveTix.CoreGraphics.NodeLibrary
{
	///
	/// StrokeNode:
	///
	/// All coordinates are specified in the canonical shape coordinate space.
	/// 
	public class StrokeNode : Node
	{
		public class StylusSample
		{
			///
			/// Sample position normal to the notional writing surface
			///
			private PointD pos;
			/// 
			/// Surface contact pressure: 0.0 = hovering/no contact.
			/// This field is just a grayscale in [0.0, 1.0].
			/// 
			/// There is no concept of tool tilt or vector force pressure.
			/// 
			private double pressure;
			/// 
			/// A timestamp expressed as the real number of seconds since
			/// the drawing session that the stroke belongs to was started.
			/// 
			private double _timestamp;

			/// <summary>
			/// The timestamp is serialized on the sample, but in memory the time lives as the key
			/// of the owning list.
			/// </summary>
			[XmlElement("position")]
			public PointD Pos
			{
				get { return pos; }
				set { pos = value; }
			}

			[XmlAttribute("pressure")]
			public double Pressure
			{
				get { return pressure; }
				set { pressure = value; }
			}

			[XmlAttribute("timestamp")]
			public double _Timestamp
			{
				get { return _timestamp; }
				set { _timestamp = value; }
			}

			public StylusSample()
			{
				// Samples created for deserialization start at half pressure.
				pressure = 0.5;
			}

			public StylusSample(double x, double y, double pressure)
			{
				Pos = PointD.FromXY(x, y);
				Pressure = pressure;
			}

			public StylusSample Clone()
			{
				// The timestamp is not copied. CloneSamples keeps the time as the list key
				// instead.
				return new StylusSample(Pos.X, Pos.Y, Pressure);
			}
		}

		public class BezierSegment
		{
			///
			/// segment start
			/// 
			public StylusSample s0;
			///
			/// first CP is locked to s0
			/// 
			public PointD s0C;
			///
			/// segment end
			/// 
			public StylusSample s1;
			///
			/// second CP is locked to s1
			/// 
			public PointD s1C;

			public BezierSegment(StylusSample sample0, PointD sample0Control, PointD sample1Control, StylusSample sample1)
			{
				s0 = sample0;
				s0C = sample0Control;
				s1 = sample1;
				s1C = sample1Control;
			}
		}

		public enum StrokeStyleType
		{
			SimpleStroke,
			Pen,
			Brush
		}

		/// <summary>
		/// Control points sit a quarter of the chord length from their segment end. Example: a
		/// chord of length 8 puts each control point 2 units out along the tangent.
		/// </summary>
		private const double tangentScale = 0.25;

		private ShapeNodeStyle style = new ShapeNodeStyle();
		private bool showHandles;
		private bool showTessellation;

		/// <summary>
		/// Keys are timestamps as double, kept in ascending order. Every reader casts the keys to
		/// double, so a replacement list must use the same key type.
		/// </summary>
		private SortedList samples = new SortedList();
		private double strokeWidth = 0.03;
		private StrokeStyleType strokeStyle = StrokeStyleType.Pen;
		private ParamLibrary.Evaluator pressure;

		public StrokeNode()
		{
			Draw += new DrawHandler(StrokeNode_Draw);
		}

		[XmlElement("style")]
		public ShapeNodeStyle Style
		{
			get { return style; }
			set { style = value; }
		}

		[XmlAttribute("strokeWidth")]
		public double StrokeWidth
		{
			get { return strokeWidth; }
			set { strokeWidth = value; }
		}

		[XmlIgnore]
		public ParamLibrary.Evaluator Pressure
		{
			get { return pressure; }
			set
			{
				// Once set, the evaluator cannot be cleared, so GetPressure never falls back to
				// the raw samples again.
				if (value == null) throw new ArgumentException(@"null pressure evaluator");
				pressure = value;
			}
		}

		/// 
		/// This method allows us to 'bake' the captured stylus pressure data into the
		/// drawing, for cases where we'd like to have color information tied to the
		/// stroke (where the stroke is being rendered using the spline-aware tessellator,
		/// so the pressure is applied along a vector parameterisation so that it looks
		/// like it fits the tessellated stroke path).
		/// 
		public void BakeInPressure()
		{
			ParamLibrary.Curve pressureCurve = new ParamLibrary.Curve();

			if (samples.Count > 0)
			{
				double tStart = (double)samples.GetKey(0);
				double tEnd = (double)samples.GetKey(samples.Count - 1);
				double tTotal = tEnd - tStart;
				// Times are normalized over the stroke duration, but never over less than 1
				// second. Example: samples spanning 0.4 s map to 0..0.4, not 0..1. GetPressure
				// uses the same rule, so both agree.
				tTotal = CorePrimitives.Macro.max(tTotal, 1.0);
				for (int i = 0; i < samples.Count; i++)
				{
					StylusSample sample = (StylusSample)(samples.GetByIndex(i));
					double t = (double)(samples.GetKey(i));
					ParamLibrary.BezierValue value = new ParamLibrary.BezierValue(sample.Pressure, 0.0, 0.0);
					pressureCurve.AddValue((t - tStart) / tTotal, value);
				}
			}

			// With no samples, an empty curve is still assigned.
			Pressure = pressureCurve;
		}

		[XmlIgnore]
		public SortedList RawSamples
		{
			get { return samples; }
			set { samples = value; }
		}

		[XmlElement("samples", IsNullable = true)]
		public StylusSample[] _samples
		{
			get
			{
				// An empty stroke serializes as a null element rather than an empty array.
				if (samples.Count > 0)
				{
					StylusSample[] value = new StylusSample[samples.Count];
					for (int i = 0; i < samples.Count; i++)
					{
						StylusSample sample = (StylusSample)(samples.GetByIndex(i));
						double t = (double)(samples.GetKey(i));
						value[i] = new StylusSample(sample.Pos.X, sample.Pos.Y, sample.Pressure);
						// Each copy receives its list key as its timestamp, so the key is what
						// round-trips.
						value[i]._Timestamp = t;
					}
					return value;
				}
				else
				{
					return null;
				}
			}
			set
			{
				samples.Clear();
				if (value != null)
				{
					foreach (StylusSample sample in value)
					{
						// SortedList.Add throws on a duplicate key, so input with two equal
						// timestamps fails here. AddRawSample instead replaces the earlier sample.
						samples.Add(sample._Timestamp, sample);
					}
				}
			}
		}

		public bool Contains(PointF[] pts)
		{
			// the initial hittest implementation
			ArrayList bzPath = GenerateBezierPath();

			using (GraphicsPath path = GenerateSamplesPath(bzPath, 50))
			{
				path.CloseFigure();
				foreach (PointF pt in pts)
				{
					// Points are scaled by the same factor of 50 as the path, so the test answers
					// in the node's own coordinates. Closing the figure makes the area between the
					// curve and its closing chord count as inside.
					PointF mPt = new PointF(pt.X * 50, pt.Y * 50);
					if (path.IsVisible(mPt))
					{
						return true;
					}
				}
			}

			return false;
		}

		public void AddRawSample(double dt, StylusSample sample)
		{
			int i = samples.IndexOfKey(dt);
			if (i >= 0)
			{
				samples.RemoveAt(i);
				// These counters are static and so are shared by every StrokeNode.
				dupe++;
			}
			added++;
			samples.Add(dt, sample);
		}

		[XmlAttribute("showhandles")]
		public bool ShowHandles
		{
			get { return showHandles; }
			set { showHandles = value; }
		}

		[XmlAttribute("showtessellation")]
		public bool ShowTessellation
		{
			get { return showTessellation; }
			set { showTessellation = value; }
		}

		static int added;
		static int dupe;

		[XmlElement("strokestyle")]
		public StrokeStyleType StrokeStyle
		{
			get { return strokeStyle; }
			set { strokeStyle = value; }
		}

		public SortedList CloneSamples()
		{
			SortedList result = new SortedList(samples.Count);
			for (int i = 0; i < samples.Count; i++)
			{
				double tKey = (double)(samples.GetKey(i));
				StylusSample sample = (StylusSample)(samples.GetByIndex(i));
				result.Add(tKey, sample.Clone());
			}
			return result;
		}

		public void ScaleStroke(double xscale, double yscale)
		{
			foreach (StylusSample sample in samples.GetValueList())
			{
				PointD pt = sample.Pos;
				pt.Scale(xscale, yscale);
				// The scaled point is assigned back, so the change reaches the sample whether or
				// not PointD is a value type.
				sample.Pos = pt;
			}
		}

		private PointD GenerateDerivative(ArrayList samples, int ix, double scale)
		{
			int n = samples.Count;
			if (n < 2)
			{
				throw new Exception(@"We need at least two samples");
			}

			PointD pt = PointD.FromXY(0, 0);

			if (ix == 0)
			{
				// end-to-start
				StylusSample s0 = (StylusSample)(samples[0]);
				StylusSample s1 = (StylusSample)(samples[1]);
				pt = s1.Pos - s0.Pos;
			}
			else if (ix == n - 1)
			{
				// penultimate-to-last
				StylusSample sK0 = (StylusSample)(samples[ix]);
				StylusSample sK1 = (StylusSample)(samples[ix - 1]);
				pt = sK0.Pos - sK1.Pos; 
			}
			else
			{
				// the midrange case: takes into account the incoming and
				// outgoing segments. This tries to create a Catmull-Rom spline
				// by smoothing interpolation through individual curve segments.
				//
				// Classically, the CR spline looks like this:
				//
				// f'(t0) = 1/2 * (P1 - P-1)
				//
				// However! Since this assumes that the samples are equally
				// spaced in the parameter space (ok, this is the t domain not
				// the xy space) we can't directly employ the formula because
				// the strokes are time-domain samples from a stylus tablet, not
				// a parametric mathematical formula. So we have to modify the
				// formula like this:
				//
				PointD p0 = ((StylusSample)(samples[ix - 1])).Pos;
				PointD p1 = ((StylusSample)(samples[ix])).Pos;
				PointD p2 = ((StylusSample)(samples[ix + 1])).Pos;

				PointD u = p0 - p1;
				PointD v = p2 - p1;

				double um = u.Magnitude;
				double vm = v.Magnitude;

				double eps = 1e-5;

				// If either neighbour coincides with the current sample, the tangent stays zero,
				// and that control point collapses onto its sample.
				if (um > eps && vm > eps)
				{
					u /= um;
					v /= vm;
					pt = v - u;
				}
			}

			double m = pt.Magnitude;

			// The result always has length scale, or is zero when no direction is available.
			if (m > 1e-6)
			{
				pt *= scale / m;
			}
			else
			{
				pt = PointD.FromXY(0, 0);
			}

			return pt;
		}

		private ArrayList PreProcessSamples(SortedList samples)
		{
			ArrayList result = new ArrayList();
			if (samples.Count > 1)
			{
				result.Add(samples.GetByIndex(0));
				// The loop starts again at the first sample, which is skipped as equal to itself.
				// Only consecutive duplicates are dropped; a later return to an earlier spot is
				// kept.
				foreach (StylusSample sample in samples.GetValueList())
				{
					StylusSample prev = (StylusSample)(result[result.Count - 1]);
					if (!(CorePrimitives.Macro.IsWithinEpsilon(prev.Pos.X, sample.Pos.X, 1e-6) &&
						CorePrimitives.Macro.IsWithinEpsilon(prev.Pos.Y, sample.Pos.Y, 1e-6)))
					{
						result.Add(sample);
					}
				}
			}
			// Fewer than two samples give an empty list, so GenerateBezierPath makes no segments
			// and never reaches GenerateDerivative's two-sample check.
			return result;
		}

		private ArrayList GenerateBezierPath()
		{
			// step 1: preprocess the input dataset to remove redundant samples

			ArrayList preprocessed = PreProcessSamples(this.samples);

			// step 2: generate the output

			ArrayList result = new ArrayList();

			for (int i = 0; i < preprocessed.Count - 1; i++)
			{
				// for each successive pair of S-points, we need to derive
				// the first and second CPs based on a weighted average of
				// the local tangents

				StylusSample s0 = (StylusSample)(preprocessed[i]);
				StylusSample s1 = (StylusSample)(preprocessed[i + 1]);

				PointD chord = s0.Pos - s1.Pos;
				double lScale = chord.Magnitude * tangentScale;

				// for all but the first and last S-points, we need to
				// take into account the local derivatives in the successive
				// segments to work out the optimum path

				PointD d0 = GenerateDerivative(preprocessed, i, lScale);
				PointD d1 = GenerateDerivative(preprocessed, i + 1, lScale);

				// d1 is subtracted because the second control point lies behind the segment end
				// along its tangent.
				BezierSegment segment = new BezierSegment(s0, s0.Pos + d0, s1.Pos - d1, s1);

				result.Add(segment);
			}
			return result;
		}

		private GraphicsPath GenerateSamplesPath(ArrayList bzPath, double scale)
		{
			GraphicsPath path = new GraphicsPath(FillMode.Winding);

			foreach (BezierSegment bz in bzPath)
			{
				path.AddBezier
					(
						(float)(bz.s0.Pos.X * scale), (float)(bz.s0.Pos.Y * scale),
						(float)(bz.s0C.X * scale), (float)(bz.s0C.Y * scale),
						(float)(bz.s1C.X * scale), (float)(bz.s1C.Y * scale),
						(float)(bz.s1.Pos.X * scale), (float)(bz.s1.Pos.Y * scale)
					);
			}

			return path;
		}

		private GraphicsPath GenerateHandles(ArrayList bzPath, float radius)
		{
			GraphicsPath path = new GraphicsPath();

			foreach (BezierSegment bz in bzPath)
			{
				path.StartFigure();
				path.AddEllipse((float)(bz.s0.Pos.X) - radius, (float)(bz.s0.Pos.Y) - radius, radius * 2, radius * 2);
				path.StartFigure();
				path.AddLine((float)(bz.s0.Pos.X), (float)(bz.s0.Pos.Y), (float)(bz.s0C.X), (float)(bz.s0C.Y));
				path.AddEllipse((float)(bz.s0C.X) - radius, (float)(bz.s0C.Y) - radius, radius * 2, radius * 2);
				path.StartFigure();
				path.AddLine((float)(bz.s1.Pos.X), (float)(bz.s1.Pos.Y), (float)(bz.s1C.X), (float)(bz.s1C.Y));
				path.AddEllipse((float)(bz.s1C.X) - radius, (float)(bz.s1C.Y) - radius, radius * 2, radius * 2);
			}

			return path;
		}

		private PointF UnitSegment(PointF pt0, PointF pt1)
		{
			double dx = pt1.X - pt0.X;
			double dy = pt1.Y - pt0.Y;

			double len = Math.Sqrt(dx * dx + dy * dy);
			if (len < 1e-6) throw new Exception(@"numerical exception in the partitioning algorithm");

			return new PointF((float)(dx / len), (float)(dy / len));
		}

		private PointF SegmentNormal(PointF[] pts, int index, float xscale, float yscale)
		{
			int n = pts.Length;

			PointF pt;

			if (index == 0 || index == n - 1)
			{
				if (index == 0)
				{
					pt = UnitSegment(pts[1], pts[0]);
				}
				else
				{
					pt = UnitSegment(pts[index], pts[index - 1]);
				}
			}
			else
			{
				// The direction always points from the later point to the earlier one. The normal
				// is that direction rotated a quarter turn and scaled per axis.
				pt = UnitSegment(pts[index + 1], pts[index]);
			}

			return new PointF(- pt.Y * xscale, pt.X * yscale);
		}

		private PointF[] GetValidatedSegments(GraphicsPath segmentedPath)
		{
			ArrayList resultSet = new ArrayList();

			if (segmentedPath.PointCount > 1)
			{
				PointF[] points = segmentedPath.PathPoints;

				PointF last = points[0];
				resultSet.Add(points[0]);
				for (int i = 1; i < points.Length; i++)
				{
					float segx = points[i].X - last.X;
					float segy = points[i].Y - last.Y;
					double len = Math.Sqrt(segx * segx + segy * segy);
					// Points closer than 1e-6 are dropped, so UnitSegment never sees a zero-length
					// segment.
					if (len > 1e-6)
					{
						resultSet.Add(points[i]);
						last = points[i];
					}
				}
			}

			return (PointF[])(resultSet.ToArray(typeof(PointF)));
		}

		private float GetPressure(double progress)
		{
			if (pressure != null)
			{
				return (float)pressure.Evaluate(progress);
			}
			else if (samples.Count > 0)
			{
				// Now: "progress" is critical here. This is a meta-parameter
				// that needs to account for the time domain, which represents
				// the Langrange dimension. The samples vector is a record of
				// system states along a time domain, so we need to map progress
				// to time.
				// This gives us a normalized progression in stroke time since
				// time started, mapped onto actual stroke time starts & ends:
				double tStart = (double)samples.GetKey(0);
				double tEnd = (double)samples.GetKey(samples.Count - 1);
				double tTotal = tEnd - tStart;
				tTotal = CorePrimitives.Macro.max(tTotal, 1.0);

				int segment;
				double interp;
				// Progress 0..1 is mapped back to a stroke time. A negative segment means no
				// neighbour to interpolate toward, so the pressure of the key sample is used
				// alone.
				int key = ParamLibrary.Evaluator.GetSegment(samples, tStart + progress * tTotal, out segment, out interp);
				StylusSample ss0 = (StylusSample)(samples.GetByIndex(key));
				if (segment < 0)
				{
					return (float)ss0.Pressure;
				}
				else
				{
					StylusSample ss1 = (StylusSample)(samples.GetByIndex(segment));
					return (float)((interp * (ss1.Pressure - ss0.Pressure)) + ss0.Pressure);
				}
			}
			else
			{
				return 0f;
			}
		}

		private GraphicsPath GenerateTessellatedStroke(GraphicsPath segmentedPath, float thickness)
		{
			GraphicsPath result = new GraphicsPath(FillMode.Winding);

			PointF[] segments = GetValidatedSegments(segmentedPath);

			if (segments.Length > 1)
			{
				// use a jugged polygonal path to extrude the stroke shape
				PointF[] pts = new PointF[4];
				for (int i = 0; i < segments.Length; i++)
				{
					float strokeFactor = GetPressure((double)i / (double)(segments.Length - 1));
					// Half-width scales with pressure. Example: thickness 2 at pressure 0.5 gives
					// a radius of 0.5.
					float circleRadius = thickness / 2 * strokeFactor;
					// this is the end-start segment
					if (i < segments.Length - 1)
					{
						// these are the tick segments
						float strokeFactorTick = GetPressure((double)(i + 1) / (double)(segments.Length - 1));
						float circleRadiusTick = thickness / 2 * strokeFactorTick;
						PointF normal0 = SegmentNormal(segments, i, circleRadius, circleRadius);
						// Both normals come from segment i, so each quad is a trapezoid whose ends
						// may differ in width.
						PointF normal1 = SegmentNormal(segments, i, circleRadiusTick, circleRadiusTick);
						pts[0].X = segments[i].X - normal0.X;
						pts[0].Y = segments[i].Y - normal0.Y;
						pts[1].X = segments[i].X + normal0.X;
						pts[1].Y = segments[i].Y + normal0.Y;
						pts[2].X = segments[i + 1].X + normal1.X;
						pts[2].Y = segments[i + 1].Y + normal1.Y;
						pts[3].X = segments[i + 1].X - normal1.X;
						pts[3].Y = segments[i + 1].Y - normal1.Y;
						result.AddPolygon(pts);
					}
					// and put a little dot at the start sample
					if (circleRadius > 0.01) result.AddEllipse(segments[i].X - circleRadius, segments[i].Y - circleRadius, circleRadius * 2, circleRadius * 2);
				}
			}

			return result;
		}

		private void StrokeNode_Draw(GraphicsState gs)
		{
			ArrayList bzPath = GenerateBezierPath();
			switch (strokeStyle)
			{
				case StrokeStyleType.Brush:
				{
					// The Brush style strokes at a fixed width using the fill colour, not the
					// stroke colour, and ignores pressure.
					using (Pen p = new Pen(style.Fill.Color, (float)strokeWidth))
					{
						if (p != null)
						{
							p.StartCap = LineCap.Round;
							p.EndCap = LineCap.Round;

							using (GraphicsPath rawPath = GenerateSamplesPath(bzPath, 1))
							{
								gs.Graphics.DrawPath(p, rawPath);
							}
						}
					}
					break;
				}
				case StrokeStyleType.SimpleStroke:
				case StrokeStyleType.Pen:
				default:
				{
					// step 1: generate the segmented form of the Bezier

					using (GraphicsPath rawPath = GenerateSamplesPath(bzPath, 1))
					using (Matrix transform = gs.Graphics.Transform)
					{
						// Flattening with the current transform leaves the path points in parent
						// space. That is why the matrix is reset before filling, so they are not
						// transformed twice.
						rawPath.Flatten(transform, 0.25f);

						// transform stroke width to parent coordinate space

						PointF[] arrowX = new PointF[] { new PointF((float)strokeWidth, (float)0) };
						// The width is measured along the transformed x axis only. Under
						// non-uniform scaling, the y scale does not affect the stroke width.
						transform.TransformVectors(arrowX);
						float xw = (float)Math.Sqrt(arrowX[0].X * arrowX[0].X + arrowX[0].Y * arrowX[0].Y);

						// Reset the parent transform so that we can 
						// create a clip buffer that is in the parent
						// coordinate space:
						gs.PushMatrix();
						gs.Matrix.Reset();

						// generate the pressure stroke
						using (GraphicsPath p = GenerateTessellatedStroke(rawPath, xw))
						{
							using (Brush br = new SolidBrush(style.Fill.Color))
							{
								gs.Graphics.FillPath(br, p);
							}

							// debugging only: draw the tessellation:
							if (showTessellation)
							{
								using (Pen pen = new Pen(Color.FromArgb(255, 64, 64, 255), 2))
								{
									gs.Graphics.DrawPath(pen, p);
								}
							}
						}

						// pop the parent coordinate space back in
						gs.PopMatrix();
					}

					break;
				}
			}

			if (showHandles)
			{
				using (Pen pen = new Pen(Color.FromArgb(128, 255, 200, 64), (float)(strokeWidth / 5)))
				{
					using (GraphicsPath handles = GenerateHandles(bzPath, (float)(strokeWidth / 5)))
					{
						gs.Graphics.DrawPath(pen, handles);
					}
				}
			}
		}
	}
}
