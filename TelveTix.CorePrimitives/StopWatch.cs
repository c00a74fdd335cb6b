/*
 * Times code with the Windows high-resolution performance counter, converting tick differences to
 * milliseconds with the frequency read once at construction. Start records the start tick; Stop
 * records the stop tick and adds that interval to the running total, so Start must come before
 * Stop for ElapsedTime and Report to mean anything.
 */
using System;

namespace TelveTix.CorePrimitives
{
	public class StopWatch
	{
		public StopWatch()
		{
			// Throwing here means frequency is nonzero for every later ConvertToTime.
			if (QueryPerformanceFrequency(ref frequency) == 0)
			{
				throw new NotSupportedException("QueryPerformanceCounter");
			}

			startTime = 0;
			stopTime  = 0;
		}
											
		public double TotalElapsedTime
		{
			set { total = value; }
			get { return total; }
		}

		public long Start(int iterations)
		{
			this.iterations = iterations;
			startTime = QueryPerfCounter();
			return startTime;
		}

		public string Mark(string mark)
		{
			// Measures from the start tick to now without touching stopTime or the total.
			return (mark + ": " + ConvertToTime(QueryPerfCounter() - startTime).ToString() + " ms");
		}
					
		public long Stop()
		{
			stopTime = QueryPerfCounter();
			total += ElapsedTime;
			return stopTime;
		}
			
		public double ElapsedTime
		{
			get { return ConvertToTime(stopTime - startTime); }
		}
			
		public string Report
		{
			get { return (ElapsedTime / iterations).ToString() + " milliseconds per iteration"; }
		}

		public double ConvertToTime(long delta)
		{
			// Multiplying by 1000.0 first makes this double arithmetic; with frequency 1000000,
			// 2500 ticks give 2.5 ms.
			return ((delta * 1000.0) / frequency);
		}
	
		public long QueryPerfCounter()
		{
			long count = 0;

			if (QueryPerformanceCounter(ref count) == 0)
			{
				throw new NotSupportedException("QueryPerformanceCounter");
			}

			return count;
		}
			
		[System.Runtime.InteropServices.DllImport("kernel32.dll")] 
		private static extern int QueryPerformanceCounter(ref long count); 
			
		[System.Runtime.InteropServices.DllImport("kernel32.dll")] 
		private static extern int QueryPerformanceFrequency(ref long frequency); 
			

		// Internal variables

		private long startTime;
		private long stopTime;
		private long frequency;

		private double total;
		private int iterations = 1;
	}
}
