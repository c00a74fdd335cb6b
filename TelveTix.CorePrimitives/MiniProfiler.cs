using System;
using System.Diagnostics;
using System.Threading;
using System.Collections;

namespace TelveTix.CorePrimitives
{
	/// <summary>
	/// A class for profiling groups of code
	/// </summary>
	public class MiniProfiler
	{
		/// <summary>
		/// Maps each managed thread id to that thread's ThreadStorage. It is locked because any
		/// thread can add its own entry.
		/// </summary>
		private SortedList threadStorageList = new SortedList();

		StopWatch stopWatch = new StopWatch();

		internal enum SampleContext { Begin, Mark, End };

		private class ThreadStorage
		{
			internal ProfileSample LastSample;
			internal int SampleId;
			internal long LastSampleTime;
			internal readonly SortedList Samples = new SortedList();
			internal Stack sectionStack = new Stack();
		}

		private class ProfileSample
		{
			internal long TimeSpentInBlock;
			internal int Iterations;
		}

		/// <summary>
		/// Class for static constructor for singleton pattern
		/// </summary>
		private class StaticConstructor
		{
			/// <summary>
			/// Set by the type initializer on the first read of Instance, which the runtime runs
			/// once.
			/// </summary>
			static internal readonly MiniProfiler Instance;

			/// <summary>
			/// Static constructor for singleton pattern
			/// </summary>
			static StaticConstructor()
			{
				Instance = new MiniProfiler();
			}
		}


		/// <summary>
		/// Private constructor for singleton pattern
		/// </summary>
		private MiniProfiler()
		{
						
		}

		/// <summary>
		/// Singleton accessor for profiler
		/// </summary>
		static public MiniProfiler Instance
		{
			get { return StaticConstructor.Instance; }
		}

		private ThreadStorage GetThreadStorage()
		{
			ThreadStorage threadStorage = null;

			int id = Thread.CurrentThread.ManagedThreadId;

			lock (threadStorageList)
			{
				if (threadStorageList.Contains(id))
				{
					threadStorage = (ThreadStorage)threadStorageList[id];
				}
				else
				{
					threadStorage = new ThreadStorage();
					threadStorageList.Add(id, threadStorage);
				}
			}

			return threadStorage;
		}

		private string UniqueDescription(string section, int ix, string description)
		{
			// Example: section "Draw", ix 3 and description "blit" give "Draw[03]: blit".
			return section + "[" + string.Format("{0:00}", ix) + "]: " + description;
		}

		private double ConvertToTime(long ticks)
		{
			return stopWatch.ConvertToTime(ticks);
		}

		private void TakeSample(string description, SampleContext context)
		{
			ThreadStorage ts = GetThreadStorage();

			long ticks = stopWatch.QueryPerfCounter();

			long lastTime = ts.LastSample != null ? ts.LastSampleTime : ticks;

			switch (context)
			{
				case SampleContext.Begin:
				{
					// Push the section onto the stack of sections
					ts.sectionStack.Push(description);

					break;
				}

				case SampleContext.Mark:
				{
					// Increment the number of samples we've taken
					ts.SampleId++;

					// Retrieve our current section
					string currentSection = (string)ts.sectionStack.Peek();

					// The key combines section, position within the section and description. The
					// same mark reached at a different position gets its own entry.
					ProfileSample profileSample = (ProfileSample)ts.Samples[UniqueDescription(currentSection, ts.SampleId, description)];

					// Search to see if the profile sample already exists

					if (profileSample == null)
					{
						profileSample = new ProfileSample();

						ts.Samples.Add(
									   UniqueDescription(currentSection, ts.SampleId, description), 
									   profileSample
									  );
					}

					// Time since the previous mark is credited to that mark's sample, not to the
					// one being reached. After EndSection, or on a new thread, there is no open
					// sample, so the interval before the next mark is not recorded.
					if (ts.LastSample != null)
					{
						ts.LastSample.TimeSpentInBlock += ticks - lastTime;
						ts.LastSample.Iterations += 1;
					}

					ts.LastSample = profileSample;
					break;
				}

				case SampleContext.End:
				{
					if (ts.LastSample != null)
					{
						ts.LastSample.TimeSpentInBlock += ticks - lastTime;
						ts.LastSample.Iterations += 1;
					}

					ts.LastSample = null;
					// With the index reset, the next pass through the section produces the same
					// keys, so repeated passes accumulate into the same samples.
					ts.SampleId = 0;

					// Pop the current section off the stack
					ts.sectionStack.Pop();
					break;
				}
			}

			ts.LastSampleTime = ticks;
		}
		
		/// <summary>
		/// Marks the beginning of a profiling section
		/// </summary>
		[Conditional("hidethis")] 
		static public void BeginSection(string description)
		{
			// The Conditional attribute removes calls to these methods unless the calling code
			// defines the symbol hidethis.
			Instance.TakeSample(description, SampleContext.Begin);
		}

		/// <summary>
		/// Records a sample within a profiling section
		/// </summary>
		/// <param name="description"></param>
		[Conditional("hidethis")] 
		static public void Mark(string description)
		{
			Instance.TakeSample(description, SampleContext.Mark);
		}

		/// <summary>
		/// Marks the end of the current profiling section
		/// 
		/// BeginSection must be called before EndSection
		/// </summary>
		[Conditional("hidethis")] 
		static public void EndSection()
		{
			Instance.TakeSample(string.Empty, SampleContext.End);
		}

		/// <summary>
		/// Resets the profiler for a new run
		/// </summary>
		[Conditional("hidethis")] 
		static public void Reset()
		{
			MiniProfiler instance = Instance;

			lock (instance.threadStorageList)
			{
				instance.threadStorageList.Clear();
			}
		}

		/// <summary>
		/// Dumps a report to the trace log with the profiling results
		/// </summary>
		[Conditional("hidethis")] 
		static public void Report()
		{
			try
			{
				System.Diagnostics.TextWriterTraceListener listener = new System.Diagnostics.TextWriterTraceListener("c:\\profile7.txt");

				Trace.Listeners.Add(listener);

				Trace.WriteLine("");

				MiniProfiler instance = Instance;

				foreach (DictionaryEntry de in instance.threadStorageList)
				{
					ThreadStorage ts = (ThreadStorage)de.Value;

					long totalSumTicks = 0;

					foreach (DictionaryEntry entry in ts.Samples)
					{
						ProfileSample sample = (ProfileSample)entry.Value;
						
						totalSumTicks += sample.TimeSpentInBlock;
					}
								
					double iterAverage = 0;
					int iter = 0;

					foreach (DictionaryEntry entry in ts.Samples)
					{
						ProfileSample sample = (ProfileSample)entry.Value;
						string description = (string)entry.Key;
						
						// ms is this sample's average time per iteration. percentOfSum is its
						// share of all ticks recorded on this thread.
						double ms            = instance.ConvertToTime(sample.TimeSpentInBlock) / sample.Iterations;
						double percentOfSum  = (double)sample.TimeSpentInBlock / (double)totalSumTicks;

						Trace.WriteLine(description + string.Format("[{0}]: {1:.####}ms, {2:.##%}", sample.Iterations, ms, percentOfSum));

						iter          = sample.Iterations;
						// The footer time sums every sample's per-iteration average. iter keeps
						// only the last sample's count.
						iterAverage  += ms;
					}
				
					Trace.WriteLine("-----------------------------------------------------");
					Trace.WriteLine(string.Format("Average iteration time[{0}] {1:.####}ms", iter, iterAverage));
					Trace.WriteLine("");
				}

				Trace.Flush();
				Trace.Listeners.Remove(listener);
				listener.Close();
			}
			catch (System.Exception e)
			{
				throw e;
			}
		}
	}
}
