using System;
using System.Collections;

using TelveTix.CorePrimitives;

namespace TelveTix.CoreGraphics {
	/// <summary>
	/// A simple color space conversion class that uses a network of 
	/// color spaces to convert between them.
	/// </summary>
	/// <remarks>
	/// The colors that are passed in and out of the Convert method are in the 
	/// range defined by the respective colorspace:
	/// 
	/// sRGB: 0 ... 1
	/// Lab: L ranges 0...100, a and b range -127...128
	/// Luv: L ranges 0...100, a and b range -134...220
	/// XYZ: 0... 100
	/// HSV: H: 0...360, S: 0...1, V: 0...1
	/// 
	/// To add additional color spaces, either add a matrix conversion, or
	/// add the ColorSpaces and exported conversion methods. Then add these entries
	/// into one of the ConversionEdges (edge = conversion between two color spaces)
	/// to allow them to be part of the conversion path-finding.
	/// </remarks>
	public class ColorSpaceConverter {
		/// <summary>
		/// Row-major 3x3; Transform multiplies the column vector (c1, c2, c3).
		/// </summary>
		internal class Matrix3x3 {
			float r00, r01, r02;
			float r10, r11, r12;
			float r20, r21, r22;

			internal Matrix3x3 (float r00, float r01, float r02,
			                    float r10, float r11, float r12,
			                    float r20, float r21, float r22)
			{
				this.r00 = r00; this.r01 = r01; this.r02 = r02;
				this.r10 = r10; this.r11 = r11; this.r12 = r12;
				this.r20 = r20; this.r21 = r21; this.r22 = r22;
			}

			internal void Transform (ref float c1, ref float c2, ref float c3)
			{
				// Copies the inputs so rows two and three read the original c1 and c2, not the
				// already overwritten ones.
				float t1 = c1, t2 = c2, t3 = c3;

				c1 = (t1 * r00) + (t2 * r01) + (t3 * r02);
				c2 = (t1 * r10) + (t2 * r11) + (t3 * r12);
				c3 = (t1 * r20) + (t2 * r21) + (t3 * r22);
			}
		}


		/// <summary>
		/// Reference white on the 0..100 XYZ scale. referenceU and referenceV are its u' = 4X / (X
		/// + 15Y + 3Z) and v' = 9Y / (X + 15Y + 3Z); 380.188 / 1921.696 gives 0.19784.
		/// </summary>
		const double referenceX = 95.047;
		const double referenceY = 100.000;
		const double referenceZ = 108.883;
		const double referenceU = 0.19783982482140777;
		const double referenceV = 0.46833630293240974;


		// sRGBPrime <-> sRGBLinear
		static private void sRGBPrime_sRGBLinear (ref float c1, ref float c2, ref float c3)
		{
			// Inputs are 0..1, with a linear segment at the dark end and a power curve above it.
			c1 = (c1 <= 0.03928f) ? (float)(c1 / 12.92) : (float)Math.Pow (((c1 + 0.055) / 1.055), 2.4);
			c2 = (c2 <= 0.03928f) ? (float)(c2 / 12.92) : (float)Math.Pow (((c2 + 0.055) / 1.055), 2.4);
			c3 = (c3 <= 0.03928f) ? (float)(c3 / 12.92) : (float)Math.Pow (((c3 + 0.055) / 1.055), 2.4);
		}
				
		static private void sRGBLinear_sRGBPrime (ref float c1, ref float c2, ref float c3)
		{
			// This threshold is the forward one in linear terms: 0.03928 / 12.92 is about 0.00304,
			// so both segments meet.
			c1 = (c1 <= 0.00304f) ? (float)(12.92 * c1) : (float)(1.055 * (Math.Pow ((double)c1, (1.0 / 2.4))) - 0.055);
			c2 = (c2 <= 0.00304f) ? (float)(12.92 * c2) : (float)(1.055 * (Math.Pow ((double)c2, (1.0 / 2.4))) - 0.055);
			c3 = (c3 <= 0.00304f) ? (float)(12.92 * c3) : (float)(1.055 * (Math.Pow ((double)c3, (1.0 / 2.4))) - 0.055);
		}

		// sRGBLinear <-> HSV
		static private void sRGBLinear_HSV (ref float c1, ref float c2, ref float c3)
		{
			float r = c1, g = c2, b = c3;
			float h, s, v;

			// For linear inputs 0..1, hue comes out 0..360 and saturation and value 0..1.
			float max_color = Macro.max (Macro.max (r, g), b);
			float min_color = Macro.min (Macro.min (r, g), b);
			float color_range = max_color - min_color;
			v = max_color;
			// Black has max 0, so saturation is set to 0 rather than divided by it; grey and black
			// get hue 0.
			s = (max_color != 0.0) ? color_range / (max_color) : (float)0.0;
			if (s == 0.0)
				h = 0.0f;
			else {
				if (r == max_color)
					h = (g - b) / color_range;
				else if (g == max_color)
					h = 2.0f + (b - r) / color_range;
				else
					h = 4.0f + (r - g) / color_range;

				h *= 60.0f;
				// Red as maximum with blue above green gives a negative sector. For (1, 0, 0.5), h
				// is -0.5 * 60 = -30, wrapped to 330.
				if (h < 0.0)
					h += 360;
			}

			c1 = h;
			c2 = s;
			c3 = v;
		}

		static private void HSV_sRGBLinear (ref float c1, ref float c2, ref float c3)
		{
			// C# % keeps the sign, so -30 stays -30 here and is wrapped below only when saturation
			// is non-zero.
			float h = c1 % 360.0f;
			float s = c2;
			float v = c3;

			float r, g, b;

			if (s == 0.0) {
				r = v;
				g = v;
				b = v;
			} else {
				if (h < 0.0)
					h += 360.0f;

				h /= 60.0f;
				// i is normally 0..5; default shares case 5 so any other index still assigns r, g
				// and b.
				int i = (int)Math.Floor (h);
				float f = h - i;
				float p = v * (1 - s);
				float q = v * (1 - (s * f));
				float t = v * (1 - (s * (1.0f - f)));
				switch (i) {
				case 0:
					r = v;
					g = t;
					b = p;
					break;
				case 1:
					r = q;
					g = v;
					b = p;
					break;
				case 2:
					r = p;
					g = v;
					b = t;
					break;
				case 3:
					r = p;
					g = q;
					b = v;
					break;
				case 4:
					r = t;
					g = p;
					b = v;
					break;
				case 5:
				default:
					r = v;
					g = p;
					b = q;
					break;
				}
			}

			c1 = r;
			c2 = g;
			c3 = b;
		}

		// XYZ <-> Lab
		static private void XYZ_Lab (ref float c1, ref float c2, ref float c3)
		{
			// Dividing by the reference white sends white to L = 100, a = b = 0: Y = 1 gives 116 -
			// 16.
			double X = c1 / referenceX;
			double Y = c2 / referenceY;
			double Z = c3 / referenceZ;
			    
			// Cube root above 0.008856, with a linear segment below so values near black keep a
			// finite slope.
			X = (X > 0.008856) ? Math.Pow (X, 1.0 / 3.0) : (7.787 * X + 16.0 / 116.0);
			Y = (Y > 0.008856) ? Math.Pow (Y, 1.0 / 3.0) : (7.787 * Y + 16.0 / 116.0);
			Z = (Z > 0.008856) ? Math.Pow (Z, 1.0 / 3.0) : (7.787 * Z + 16.0 / 116.0);

			c1 = (float)(116.0 * Y - 16.0);
			c2 = (float)(500 * (X - Y));
			c3 = (float)(200 * (Y - Z));
		}

		static private void Lab_XYZ (ref float c1, ref float c2, ref float c3)
		{
			double Y = (c1 + 16.0) / 116.0;
			double X = c2 / 500.0 + Y;
			double Z = Y - c3 / 200.0;

			double X3 = X * X * X;
			// The inverse tests the cube against the same threshold the forward step tested its
			// input with.
			X = (X3 > 0.008856) ? X3 : (X - 16.0 / 116.0) / 7.787;
			double Y3 = Y * Y * Y;
			Y = (Y3 > 0.008856) ? Y3 : (Y - 16.0 / 116.0) / 7.787;
			double Z3 = Z * Z * Z;
			Z = (Z3 > 0.008856) ? Z3 : (Z - 16.0 / 116.0) / 7.787;

			c1 = (float)(referenceX * X);
			c2 = (float)(referenceY * Y);
			c3 = (float)(referenceZ * Z);
		}

		// Lab <-> Lch
		static private void Lab_Lch (ref float c1, ref float c2, ref float c3)
		{
			double angle = Math.Atan2 (c3, c2);
			// Atan2 returns -pi..pi, and negatives map to 180..360, so -90 degrees becomes 270. An
			// angle of exactly 0, including a = b = 0, maps to 360, not 0.
			angle = (angle > 0 ?
			         (angle / Math.PI) * 180 :
			         360 - (Math.Abs (angle) / Math.PI) * 180);

			c2 = (float)Math.Sqrt (c2 * c2 + c3 * c3);
			c3 = (float)angle;
		}
		
		static private void Lch_Lab (ref float c1, ref float c2, ref float c3)
		{
			double chroma = c2;
			// Any hue is accepted, negative or past 360, since only cos and sin see it.
			double angle = (c3 * Math.PI) / 180;
			c2 = (float)(Math.Cos (angle) * chroma);
			c3 = (float)(Math.Sin (angle) * chroma);
		}

		// XYZ <-> Luv
		static private void XYZ_Luv (ref float c1, ref float c2, ref float c3)
		{
			// black has no chromaticity of its own: take the white point's, so u and v come out zero
			double d = c1 + 15 * c2 + 3 * c3;
			double uPrime = (d == 0) ? referenceU : ((4 * c1) / d);
			double vPrime = (d == 0) ? referenceV : ((9 * c2) / d);
			double Y = c2 / 100.0f;

			Y = (Y > 0.008856) ? Math.Pow (Y, 1.0 / 3.0) : (7.787 * Y + 16.0 / 116.0);
			c1 = (float)(116 * Y - 16);
			// c1 already holds the new L here, and u and v are scaled by it; this must follow the
			// assignment to c1.
			c2 = (float)((13 * c1) * (uPrime - referenceU));
			c3 = (float)((13 * c1) * (vPrime - referenceV));
		}
	
		static private void Luv_XYZ (ref float c1, ref float c2, ref float c3)
		{
			double Y = (c1 + 16.0) / 116.0;
			Y = (Y * Y * Y > 0.008856) ? Y * Y * Y : (Y - 16.0/116.0) / 7.787;

			// L = 0 falls back to the white point's u' and v' instead of dividing by zero.
			double uPrime = (c1 == 0) ? referenceU : c2 / (13 * c1) + referenceU;
			double vPrime = (c1 == 0) ? referenceV : c3 / (13 * c1) + referenceV;
			// c2 is written first because the X and Z formulas below read the new Y from it.
			c2 = (float)(Y * referenceY);
			// Reduces to X = 9 Y u' / (4 v').
			c1 = (float)(-(9 * c2 * uPrime) / ((uPrime - 4) * vPrime - uPrime * vPrime));
			c3 = (float)((9 * c2 - 15 * vPrime * c2 - vPrime * c1) / (3 * vPrime));
		}

		// Luv <-> Lsh
		static private void Luv_Lsh (ref float c1, ref float c2, ref float c3)
		{
			double angle = Math.Atan2 (c3, c2);
			angle = (angle > 0 ?
			         (angle / Math.PI) * 180 :
			         360 - (Math.Abs (angle) / Math.PI) * 180);

			c2 = (float)Math.Sqrt (c2 * c2 + c3 * c3);
			c3 = (float)angle;
		}

		static private void Lsh_Luv (ref float c1, ref float c2, ref float c3)
		{
			double s = c2;
			double h = (c3 * Math.PI) / 180;

			c2 = (float)(Math.Cos (h) * s);
			c3 = (float)(Math.Sin (h) * s);
		}


		/// <summary>
		/// Scaled by 100 so linear sRGB 0..1 lands on the 0..100 XYZ scale. White (1, 1, 1) gives Y
		/// = 21.26 + 71.52 + 7.22 = 100 and X = 95.05, close to referenceX. The inverse carries the
		/// matching 1/100.
		/// </summary>
		static private Matrix3x3 mtx_sRGBLinear_XYZ = new Matrix3x3 (  41.24f, 35.76f,  18.05f,
		                                                              21.26f, 71.52f,  7.22f,
		                                                              1.93f, 11.92f,  95.05f);

		static private Matrix3x3 mtx_XYZ_sRGBLinear = new Matrix3x3 ( 0.032410f,  -0.015374f, -0.004986f,
		                                                             -0.009692f,   0.018760f,  0.000416f,
		                                                              0.000556f,  -0.002040f,  0.010570f);


		/// <summary>
		/// A vertex used for the conversion path-finding
		/// </summary>
		internal class Vertex {
			/// <summary>
			/// Cost counts edges from the source, and Int32.MaxValue marks a space not yet reached.
			/// Previous links back along the cheapest path.
			/// </summary>
			internal readonly ColorSpace Id;
			internal int Cost;
			internal Vertex Previous = null;

			internal Vertex (int cost, ColorSpace id)
			{
				Cost = cost;
				Id = id;
			}
		}

		/// <summary>
		/// An edge in the conversion graph
		/// </summary>
		internal class Conversion {
			/// <summary>
			/// A conversion function; c1, c2, c3 are input and output.
			/// </summary>
			internal delegate void Converter (ref float c1, ref float c2, ref float c3);

			internal readonly ColorSpace Source;
			internal readonly ColorSpace Target;

			// presently either a matrix or a converter
			internal readonly Converter Convert;
			/// <summary>
			/// Each constructor sets exactly one of Convert and Matrix; Convert is checked first.
			/// </summary>
			internal readonly Matrix3x3 Matrix;

			// constructor for a method-based conversion function
			internal Conversion (ColorSpace source, ColorSpace target, Converter converter)
			{
				Source = source;
				Target = target;
				Convert = converter;
			}

			// constructor for a matrix-based conversion function
			internal Conversion (ColorSpace source, ColorSpace target, Matrix3x3 matrix)
			{
				Source = source;
				Target = target;
				Matrix = matrix;
			}

		}

		// this table lists all of the edges in the conversion network.
		static private Conversion[] ConversionEdges = {
			new Conversion (ColorSpace.sRGBLinear, ColorSpace.XYZ, mtx_sRGBLinear_XYZ),
			new Conversion (ColorSpace.Lab, ColorSpace.XYZ, new Conversion.Converter (Lab_XYZ)),
			new Conversion (ColorSpace.Luv, ColorSpace.XYZ, new Conversion.Converter (Luv_XYZ)),
			new Conversion (ColorSpace.XYZ, ColorSpace.sRGBLinear, mtx_XYZ_sRGBLinear),
			new Conversion (ColorSpace.XYZ, ColorSpace.Lab, new Conversion.Converter (XYZ_Lab)),
			new Conversion (ColorSpace.XYZ, ColorSpace.Luv, new Conversion.Converter (XYZ_Luv)),
			new Conversion (ColorSpace.sRGBLinear, ColorSpace.sRGBPrime, new Conversion.Converter (sRGBLinear_sRGBPrime)),
			new Conversion (ColorSpace.sRGBPrime, ColorSpace.sRGBLinear, new Conversion.Converter (sRGBPrime_sRGBLinear)),
			new Conversion (ColorSpace.Lch, ColorSpace.Lab, new Conversion.Converter (Lch_Lab)),
			new Conversion (ColorSpace.Lab, ColorSpace.Lch, new Conversion.Converter (Lab_Lch)),
			new Conversion (ColorSpace.sRGBLinear, ColorSpace.HSV, new Conversion.Converter (sRGBLinear_HSV)),
			new Conversion (ColorSpace.HSV, ColorSpace.sRGBLinear, new Conversion.Converter (HSV_sRGBLinear)),
			new Conversion (ColorSpace.Lsh, ColorSpace.Luv, new Conversion.Converter (Lsh_Luv)),
			new Conversion (ColorSpace.Luv, ColorSpace.Lsh, new Conversion.Converter (Luv_Lsh))
		};

		// the path, as a list of edges to follow to get from source colorspace
		// to target colorspace.
		private ArrayList conversionPath = new ArrayList ();

		///
		/// The colorspaces presently supported by the converter.
		///
		public enum ColorSpace {
			/// <summary>
			/// Count equals Undefined, so the path search makes a vertex for every real space and
			/// none for Undefined. Edges in ConversionEdges are one-way, so each direction needs
			/// its own entry.
			/// </summary>
			sRGBPrime = 0,
			sRGBLinear,
			HSV,
			XYZ,
			Lab,
			Lch,
			Luv,
			Lsh,
			Undefined,
			Count = Undefined
		};




		///
		/// Removes the vertex with the lowest cost from the list and returns it.
		///
		private Vertex ExtractMinimumCostVertex (ArrayList list)
		{
			// if we were serious, we would do something more sophisticated here.
			Vertex result = (Vertex)list[0];
			// A linear scan in which ties go to the earliest entry. The list must not be empty.
			int i = 0;

			for (int x = 1; x < list.Count; x++) {
				Vertex v = (Vertex)list[x];
				if (v.Cost < result.Cost) {
					result = v;
					i = x;
				}
			}

			list.RemoveAt (i);
			return result;
		}

		/// Finds the vertex in a graph of vertices with a certain name
		private Vertex FindVertex (ArrayList list, ColorSpace id)
		{
			// Returns null when the space is not in the list, for example once it has moved to the
			// closed set.
			foreach (Vertex v in list)
				if (v.Id == id)
					return v;

			return null;
		}

		/// <summary>
		/// Returns the first edge with this source and target, or null.
		/// </summary>
		private Conversion FindEdge (ColorSpace id, ColorSpace idTarget)
		{
			lock (ConversionEdges) {
				foreach (Conversion e in ConversionEdges)
					if (e.Source == id && e.Target == idTarget)
						return e;
			}

			return null;
		}

		/// <summary>
		/// Sets up the colorspace converter instance between two colorspaces.
		/// </summary>
		/// <param name="source">The input color space.</param>
		/// <param name="target">The output color space.</param>
		public ColorSpaceConverter (ColorSpace source, ColorSpace target)
		{
			// Dijkstra with every edge costing 1, so the path has the fewest conversions.
			// sRGBPrime to Lch runs sRGBPrime, sRGBLinear, XYZ, Lab, Lch: four steps.
			ArrayList closedSet = new ArrayList ();
			ArrayList openSet = new ArrayList ();

			// initialize open set w/ vertices
			for (int i = 0; i < (int)ColorSpace.Count; i++) {
				if (i == (int)source)
					openSet.Add (new Vertex (0, (ColorSpace)i));
				else
					openSet.Add (new Vertex (Int32.MaxValue, (ColorSpace)i));
			}

			while (openSet.Count > 0) {
				Vertex current = ExtractMinimumCostVertex (openSet);
				closedSet.Add (current);

				// Stops once the target is settled; vertices still open keep their costs.
				if (current.Id == target)
					break;

				lock (ConversionEdges) {
					foreach (Conversion edge in ConversionEdges) {
						if (edge.Source == current.Id) {
							Vertex v = FindVertex (openSet, edge.Target);
							if (v != null) {
								int cost = 1; // cost of a conversion
								if (v.Cost > current.Cost + cost) {
									v.Cost = current.Cost + cost;
									v.Previous = current;
								}
							}
						}
					}
				}
			}

			Vertex prev = FindVertex (closedSet, target);
			// When source equals target the path stays empty, and Convert returns its input
			// unchanged.
			if (prev == null || prev.Cost == Int32.MaxValue)
				throw new ArgumentException ("conversion path not found: " + source.ToString() + "->" + target.ToString());

			while (prev.Previous != null) {
				Conversion c = FindEdge (prev.Previous.Id, prev.Id);
				// The walk goes back from the target, so inserting at the front leaves the edges
				// in source-to-target order.
				conversionPath.Insert (0, c);
				prev = prev.Previous;
			}
		}

		/// <summary>
		/// Converts a given color value between the two colorspaces used
		/// to create this ColorSpaceConverter instance.
		/// </summary>
		public void Convert (float c1, float c2, float c3, out float c1out, out float c2out, out float c3out)
		{
			// Each step reads and overwrites the same three values, so the order in conversionPath
			// matters.
			c1out = c1;
			c2out = c2;
			c3out = c3;

			foreach (Conversion c in conversionPath) {
				if (c.Convert != null)
					c.Convert (ref c1out, ref c2out, ref c3out);
				else
					c.Matrix.Transform (ref c1out, ref c2out, ref c3out);
			}
		}
	}
}
