/*
 * Interpolates a scalar curve through keyed values ordered by dt, registering itself as the
 * Evaluator's synthesizer. Each evaluation finds the surrounding keys with GetSegment and blends
 * them with TCBValue.Evaluate, using the outer neighbours to shape the tangents. ReverseLookup
 * inverts the curve for a given value by scanning the keys and then bisecting through Evaluate.
 */
using System;
using System.Collections;
using TelveTix.CoreGraphics;

namespace TelveTix.CoreGraphics.ParamLibrary {
	/// <summary>
	/// represents a parametric spline
	/// </summary>
	public class Spline : Evaluator{
		public enum SplineType{
			CatmullRom,TCB
		}

		SplineType type;
		/// <summary>
		/// Keys are dt values, and SortedList.Add throws on a duplicate dt.
		/// </summary>
		SortedList sortedList = new SortedList();

		public Spline(SplineType type){
			Synthesizer += new SynthesisHandler(Spline_Synthesizer);
			this.type = type;
		}
		public void AddValue(double dt, double val){
			sortedList.Add(dt, new TCBValue(val, 0, 0,0));
		}
		public void AddValue(double dt, double val, double tension,double continuity, double bias){
			sortedList.Add(dt, new TCBValue(val, tension, continuity, bias));
		}
		public void AddValue(double dt, double val, double tension){
			sortedList.Add(dt, new TCBValue(val, tension, 0, 0));
		}
		public void AddValue(double dt, TCBValue tcb){
			// Stores a copy, so later changes to the caller's object do not alter the curve.
			sortedList.Add(dt,tcb.Clone());
		}

		public SortedList SplineValues{
			get{
				return sortedList;
			}
		}

		/// <summary>
		/// Bisects between key0 and key1 until the midpoint evaluates within error of val. It
		/// assumes the curve rises across the span and returns key0 when val falls outside it. It
		/// uses the full Evaluate, so children and Level affect the match.
		/// </summary>
		double BinarySearch(double key0, double key1, double val, double error){
			double mid = (key0+key1)/2;
			double val0 = Evaluate(key0);
			double val1 = Evaluate(mid);
			double val2 = Evaluate(key1);
			if (CorePrimitives.Macro.IsWithinEpsilon(val1,val,error)){
				return mid;
			}
			if (val>val0 && val<=val1){
				return BinarySearch(key0,mid,val,error);
			}
			if (val>val1 && val<=val2){
				return BinarySearch(mid,key1,val,error);
			}
			return key0;
		}

		public double ReverseLookup(double valueOnSpline){
			//only works if the spline is totally monotonic.
			int count = sortedList.Count;
			TCBValue val0 = (TCBValue)sortedList.GetByIndex(count-1);
			double key0 = (double)sortedList.GetKey(count-1);
			if (valueOnSpline==val0.Value){
				//perfect hit
				return key0;
			}
			// Walks backward over the keyed values only, looking for an exact match or an adjacent
			// pair that brackets the value in rising order.
			for(int i=count-2;i>=0;i--){
				TCBValue val1 = (TCBValue)sortedList.GetByIndex(i);
				double key1 = (double)sortedList.GetKey(i);
				if (val1.Value==valueOnSpline){
					//perfect hit
					return key1;
				}
				if (val1.Value<valueOnSpline && val0.Value>valueOnSpline){
					return BinarySearch(key1, key0, valueOnSpline, 0.001);
				}
				val0 = val1;
				key0 = key1;
			}
			return key0;
		}

		private double Spline_Synthesizer(double dt) {
			int ixNext;
			double progress;
			int ix = GetSegment(sortedList, dt, out ixNext, out progress);
			if (ix>=0){
				TCBValue val = (TCBValue)sortedList.GetByIndex(ix);
				// Before the first key, and at or after the last one, the curve holds that key's
				// value flat.
				if (ixNext<0){
					return val.Value;
				}
				TCBValue val1Next = (TCBValue)sortedList.GetByIndex(ixNext);
				double val1Prev = val.Value;
				double val2Next = val1Next.Value;
				// A missing outer neighbour at either end is replaced by the segment's own
				// endpoint value, and the end tangent is built from it.
				if (ix>0){
					TCBValue val1At = (TCBValue)sortedList.GetByIndex(ix-1);
					val1Prev = val1At.Value;
				}
				if (ixNext+1<sortedList.Count){
					TCBValue val2At = (TCBValue)sortedList.GetByIndex(ixNext+1);
					val2Next = val2At.Value;
				}
				return TCBValue.Evaluate(val1Prev, val, val1Next, val2Next, progress);
			}
			return 0;
		}

	}
}
