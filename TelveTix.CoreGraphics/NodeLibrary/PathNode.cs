/*
 * Turns SVG path data into GDI+ point and type arrays, builds a GraphicsPath from them, and draws
 * that path with a fill and then a stroke taken from Style. Parse walks the string with one shared
 * index: ReadNumber and ReadPoint consume numbers, and AddPoint opens a new figure whenever the
 * last point closed one. Reading SVGFormattedPath writes the live path back as absolute M, L, C
 * and z. Setting it parses with the fill rule chosen at construction and stores the result through
 * Path, which disposes the path it replaces.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text;
using System.Xml.Serialization;

namespace TelveTix.CoreGraphics.NodeLibrary
{
	/// <summary>
	/// PathNode fills and strokes a path given in SVG path data (M, L, H, V, C, S, Q, Z and their relative forms).
	/// </summary>
	public class PathNode : ShapeNode
	{
		/// <summary>
		/// Owned by this node and disposed when Path is given another path.
		/// </summary>
		private GraphicsPath path;
		/// <summary>
		/// Kept so that paths parsed later through SVGFormattedPath use the same fill rule as the
		/// first one.
		/// </summary>
		private FillMode fillMode;

		public PathNode() : this(false)
		{
		}

		/// <param name="winding">Fill by the non-zero winding rule rather than by alternation, so overlapping figures join.</param>
		public PathNode(bool winding)
		{
			fillMode = winding ? FillMode.Winding : FillMode.Alternate;
			path = new GraphicsPath(fillMode);
			this.Draw += new DrawHandler(PathNode_Draw);
		}

		/// <summary>
		/// The live path; setting it releases the one before.
		/// </summary>
		[XmlIgnore]
		public GraphicsPath Path
		{
			get { return path; }
			set
			{
				// Assigning the same instance again must not dispose it; assigning null disposes
				// the current path.
				if (path != null && path != value)
				{
					path.Dispose();
				}
				path = value;
			}
		}

		/// <summary>
		/// The path as SVG path data. Setting it rebuilds the path; reading it writes out the live path
		/// (absolute M, L, C and z), so later changes to the path are kept.
		/// </summary>
		[XmlAttribute("d")]
		public string SVGFormattedPath
		{
			get
			{
				if (path == null)
				{
					return null;
				}

				StringBuilder sb = new StringBuilder();

				if (path.PointCount > 0)
				{
					PointF[] points = path.PathPoints;
					byte[] types = path.PathTypes;
					// Counts the points in a run of Bezier points so that "C " comes before every
					// third one; after a start, six Bezier points get "C" before the first and the
					// fourth.
					int bezier = 0;

					for (int i = 0; i < points.Length; i++)
					{
						// The mask drops the close and marker flags and leaves only Start, Line or
						// Bezier.
						PathPointType type = (PathPointType)(types[i] & (byte)PathPointType.PathTypeMask);

						if (type == PathPointType.Start)
						{
							sb.Append("M ");
							bezier = 0;
						}
						else if (type == PathPointType.Line)
						{
							sb.Append("L ");
							bezier = 0;
						}
						else if (bezier++ % 3 == 0)
						{
							sb.Append("C ");
						}

						sb.Append(points[i].X.ToString("R", CultureInfo.InvariantCulture)).Append(',');
						sb.Append(points[i].Y.ToString("R", CultureInfo.InvariantCulture)).Append(' ');

						// The close flag sits on the last point of a figure, so z follows that
						// point's coordinates.
						if ((types[i] & (byte)PathPointType.CloseSubpath) != 0)
						{
							sb.Append("z ");
						}
					}
				}

				// Removes the trailing space; an empty path gives an empty string.
				return sb.ToString().TrimEnd();
			}
			set
			{
				// Null is parsed as empty text, which gives an empty path rather than no path.
				Path = Parse(value == null ? string.Empty : value, fillMode);
			}
		}

		public override RectangleF BoundingBox
		{
			get { return path == null ? RectangleF.Empty : path.GetBounds(); }
		}

		public override bool Contains(float x, float y)
		{
			return path != null && path.IsVisible(x, y);
		}

		private void PathNode_Draw(GraphicsState gs)
		{
			if (path == null)
			{
				return;
			}

			// The fill comes first so the stroke lies over it; a null brush or pen skips that
			// step.
			using (Brush brush = Style.CreateFillBrush(this))
			{
				if (brush != null)
				{
					gs.Graphics.FillPath(brush, path);
				}
			}

			using (Pen pen = Style.CreateStroke(this))
			{
				if (pen != null)
				{
					gs.Graphics.DrawPath(pen, path);
				}
			}
		}

		// Parsing ..............................................................

		private static GraphicsPath Parse(string d, FillMode fillMode)
		{
			List<PointF> points = new List<PointF>();
			List<byte> types = new List<byte>();
			PointF current = PointF.Empty;
			PointF start = PointF.Empty;
			// The second control point of the last cubic, mirrored by S.
			PointF lastControl = PointF.Empty;
			bool lastWasCubic = false;
			// A space means no command has been read yet.
			char command = ' ';
			int i = 0;

			while (true)
			{
				SkipSeparators(d, ref i);
				if (i >= d.Length)
				{
					break;
				}

				if (char.IsLetter(d[i]))
				{
					// A letter sets the command; numbers with no letter before them repeat the
					// last command.
					command = d[i++];

					if (command == 'z' || command == 'Z')
					{
						if (points.Count > 0)
						{
							// Z only flags the last point. The next drawing command then starts a
							// new figure at the figure's start point through AddPoint.
							types[types.Count - 1] |= (byte)PathPointType.CloseSubpath;
						}
						current = start;
						lastWasCubic = false;
						continue;
					}
				}
				else if (command == ' ' || command == 'z' || command == 'Z')
				{
					throw new FormatException("path data: number without a command at " + i);
				}

				// arguments of the current command; a command repeats while numbers follow it
				bool relative = char.IsLower(command);
				// The offset is fixed before any argument is read, so every point of a relative
				// curve is measured from the same point: "c 1 1 2 2 3 3" from (10,10) gives
				// (11,11), (12,12) and (13,13).
				float ox = relative ? current.X : 0;
				float oy = relative ? current.Y : 0;
				bool cubic = false;

				switch (char.ToUpperInvariant(command))
				{
					case 'M':
						current = ReadPoint(d, ref i, ox, oy);
						start = current;
						// a figure of a lone move draws nothing
						if (types.Count > 0 && types[types.Count - 1] == (byte)PathPointType.Start)
						{
							points.RemoveAt(points.Count - 1);
							types.RemoveAt(types.Count - 1);
						}
						points.Add(current);
						types.Add((byte)PathPointType.Start);
						// pairs after a move are lines
						command = relative ? 'l' : 'L';
						break;

					case 'L':
						current = AddPoint(points, types, current, ReadPoint(d, ref i, ox, oy), PathPointType.Line);
						break;

					case 'H':
						current = AddPoint(points, types, current, new PointF(ReadNumber(d, ref i) + ox, current.Y), PathPointType.Line);
						break;

					case 'V':
						current = AddPoint(points, types, current, new PointF(current.X, ReadNumber(d, ref i) + oy), PathPointType.Line);
						break;

					case 'C':
					case 'S':
					{
						PointF c1;
						if (char.ToUpperInvariant(command) == 'C')
						{
							c1 = ReadPoint(d, ref i, ox, oy);
						}
						else
						{
							// the first control point mirrors the last one of the previous curve
							c1 = lastWasCubic ? new PointF(2 * current.X - lastControl.X, 2 * current.Y - lastControl.Y) : current;
						}
						PointF c2 = ReadPoint(d, ref i, ox, oy);
						PointF end = ReadPoint(d, ref i, ox, oy);
						// AddPoint returns its point, but current stays put until the end point is
						// added, so each figure check uses the curve's start.
						AddPoint(points, types, current, c1, PathPointType.Bezier);
						AddPoint(points, types, current, c2, PathPointType.Bezier);
						current = AddPoint(points, types, current, end, PathPointType.Bezier);
						lastControl = c2;
						cubic = true;
						break;
					}

					case 'Q':
					{
						// the quadratic curve as the cubic that traces it
						PointF q = ReadPoint(d, ref i, ox, oy);
						PointF end = ReadPoint(d, ref i, ox, oy);
						// Each cubic control point lies two thirds of the way from an end point
						// toward q: from (0,0) through q (3,3) to (6,0), the control points are
						// (2,2) and (4,2).
						AddPoint(points, types, current, new PointF(current.X + 2 * (q.X - current.X) / 3, current.Y + 2 * (q.Y - current.Y) / 3), PathPointType.Bezier);
						AddPoint(points, types, current, new PointF(end.X + 2 * (q.X - end.X) / 3, end.Y + 2 * (q.Y - end.Y) / 3), PathPointType.Bezier);
						current = AddPoint(points, types, current, end, PathPointType.Bezier);
						break;
					}

					default:
						throw new FormatException("path data: unknown command '" + command + "'");
				}

				// Only a C or S directly before an S is mirrored; M, L, H, V and Q clear the flag.
				lastWasCubic = cubic;
			}

			// A move left at the end with nothing after it is dropped.
			if (types.Count > 0 && types[types.Count - 1] == (byte)PathPointType.Start)
			{
				points.RemoveAt(points.Count - 1);
				types.RemoveAt(types.Count - 1);
			}

			if (points.Count == 0)
			{
				return new GraphicsPath(fillMode);
			}
			return new GraphicsPath(points.ToArray(), types.ToArray(), fillMode);
		}

		/// <summary>
		/// Adds a point to the open figure, first starting a figure at the current point after a close.
		/// </summary>
		private static PointF AddPoint(List<PointF> points, List<byte> types, PointF current, PointF pt, PathPointType type)
		{
			// After a close, the new figure starts at current, which Z has set to the start of the
			// closed figure.
			if (types.Count == 0 || (types[types.Count - 1] & (byte)PathPointType.CloseSubpath) != 0)
			{
				points.Add(current);
				types.Add((byte)PathPointType.Start);
			}
			points.Add(pt);
			types.Add((byte)type);
			return pt;
		}

		private static PointF ReadPoint(string d, ref int i, float ox, float oy)
		{
			float x = ReadNumber(d, ref i) + ox;
			float y = ReadNumber(d, ref i) + oy;
			return new PointF(x, y);
		}

		private static float ReadNumber(string d, ref int i)
		{
			SkipSeparators(d, ref i);
			int begin = i;

			// Scans sign, digits, fraction and exponent but no second point, so "1.5.5" reads as
			// 1.5 and then 0.5, and "10-5" as 10 and -5.
			if (i < d.Length && (d[i] == '+' || d[i] == '-'))
			{
				i++;
			}
			SkipDigits(d, ref i);
			if (i < d.Length && d[i] == '.')
			{
				i++;
				SkipDigits(d, ref i);
			}
			if (i < d.Length && (d[i] == 'e' || d[i] == 'E'))
			{
				int mark = i++;
				if (i < d.Length && (d[i] == '+' || d[i] == '-'))
				{
					i++;
				}
				if (i < d.Length && char.IsDigit(d[i]))
				{
					SkipDigits(d, ref i);
				}
				else
				{
					// An e with no digits after it is left unread.
					i = mark;
				}
			}

			// The invariant culture keeps '.' as the decimal point whatever the locale; an empty
			// span makes float.Parse throw FormatException.
			return float.Parse(d.Substring(begin, i - begin), NumberStyles.Float, CultureInfo.InvariantCulture);
		}

		private static void SkipDigits(string d, ref int i)
		{
			while (i < d.Length && char.IsDigit(d[i]))
			{
				i++;
			}
		}

		private static void SkipSeparators(string d, ref int i)
		{
			// Commas and white space count alike, and any run of them separates numbers.
			while (i < d.Length && (char.IsWhiteSpace(d[i]) || d[i] == ','))
			{
				i++;
			}
		}
	}
}
