/*
 * Holds a 5x5 colour matrix in the row-vector layout GDI+ uses, where a colour is the row (R, G,
 * B, A, 1), output channel j is its dot product with column j, and row 4 holds offsets. The matrix
 * is built up by composing elementary operations. Each operation fills a fresh matrix and hands it
 * to Multiply, which appends it so that it acts after everything already in the matrix, then
 * raises Changed. HueRotate stacks its rotations and shears on a scratch matrix through the
 * private static helpers and appends the product once. StandardMatrix and TransformImage pass the
 * result to GDI+, and TransformColor applies it to one colour with the same arithmetic.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;

namespace TelveTix.CoreGraphics
{
	//*******************************************
	// Class ColorMatrix
	//*******************************************
	/// <summary>
	/// Summary description for ColorMatrix.
	/// </summary>
	public class ColorMatrixClass
	{
		#region Construction...
		/// <summary>
		/// Starts as the identity given by the field initializer.
		/// </summary>
		public ColorMatrixClass()
		{}

		/// <summary>
		/// Copies element by element into this instance's own identity-initialised rows, so later
		/// changes to the argument do not reach this matrix. The argument needs at least 5 rows of
		/// at least 5 values, or the indexing throws.
		/// </summary>
		public ColorMatrixClass(float[][] matrix)
		{
			for (int i = 0; i < 5; ++i)
			{
				for (int j = 0; j < 5; j++)
				{
					this.matrix[i][j] = matrix[i][j];
				}
			}
		}
		#endregion

		#region Event Handling...
		public delegate void ChangeHandler();

		/// <summary>
		/// Raised after every public operation that changes the matrix.
		/// </summary>
		public event ChangeHandler Changed
		{
			// Synchronized makes adding and removing handlers take a lock on this instance, so
			// concurrent subscriptions do not lose each other.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add	{ changed += value;		}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove	{ changed -= value;		}
		}
		#endregion

		#region Methods...
		public ColorMatrixClass	Clone()
		{
			ColorMatrixClass result = new ColorMatrixClass(this.matrix);
			// The copy shares the current subscribers. Delegates are immutable, so subscribing to
			// either object afterwards does not affect the other.
			result.changed = changed;
			return result;
		}
		
		/// <summary>
		/// Multiply - multiplies the passed matrix into the local one
		/// </summary>
		public void Multiply(ColorMatrixClass mtx, bool prepend)
		{
                	// With prepend false the product is this × mtx, so mtx acts after the existing
                	// transform; with prepend true it is mtx × this, so mtx acts first. For
                	// example, after Scale(1, 2, 1, 1), appending Translate(0, 0.1, 0, 0) maps red
                	// 0.3 to 0.3·2 + 0.1 = 0.7, while prepending it gives (0.3 + 0.1)·2 = 0.8.
                	ColorMatrixClass mtx0 = prepend ? this : mtx;
                	ColorMatrixClass mtx1 = prepend ? mtx : this;
                	
                    	// Results go into a separate matrix, so this and mtx may be the same
                    	// object without reading entries that were already overwritten.
                    	ColorMatrixClass temp = new ColorMatrixClass();
                    	
                    	for (int i = 0; i < 5; ++i)
                    	{
                        	for (int j = 0; j < 5; ++j)
                        	{
                            		float sum = 0.0f;
                            		for (int k = 0; k < 5; ++k) 
                            		{
                                		// Row i of mtx1 against column j of mtx0, summed over all
                                		// five entries including alpha and offset.
                                		sum += (mtx1.matrix[i][k] * mtx0.matrix[k][j]);
                                	}
                            		temp.matrix[i][j] = sum;
                        	}
                    	}
                    	// Replaces the array reference instead of copying into it.
                    	this.matrix = temp.matrix;
                    	
                    	if (changed != null)
                    	{
                        	changed();
                    	}
		}
		
		/// <summary>
		/// Restores the identity in place, keeping the current arrays.
		/// </summary>
		public void Reset()
		{
			for (int i = 0; i < 5; ++i)
			{
				for (int j = 0; j < 5; ++j)
				{
					matrix[i][j] = (j == i) ? 1 : 0.0f;
				}
			}
			
			if (changed != null)
			{
				changed();
			}
		}
		
		/// <summary>
		/// Rotate about an arbitrary axis
		/// </summary>
		public void RotateAboutAxis(float rr, float gg, float bb, float radians)
                {
                	// Builds the axis-angle rotation about the colour-space axis (rr, gg, bb),
                	// setting only the 3x3 colour block and leaving alpha and offsets at identity.
                	// The axis is normalised first, so its length does not matter. An all-zero
                	// axis divides 0 by 0 and fills the block with NaN.
                	ColorMatrixClass mtx = new ColorMatrixClass();
                
                	float len = (float)Math.Sqrt((rr * rr) + (gg * gg) + (bb * bb));
                	float cos = (float)Math.Cos(radians);
                	float sin = (float)Math.Sin(radians);
                	
                	rr /= len;
                	gg /= len;
                	bb /= len;
                	
                	// Each entry is (1 - cos)·u_i·u_j, plus cos on the diagonal and ±sin·u_k off
                	// it. With radians = 0 this reduces to the identity.
                	mtx.matrix[0][0] = (1.0f - cos) * (rr * rr) + cos;
                	mtx.matrix[0][1] = ((1.0f - cos) * rr * gg) - (sin * bb);
                	mtx.matrix[0][2] = ((1.0f - cos) * rr * bb) + (sin * gg);
                	mtx.matrix[1][0] = ((1.0f - cos) * gg * rr) + (sin * bb);
                	mtx.matrix[1][1] = ((1.0f - cos) * gg * gg) + cos;
                	mtx.matrix[1][2] = ((1.0f - cos) * gg * bb) - (sin * rr);
                	mtx.matrix[2][0] = ((1.0f - cos) * bb * rr) - (sin * gg);
                	mtx.matrix[2][1] = ((1.0f - cos) * bb * gg) + (sin * rr);
                	mtx.matrix[2][2] = ((1.0f - cos)* bb * bb) + cos;
                	
                	// Appended, so the rotation acts after the existing transform.
                	Multiply(mtx, false);
                }
                
               	//*******************************************
		// HueRotate
		//*******************************************
		/// <summary>
		/// HueRotate
		/// </summary>
		/// <param name="radians">rotation angle in radians</param>
		/// <param name="preserveLuminance">maintain saturation</param>
		public void HueRotate(float radians, bool preserveLuminance)
		{
			// Replaces the angle by 2π minus its remainder, which reverses its sense: π/2 becomes
			// 3π/2. C# % keeps the dividend's sign, so -π/2 becomes 5π/2, and 0 becomes 2π, which
			// still rotates by nothing.
			radians = (float)(Math.PI * 2.0 - (radians % (Math.PI * 2.0)));
			ColorMatrixClass mtx = new ColorMatrixClass();
			
			float sqrt2 = (float)Math.Sqrt(2);
			float sqrt3 = (float)Math.Sqrt(3);
			
			float sin = (float)(Math.Sin(radians));
			float cos = (float)(Math.Cos(radians));
			
			// The rotation about red (sine -1/√2, cosine 1/√2) and then about green (sine 1/√3,
			// cosine √2/√3) carry the grey diagonal onto the blue axis: (1, 1, 1) becomes (1, 0,
			// √2) and then (0, 0, √3). A turn about blue then changes hue while grey stays fixed.
			// The closing calls with c and a undo both rotations in reverse order.
			float a = 1 / sqrt2;
			float b = 1 / sqrt2;
			_rotateAboutR(mtx, -a, +b);
			
			float c = -1 / sqrt3;
			float d = sqrt2 / sqrt3;
			_rotateAboutG(mtx, -c, +d);
			
			float e = 0.0f;
			float f = 0.0f;
			
			// The luminance weights are carried through the rotations so far, and red and green
			// are sheared into blue by their ratios to the transformed blue weight. The opposite
			// shear follows the blue rotation, so it brackets only the hue turn.
			if (preserveLuminance)
			{
				XmlColorFloat weights;
				weights.Red   = ColorMatrixClass.RScale;
				weights.Green = ColorMatrixClass.GScale;
				weights.Blue  = ColorMatrixClass.BScale;
				// Alpha 1 picks up row 3 and row 4 of the scratch matrix. Both are still identity
				// rows, so they add nothing to red, green or blue.
				weights.Alpha = 1.0f;
				weights = _transformColor(mtx, weights);
				e = weights.Red / weights.Blue;
				f = weights.Green / weights.Blue;
				_shearAboutBlue(mtx, e, f);
			}
			
			// The hue turn itself: a rotation about the blue axis, which now carries the grey
			// diagonal.
			_rotateAboutB(mtx,	sin, cos);
			
			if (preserveLuminance)
			{
				_shearAboutBlue(mtx, -e, -f);
			}
			
			_rotateAboutG(mtx, c, d);
			_rotateAboutR(mtx, a, b);
			
			// Only the finished product is appended to this object. The helpers' Multiply calls
			// act on the scratch matrix, which has no subscribers.
			Multiply(mtx, false);	
		}
		
		/// <summary>
		/// Blends the identity with a matrix whose columns all hold the luminance weights: row i
		/// gets (1 - level)·weight_i, plus level on the diagonal. Level 1 gives the identity. Level
		/// 0 makes every channel 0.299R + 0.587G + 0.114B, which is grey. Levels above 1 make the
		/// off-diagonal entries negative and push colours away from grey.
		/// </summary>
		public void Saturation(float level)
                {
                	ColorMatrixClass mtx = new ColorMatrixClass();
                	
                	mtx.matrix[0][0] = ((1.0f - level) * ColorMatrixClass.RScale) + level;
                	mtx.matrix[0][1] =  (1.0f - level) * ColorMatrixClass.RScale;
                	mtx.matrix[0][2] =  (1.0f - level) * ColorMatrixClass.RScale;
                
                	mtx.matrix[1][0] =  (1.0f - level) * ColorMatrixClass.GScale;
                	mtx.matrix[1][1] = ((1.0f - level) * ColorMatrixClass.GScale) + level;
                	mtx.matrix[1][2] =  (1.0f - level) * ColorMatrixClass.GScale;
                
                	mtx.matrix[2][0] =  (1.0f - level) * ColorMatrixClass.BScale;
                	mtx.matrix[2][1] =  (1.0f - level) * ColorMatrixClass.BScale;
                	mtx.matrix[2][2] = ((1.0f - level) * ColorMatrixClass.BScale) + level;
                	
                	Multiply(mtx, false);
                	if (changed != null)
                	{
                		changed();
                	}
                }
                
		/// <summary>
		/// The parameters come alpha first, but alpha lands at [3][3]. Only the diagonal is set, so
		/// this scales channels without adding offsets.
		/// </summary>
		public void Scale(float aa, float rr, float gg, float bb) 
		{
                	ColorMatrixClass mtx = new ColorMatrixClass();
                	
                	mtx.matrix[0][0] = rr;
                	mtx.matrix[1][1] = gg;
                	mtx.matrix[2][2] = bb;
                	mtx.matrix[3][3] = aa;
                	
                	Multiply(mtx, false);
                	if (changed != null)
                	{
                    		changed();
                	}
		}
		
		/// <summary>
		/// Keeps only red, scaled by 1/0.299 (about 3.34), zeroes green and blue and leaves alpha
		/// unchanged. It then turns the hue by hue full turns (0.5 gives π radians) with luminance
		/// preserved, and applies the saturation level.
		/// </summary>
		public void Colorize(float hue, float saturation)
                {
                	Scale(1.0f, 1.0f / RScale, 0, 0);
                	HueRotate((float)((double)hue * Math.PI * 2.0), true); 
                	Saturation(saturation);
                	if (changed != null)
                	{
                    		changed();
                	}
                }
                
                /// <summary>
                /// Offsets live in row 4, which multiplies the constant 1 of the colour row.
                /// Translate(0, 0.1, 0, 0) therefore adds 0.1 to red after all earlier operations.
                /// </summary>
                public void Translate(float aa, float rr, float gg, float bb)
                {
                	ColorMatrixClass mtx = new ColorMatrixClass();
                
                	mtx.matrix[4][0] = rr;
                	mtx.matrix[4][1] = gg;
                	mtx.matrix[4][2] = bb;
                	mtx.matrix[4][3] = aa;
                
                	Multiply(mtx, false);
                	if (changed != null)
                	{
                		changed();
                	}
                }
                
                /// <summary>
                /// Draws the input through GDI+ with this matrix into a new lock of the same size
                /// and format. The caller owns the returned lock, and the input is disposed only
                /// when disposeInput is true.
                /// </summary>
                public ImageLock TransformImage(ImageLock image, bool disposeInput)
                {
			ImageLock lock0 = ImageManager.Instance.GetImageLock(image.Width, image.Height, image.PixelFormat);
			
			using (System.Drawing.Bitmap bitmap0 = ImageManager.Instance.BitmapFromImageLock(lock0))
			{
				using (System.Drawing.Graphics graphics = Graphics.FromImage(bitmap0))
				{
					using (System.Drawing.Imaging.ImageAttributes imgAttribs = new System.Drawing.Imaging.ImageAttributes())
					{
						imgAttribs.SetColorMatrix(this.StandardMatrix, System.Drawing.Imaging.ColorMatrixFlag.Default, System.Drawing.Imaging.ColorAdjustType.Bitmap);
						using (System.Drawing.Bitmap bitmap1 = ImageManager.Instance.BitmapFromImageLock(image))
						{
							// SourceCopy writes the transformed pixels, alpha included, over the
							// new lock's content instead of blending with it.
							graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
							// Both rectangles have the source size because lock0 was created with
							// the same dimensions, so nothing is scaled.
							graphics.DrawImage(bitmap1, new System.Drawing.Rectangle(0, 0, bitmap0.Width, bitmap0.Height), 0, 0, bitmap1.Width, bitmap1.Height, GraphicsUnit.Pixel, imgAttribs);
						}
					}
				}
			}

			if (disposeInput)
			{	
				image.Dispose();
			}

			return lock0;
                }
		/// <summary>
		/// Applies the matrix to one colour with the row-vector arithmetic of _transformColor. The
		/// results are not clamped.
		/// </summary>
		public XmlColorFloat TransformColor(XmlColorFloat color)
		{
			return _transformColor(this, color);
		}

		/// <summary>
		/// Builds a new GDI+ ColorMatrix from the current values on every read.
		/// </summary>
		public System.Drawing.Imaging.ColorMatrix StandardMatrix
		{
			get	{ return new System.Drawing.Imaging.ColorMatrix(matrix);	}
		}

		#region Internal Methods...
		/// <summary>
		/// Appends a rotation in the green-blue plane that leaves red fixed. Callers pass the sine
		/// and cosine directly, not an angle.
		/// </summary>
		private static void _rotateAboutR(ColorMatrixClass mtx0, float sin, float cos)
		{
			ColorMatrixClass mtx1 = new ColorMatrixClass();

			mtx1.matrix[0][0] = 1.0f;
			mtx1.matrix[0][1] = 0.0f;
			mtx1.matrix[0][2] = 0.0f;
			
			mtx1.matrix[1][0] = 0.0f;
			mtx1.matrix[1][1] =  cos;
			mtx1.matrix[1][2] = -sin;
			
			mtx1.matrix[2][0] = 0.0f;
			mtx1.matrix[2][1] =  sin;
			mtx1.matrix[2][2] =  cos;
			
			mtx0.Multiply(mtx1, false);
		}

		/// <summary>
		/// Appends a rotation in the red-blue plane that leaves green fixed.
		/// </summary>
		private static void _rotateAboutG(ColorMatrixClass mtx0, float sin, float cos)
                {
                	ColorMatrixClass mtx1 = new ColorMatrixClass();
                
                	mtx1.matrix[0][0] =  cos;
                	mtx1.matrix[0][1] = 0.0f;
                	mtx1.matrix[0][2] = sin;
                
                	mtx1.matrix[1][0] = 0.0f;
                	mtx1.matrix[1][1] = 1.0f;
                	mtx1.matrix[1][2] = 0.0f;
                
                	mtx1.matrix[2][0] = -sin;
                	mtx1.matrix[2][1] = 0.0f;
                	mtx1.matrix[2][2] = cos;
                	
                	mtx0.Multiply(mtx1, false);
                }
                
                /// <summary>
                /// Appends a rotation in the red-green plane that leaves blue fixed. HueRotate uses
                /// it for the actual hue turn.
                /// </summary>
                private static void _rotateAboutB(ColorMatrixClass mtx0, float sin, float cos)
                {
                	ColorMatrixClass mtx1 = new ColorMatrixClass();
                
                	mtx1.matrix[0][0] =  cos;
                	mtx1.matrix[0][1] = -sin;
                	mtx1.matrix[0][2] =  0.0f;
                
                	mtx1.matrix[1][0] =  sin;
                	mtx1.matrix[1][1] =  cos;
                	mtx1.matrix[1][2] =  0.0f;
                
                	mtx1.matrix[2][0] = 0.0f;
                	mtx1.matrix[2][1] = 0.0f;
                	mtx1.matrix[2][2] = 1.0f;
                
                	mtx0.Multiply(mtx1, false);
                }
                
                /// <summary>
                /// Adds R·red + G·green to the blue output and leaves red and green unchanged.
                /// </summary>
                private static void _shearAboutBlue(ColorMatrixClass mtx0, float red, float green)
                {
                	ColorMatrixClass mtx1 = new ColorMatrixClass();
                
                	mtx1.matrix[0][2] = red;
                	mtx1.matrix[1][2] = green;
                
                	mtx0.Multiply(mtx1, false);
                }
		
		/// <summary>
		/// Computes output channel j as R·m[0][j] + G·m[1][j] + B·m[2][j] + A·m[3][j] + m[4][j].
		/// For example, with only Translate(0, 0.1, 0, 0) applied, (0.2, 0.2, 0.2, 1) becomes (0.3,
		/// 0.2, 0.2, 1).
		/// </summary>
		private static XmlColorFloat _transformColor(ColorMatrixClass mtx, XmlColorFloat color)
		{
			XmlColorFloat result;
			
			result.Red   = (color.Red * mtx.matrix[0][0]) + color.Green * mtx.matrix[1][0] + color.Blue * mtx.matrix[2][0] + color.Alpha * mtx.matrix[3][0] + mtx.matrix[4][0];
			result.Green = (color.Red * mtx.matrix[0][1]) + color.Green * mtx.matrix[1][1] + color.Blue * mtx.matrix[2][1] + color.Alpha * mtx.matrix[3][1] + mtx.matrix[4][1];
			result.Blue  = (color.Red * mtx.matrix[0][2]) + color.Green * mtx.matrix[1][2] + color.Blue * mtx.matrix[2][2] + color.Alpha * mtx.matrix[3][2] + mtx.matrix[4][2];
			result.Alpha = (color.Red * mtx.matrix[0][3]) + color.Green * mtx.matrix[1][3] + color.Blue * mtx.matrix[2][3] + color.Alpha * mtx.matrix[3][3] + mtx.matrix[4][3];
			
			return result;
		}
		#endregion
		#endregion
		#region Constants...
		/// <summary>
		/// Rec. 601 luma weights, which sum to 1. They drive Saturation, Colorize and the
		/// luminance-preserving hue rotation.
		/// </summary>
		const float RScale = 0.299f;
		const float GScale = 0.587f;
		const float BScale = 0.114f;
		#endregion
		
		#region Data...

		/// <summary>
		/// Indices 0–3 are red, green, blue and alpha, and row 4 holds the offsets. Column 4 is
		/// never read by _transformColor.
		/// </summary>
		float[][] matrix = 
			{ 
				new float[]{1.0f, 0.0f, 0.0f, 0.0f, 0.0f},
				new float[]{0.0f, 1.0f, 0.0f, 0.0f, 0.0f},
				new float[]{0.0f, 0.0f, 1.0f, 0.0f, 0.0f}, 
				new float[]{0.0f, 0.0f, 0.0f, 1.0f, 0.0f},
				new float[]	{0.0f, 0.0f, 0.0f, 0.0f, 1.0f}
			};
		/// <summary>
		/// Subscriber list behind Changed. It is null while nobody is subscribed, hence the null
		/// check before each raise.
		/// </summary>
		ChangeHandler changed;
		#endregion
	}
}
