/*
 * Evaluates a tree of scalar functions of a parameter dt. Each node evaluates its children
 * recursively and folds their results in order, using each child's own PeerCombiner. It then
 * merges that with its own Synthesizer output through ChildCombiner and scales the result by
 * Level. Spline supplies a synthesizer, and GetSegment is a shared helper for locating dt among
 * sorted keys.
 */
using System.Collections;
using TelveTix.CoreGraphics;


namespace TelveTix.CoreGraphics.ParamLibrary {
	/// <summary>
	/// provides the models for algorithms that evaluate a scene graph
	/// </summary>
	public class Evaluator  {
		
		protected delegate double SynthesisHandler(double dt);

		public enum CombineMode{
			Add,Subtract,Multiply,Min,Max
		}
		/// <summary>
		/// Both combiners default to Add, the first CombineMode member.
		/// </summary>
		private CombineMode peerCombiner;
		private CombineMode childCombiner;

		protected event SynthesisHandler Synthesizer;

		private double level=1;
		private ArrayList children = new ArrayList();
		public Evaluator(){
		}
		public ArrayList Children{
			get{ return children;}
		}
		public bool IsSynthesizer{
			get{
				return !(null==Synthesizer);
			}
		}

		public CombineMode PeerCombiner{
			get{ return peerCombiner;}
			set{ peerCombiner = value;}
		}
		public CombineMode ChildCombiner{
			get{ return childCombiner;}
			set{ childCombiner = value;}
		}
		public double[] EvaluateRange(double dt0, double dt1, int count){
			if (count>0){
				double[] ret = new double[count];
				// Samples are evenly spaced and include both ends: 0 to 1 with count 5 gives 0,
				// 0.25, 0.5, 0.75 and 1. A single sample uses dt0 only.
				if (count == 1){
					ret[0] = Evaluate(dt0);
				}
				else{
					double range = dt1-dt0;
					for (int i=0;i<count;i++) {
						ret[i] = Evaluate(dt0+range*i/(count-1));
					}
				}
				return ret;
			}
			return null;
		}

		private double Combine(double prev, double next, CombineMode combiner){
			
			switch(combiner){
				case CombineMode.Add :
					prev += next;
					break;
				case CombineMode.Subtract :
					prev -= next;
					break;
				case CombineMode.Multiply :
					prev *= next;
					break;
				case CombineMode.Min :
					prev = next<prev ? next : prev;
					break;
				case CombineMode.Max :
					prev = next>prev ? next : prev;
					break;
			}

			return prev;
		}
		public double Evaluate(double dt){
			double result = 0;
			bool first = true;
			foreach(Evaluator peer in children){
				double val = peer.Evaluate(dt);
				// the first peer starts the result (a first Subtract still negates)
				result = (first && peer.peerCombiner!=CombineMode.Subtract) ? val : Combine(result, val, peer.peerCombiner);
				first = false;
			}
			// Without a synthesizer the children are combined with 0, so Add returns them
			// unchanged while Multiply returns 0.
			double synth=0;
			if (null!=Synthesizer){
				synth = Synthesizer(dt);		
			}
			return Combine(result, synth, childCombiner)*Level;
		}
		public virtual double Level{
			get { return level; }
			set{ level = value;}
		}

		/// <summary>
		/// Returns the index of the last key at or before dt, with ixNext the following key and
		/// progress the fraction between them. Keys 0, 1, 2 and dt 1.5 give ix 1, ixNext 2 and
		/// progress 0.5. Before the first key ix is 0 and at or after the last key it is count-1,
		/// with ixNext -1 in both cases. An empty list returns -1.
		/// </summary>
		public static int GetSegment(SortedList sortedList, double dt, out int ixNext, out double progress){
			int count = sortedList.Count;
			int ix = -1;
			ixNext = -1;
			progress = 0;
			for(int i=0;i<count;i++){
				//check the current dt value against the list values...
				//find the first key that is larger than dt and return the prior key
				//or departs from a monotonic evaluation.
				double curval = (double)sortedList.GetKey(i);
				if (curval>dt){
					if (0==i){
						ix=i;
						break;
					}
					double prevval = (double)sortedList.GetKey(i-1);
					if (prevval==curval){
						ix=i;
					}
					else{
						ix = i-1;
						ixNext = i;
					}
					progress = (dt-prevval)/(curval-prevval);
					break;
				}
			}
			if (ix<0){
				ix = count-1;
			}
			return ix;
		}
	}
}
