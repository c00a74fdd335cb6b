/*
 * Wraps a GDI+ Matrix and raises Changed after every method that changes it. It serializes to XML
 * as text: the getter writes "matrix(a b c d e f )", and the setter parses a chain of SVG-style
 * transform functions. The parsed functions are applied one by one through the same Translate,
 * Scale, Rotate, Shear and Multiply methods, each prepending in GDI+ default order. The XML setter
 * builds on whatever the matrix already holds, so a freshly constructed identity is the expected
 * starting point.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace TelveTix.CoreGraphics
{
	public class Matrix2D
	{
		public delegate void ChangeHandler();
		
		System.Drawing.Drawing2D.Matrix mtx = new System.Drawing.Drawing2D.Matrix();
		
		private ChangeHandler changed;

		public Matrix2D()
		{
		}
		
		/// <summary>
		/// Takes the text between the first "(" and the first ")" and splits it on spaces, commas
		/// and tabs, using invariant culture: "translate(10, 20)" gives [10, 20]. Empty parentheses
		/// give an empty array.
		/// </summary>
		private float[] parseNumbers(string numberGroup)
		{
			int indexOfLeftParen = numberGroup.IndexOf("(");
			int indexOfRightParen = numberGroup.IndexOf(")");
			
			string numbers = numberGroup.Substring(indexOfLeftParen+1, indexOfRightParen-indexOfLeftParen-1).Trim();

			string [] split = numbers.Split(new char [] {' ', ',', '\t'}, StringSplitOptions.RemoveEmptyEntries);
			
			float [] values = new float[split.Length];

			int index = 0;
			
			foreach (string v in split)
			{
				values[index++] = float.Parse(v, NumberFormatInfo.InvariantInfo);
			}
			
			return values;
		}
		
		/// <summary>
		/// The function name is matched as a prefix of the already lowercased text. A name that
		/// matches none of the branches is skipped without error, but an empty argument list always
		/// throws.
		/// </summary>
		private void applyTransform(string transform)
		{
			float[] values = parseNumbers(transform);
				
			if (values.Length > 0)
			{
				if (transform.StartsWith("matrix"))
				{
					if (values.Length == 6)
					{
						// The temporary wrapper takes ownership of the new Matrix, and it is
						// disposed once it has been multiplied in.
						Matrix2D m = new Matrix2D(new System.Drawing.Drawing2D.Matrix(values[0], values[1], values[2], values[3], values[4], values[5]));
						this.Multiply(m);
						m.StandardMatrix.Dispose();
					}
					else
						throw new Exception("transform parser error (matrix)");
				}
				else if (transform.StartsWith("translate"))
				{
					// translate with a single value moves only along x. scale with a single value
					// scales both axes alike.
					this.Translate(values[0], values.Length>1?values[1]:0);
				}
				else if (transform.StartsWith("rotate"))
				{
					if (values.Length == 1)
						this.Rotate(values[0]);
					else if (values.Length == 3)
						this.RotateAt(values[0], values[1], values[2]);
					else
						throw new Exception("transform parser error (rotate)");
				}
				else if (transform.StartsWith("scale"))
				{
					this.Scale(values[0], values.Length>1?values[1]:values[0]);
				}
				else if (transform.StartsWith("skewx"))
				{
					// Skew angles are in degrees and become shear factors through the tangent: 45
					// gives 1.
					this.Shear((float)Math.Tan(values[0] * Math.PI / 180), 0);
				}
				else if (transform.StartsWith("skewy"))
				{
					this.Shear(0, (float)Math.Tan(values[0] * Math.PI / 180));
				}
			}
			else
				throw new Exception("transform parser error");
		}
		
		[XmlText]
		public string _matrix
		{
			get 
			{
				// Elements returns m11, m12, m21, m22, dx, dy. Each value is followed by a space,
				// so the text ends with " )".
				float[] values = mtx.Elements; 
				string strValue = "matrix(";

				foreach (var v in values)
				{
					strValue += v.ToString(NumberFormatInfo.InvariantInfo) + " ";
				}

				return strValue+")";
			}
			
			set
			{
				// The input is lowercased, so "skewX" is matched as "skewx". Each pass takes one
				// "name(args)" chunk up to the next ")". A ")" at index 1 or below, or none at all
				// (-1), ends the loop. For example, "translate(5,5), scale(2)" applies translate
				// and then scale.
				string gp = value.Trim().ToLower();
				
				while (gp.Length > 0)
				{
					int ixEndOfParens = gp.IndexOf(")");

					if (ixEndOfParens <= 1)
						break;
					
					applyTransform(gp.Substring(0, ixEndOfParens+1)); // break into <transform>(<value>) <value>
					gp = gp.Substring(ixEndOfParens+1).TrimStart(' ', ',', '\t', '\r', '\n');
				}
				
			}
		}
		
		/// <summary>
		/// The passed Matrix becomes owned by this wrapper, and the default identity created by the
		/// field initializer is disposed.
		/// </summary>
		public Matrix2D(System.Drawing.Drawing2D.Matrix mtx)
		{
			this.mtx.Dispose();
			this.mtx = mtx;
		}
		
		public System.Drawing.Drawing2D.Matrix StandardMatrix
		{
			get { return this.mtx; }
		}
		
		public event ChangeHandler Changed
		{
			 // The add and remove accessors lock on this instance while changing the handler list.
			 add
			  {
				 lock (this)
				  {
					 changed += value;
				  }
			  }
			  remove
			  {
				 lock (this)
				  {
					 changed -= value;
				  }
			  }
		}
		
		public Matrix2D Clone()
		{
			Matrix2D m = new Matrix2D(mtx.Clone());
			// The clone raises the same handlers as this one at the moment of cloning. Delegates
			// are immutable, so later subscriptions to either object do not reach the other.
			m.changed = this.changed;
			return m;
		}
		
		public void Invert()
		{
			this.mtx.Invert();
			
			if (this.changed != null)
				changed();
		}
		
		public void Multiply(Matrix2D mtx)
		{
			// GDI+ prepends by default, so the given matrix acts on points before the existing
			// transform.
			this.mtx.Multiply(mtx.StandardMatrix);
			
			if (this.changed != null)
				changed();
		}

		public void Append(Matrix2D mtx)
		{
			// Append order makes the given matrix act after the existing transform.
			this.mtx.Multiply(mtx.StandardMatrix, MatrixOrder.Append);
			
			if (this.changed != null)
				changed();
		}

		public void Reset()
		{
			this.mtx.Reset();

			if (this.changed != null)
				changed();
		}

		public void Rotate(float degrees)
		{
			this.mtx.Rotate(degrees);

			if (this.changed != null)
				changed();
		}
		
		public void RotateAt(float degrees, float x, float y)
		{
			this.mtx.RotateAt(degrees, new PointF(x, y));

			if (this.changed != null)
				changed();
		}
		
		public void Scale(float xScale, float yScale)
		{
			this.mtx.Scale(xScale, yScale);

			if (this.changed != null)
				changed();
		}
		
		public void Shear(float x, float y)
		{
			this.mtx.Shear(x, y);

			if (this.changed != null)
				changed();
		}
		
		public void Translate(float xOffset, float yOffset)
		{
			this.mtx.Translate(xOffset, yOffset);

			if (this.changed != null)
				changed();
		}
		
		public bool IsIdentity
		{
			get {return this.mtx.IsIdentity; }
		}
		
		public bool IsInvertible
		{
			get {return this.mtx.IsInvertible; }
		}

		/// <summary>
		/// The points are changed in place in the caller's array. The vector variants ignore the
		/// translation part.
		/// </summary>
		public void TransformPoints(PointF[] pts)
		{
			this.mtx.TransformPoints(pts);
		}
		
		public PointF TransformPoint(PointF pt)
		{
			PointF[] pts = new PointF[1];
			pts[0] = pt;
			this.mtx.TransformPoints(pts); 
			return pts[0];
		}
		
		public void TransformVectors(PointF[] pts)
		{
			this.mtx.TransformVectors(pts);
		}

		public PointF TransformVector(PointF pt)
		{
			PointF[] pts = new PointF[1];
			pts[0] = pt;
			this.mtx.TransformVectors(pts);
			return pts[0];
		}
	}
}
