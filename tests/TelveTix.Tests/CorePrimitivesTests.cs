/*
 * Behaviour checks for the core primitives: property paths read and written by reflection,
 * dot-separated tag sets, queued jobs and thread pools, cross-thread calls into a form, embedded
 * resources, small numeric helpers and timing. The threaded tests block on WaitForCompletion, a
 * semaphore or events, several of which time out after ten seconds. The form test pumps messages
 * itself while it waits for a call marshalled from a worker thread.
 */
#define hidethis
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using TelveTix.CorePrimitives;
using Xunit;

namespace TelveTix.Tests
{
	public class DataBindingTests
	{
		public class Inner
		{
			/// <summary>
			/// Starts at (1, 2) so reads have a known value, while Name starts null.
			/// </summary>
			private Size size = new Size(1, 2);
			private string name;

			[Display("Size", 1)]
			public Size Size { get { return size; } set { size = value; } }

			/// <summary>
			/// SetProperty reports a write to this property through its peer flag.
			/// </summary>
			[PeerModifier]
			public string Name { get { return name; } set { name = value; } }
		}

		public class Outer
		{
			private Inner inner = new Inner();
			public Inner Inner { get { return inner; } }
		}

		[Fact]
		public void ReadsAndWritesAPropertyByADottedPath()
		{
			Outer outer = new Outer();
			bool peer;

			// Each dot-separated segment is read from the previous result: Inner, then Size on it.
			Assert.Equal(new Size(1, 2), DataBinding.GetProperty(outer, "Inner.Size"));

			// SetProperty returns the value it stored and reports through peer whether the last
			// property carries PeerModifier.
			object written = DataBinding.SetProperty(outer, "Inner.Size", (object)new Size(5, 6), out peer);
			Assert.Equal(new Size(5, 6), written);
			Assert.Equal(new Size(5, 6), outer.Inner.Size);
			Assert.False(peer);

			// A string is converted to the property's type, here "7, 8" into Size(7, 8).
			DataBinding.SetProperty(outer, "Inner.Size", "7, 8", out peer);
			Assert.Equal(new Size(7, 8), outer.Inner.Size);
		}

		[Fact]
		public void DetectsAPeerModifierEvenWhenThePropertyIsStillNull()
		{
			Outer outer = new Outer();
			bool peer;

			// The check uses the attribute on the path's last property, not its value, so a null
			// Name still counts.
			Assert.True(DataBinding.IsPeerModifier(outer, "Inner.Name"));
			Assert.False(DataBinding.IsPeerModifier(outer, "Inner.Size"));

			DataBinding.SetProperty(outer, "Inner.Name", (object)"first", out peer);
			Assert.Equal("first", outer.Inner.Name);
			Assert.True(peer);
		}

		[Fact]
		public void GetAttributeFindsTheAttributeOfTheLastProperty()
		{
			DisplayAttribute display = (DisplayAttribute)DataBinding.GetAttribute(new Outer(), "Inner.Size", typeof(DisplayAttribute));

			Assert.Equal("Size", display.DisplayName);
			Assert.Null(DataBinding.GetAttribute(new Outer(), "Inner.Size", typeof(PeerModifierAttribute)));
		}

		[Fact]
		public void APathThatDoesNotExistIsReportedOrIgnored()
		{
			Outer outer = new Outer();
			bool peer;

			// A missing last segment gives a null PropertyInfo, and SetProperty on it returns
			// null. A missing first segment makes GetProperty throw ArgumentException. Text that
			// does not convert leaves the old Size in place and throws nothing.
			Assert.Null(DataBinding.PropertyInfo(outer, "Inner.Missing"));
			Assert.Throws<ArgumentException>(() => DataBinding.GetProperty(outer, "Missing.Size"));
			Assert.Null(DataBinding.SetProperty(outer, "Inner.Missing", (object)1, out peer));
			DataBinding.SetProperty(outer, "Inner.Size", "not a size", out peer);
			Assert.Equal(new Size(1, 2), outer.Inner.Size);
		}
	}

	public class TagsTests
	{
		[Fact]
		public void ATagSetAddsRemovesAndCounts()
		{
			// Spaces around the dots are dropped, and adding hover again does not duplicate it, so
			// the order is that of first insertion.
			Tags tags = new Tags("hover. pressed");
			tags.AddTags("focus.hover");

			Assert.Equal("hover.pressed.focus", tags.TagString);
			Assert.True(tags.Contains("focus"));
			// Two of the three names match: focus and pressed.
			Assert.Equal(2, tags.CountMatchingTags("focus.checked.pressed"));

			// Names not in the set are ignored on removal.
			tags.RemoveTags("pressed.unknown");
			Assert.Equal("hover.focus", tags.ToString());

			// Assigning TagString replaces the whole set.
			tags.TagString = "active";
			Assert.False(tags.Contains("hover"));
			Assert.Equal(1, tags.CountMatchingTags(new string[] { "active" }));
		}
	}

	public class AsyncTests
	{
		private delegate void Work(int value);

		[Fact]
		public void AQueuedJobRunsOnThePoolAndWaitForCompletionReturns()
		{
			int seen = 0;
			int callerThread = Thread.CurrentThread.ManagedThreadId;
			int jobThread = callerThread;

			// The argument array is handed to the delegate, so 42 reaches v. The job runs on
			// another thread, and WaitForCompletion blocks until it ends.
			AsyncJobs.Job job = AsyncJobs.Instance.CreateAndQueueJob(new Work(v => { seen = v; jobThread = Thread.CurrentThread.ManagedThreadId; }), new object[] { 42 });
			job.WaitForCompletion();

			Assert.Equal(42, seen);
			Assert.NotEqual(callerThread, jobThread);
			Assert.Null(job.RuntimeException);
		}

		[Fact]
		public void AThrowingTaskLandsInRuntimeExceptionAndStopsTheJob()
		{
			int ran = 0;
			bool fail = true;
			AsyncJobs.Job job = new AsyncJobs.Job();
			// The first task throws, and its exception is kept as the InnerException of
			// RuntimeException. The second task never runs.
			job.AddTask(new Work(v => { if (fail) throw new InvalidOperationException("boom"); }), new object[] { 1 });
			job.AddTask(new Work(v => { ran = v; }), new object[] { 2 });

			AsyncJobs.Instance.QueueJob(job);
			job.WaitForCompletion();

			Assert.IsType<InvalidOperationException>(job.RuntimeException.InnerException);
			Assert.Equal(0, ran);

			// queued again, the job succeeds and keeps no failure from its last run
			fail = false;
			// Queuing the same job object again runs both tasks from the start.
			AsyncJobs.Instance.QueueJob(job);
			job.WaitForCompletion();
			Assert.Null(job.RuntimeException);
			Assert.Equal(2, ran);
		}

		[Fact]
		public void AJobQueuedAgainIsWaitedForAgain()
		{
			ManualResetEvent gate = new ManualResetEvent(true);
			int runs = 0;
			AsyncJobs.Job job = new AsyncJobs.Job();
			job.AddTask(new Work(v => { gate.WaitOne(); runs += v; }), new object[] { 1 });

			AsyncJobs.Instance.QueueJob(job);
			job.WaitForCompletion();
			// Closing the gate keeps the second run blocked until the helper opens it 200 ms
			// later. runs reaching 2 shows that WaitForCompletion waited for this run instead of
			// returning on the first run's finished state.
			gate.Reset();
			AsyncJobs.Instance.QueueJob(job);
			ThreadPool.QueueUserWorkItem(s => { Thread.Sleep(200); gate.Set(); });
			job.WaitForCompletion();

			Assert.Equal(2, runs);
		}

		[Fact]
		public void TheCustomThreadPoolRunsEveryItemAndRefusesWorkOnceDisposed()
		{
			int count = 0;
			TelveTix.CorePrimitives.Semaphore done = new TelveTix.CorePrimitives.Semaphore(0);

			using (CustomThreadPool pool = new CustomThreadPool(2))
			{
				for (int i = 0; i < 20; i++)
				{
					// Two workers run the items concurrently, so the count uses Interlocked and
					// each item releases the semaphore once. Twenty waits then collect all twenty.
					pool.QueueUserWorkItem(state => { Interlocked.Increment(ref count); done.Release(); }, null);
				}

				for (int i = 0; i < 20; i++)
				{
					done.Wait();
				}

				Assert.Equal(20, count);

				// items that throw leave both workers running the next ones
				ManualResetEvent after = new ManualResetEvent(false);
				// With two workers and two throwing items, both may hit an exception. The third
				// item still running shows that neither worker stopped.
				pool.QueueUserWorkItem(state => { throw new InvalidOperationException("boom"); }, null);
				pool.QueueUserWorkItem(state => { throw new InvalidOperationException("boom"); }, null);
				pool.QueueUserWorkItem(state => after.Set(), null);
				Assert.True(after.WaitOne(10000));

				// The using block disposes again at its end, so a second Dispose must not throw.
				pool.Dispose();
				Assert.Throws<ObjectDisposedException>(() => pool.QueueUserWorkItem(state => { }, null));
			}

			// A pool needs at least one thread.
			Assert.Throws<ArgumentOutOfRangeException>(() => new CustomThreadPool(0));
		}

		[Fact]
		public void BeginRunsADelegateOnAPoolThread()
		{
			ManualResetEvent ran = new ManualResetEvent(false);
			int callerThread = Thread.CurrentThread.ManagedThreadId;
			int callThread = callerThread;

			// The delegate records its own thread id plus v (0), then sets the event the test
			// waits on for up to ten seconds.
			AsyncCall.Begin(new Work(v => { callThread = Thread.CurrentThread.ManagedThreadId + v; ran.Set(); }), new object[] { 0 });

			Assert.True(ran.WaitOne(10000));
			Assert.NotEqual(callerThread, callThread);
		}

		[Fact]
		public void AutoInvokeRunsOnTheControlsOwnThread()
		{
			int controlThread = Thread.CurrentThread.ManagedThreadId;
			int invokedThread = -1;

			using (Form form = new Form())
			{
				form.Show();
				form.CreateControl();

				// From the control's thread the call runs at once.
				AsyncCall.AutoInvoke(form, false, new Work(v => { invokedThread = Thread.CurrentThread.ManagedThreadId; }), new object[] { 0 });
				Assert.Equal(controlThread, invokedThread);

				// From another thread it is marshalled back to the control's thread.
				invokedThread = -1;
				// The test thread is blocked in Join while the worker calls AutoInvoke, so that
				// call must return without waiting for the delegate. The delegate then runs once
				// the loop below pumps messages, for up to 500 rounds of 10 ms.
				Thread worker = new Thread(() => AsyncCall.AutoInvoke(form, true, new Work(v => { invokedThread = Thread.CurrentThread.ManagedThreadId; }), new object[] { 0 }));
				worker.Start();
				worker.Join();

				for (int i = 0; i < 500 && invokedThread == -1; i++)
				{
					Application.DoEvents();
					Thread.Sleep(10);
				}

				Assert.Equal(controlThread, invokedThread);
			}
		}
	}

	public class ResManagerTests
	{
		[Fact]
		public void ReadsAnEmbeddedResourceByTheTypesNamespace()
		{
			// The path is the namespace of the passed object's type, then Resources, then the file
			// name.
			Assert.Equal("TelveTix.Tests.Resources.greeting.txt", ResManager.ResourcePath(this, "greeting.txt"));
			Assert.StartsWith("resource text", ResManager.GetFileAsString(this, "greeting.txt"));
			Assert.Contains("TelveTix.Tests.Resources.greeting.txt", ResManager.GetResourceNames(this));
			// A name that is not embedded yields null, not an exception.
			Assert.Null(ResManager.GetStream(this, "missing.txt"));
		}
	}

	public class MacroTests
	{
		[Fact]
		public void BoundMinMaxAlignAndEpsilon()
		{
			Assert.Equal(0.0, Macro.bound(-1.5, 0.0, 1.0));
			Assert.Equal(1.0f, Macro.bound(3f, 0f, 1f));
			Assert.Equal(5, Macro.bound(5, 0, 10));
			Assert.Equal(2, Macro.min(2, 3));
			Assert.Equal(3L, Macro.min(3L, 4L));
			Assert.Equal(3.5, Macro.max(3.5, -1.0));
			// alignPow2 rounds up to a multiple of the second argument: 7 becomes 8, and 16 is
			// already aligned.
			Assert.Equal(8, Macro.alignPow2(7, 4));
			Assert.Equal(16, Macro.alignPow2(16, 16));
			// A difference of 0.05 is inside 0.1, and 1.1 − 1.0 is reported as outside.
			Assert.True(Macro.IsWithinEpsilon(1.05, 1.0, 0.1));
			Assert.False(Macro.IsWithinEpsilon(1.1, 1.0, 0.1));
		}
	}

	public class TimingTests
	{
		[Fact]
		public void StopWatchMeasuresASleepThroughTheClockStandIn()
		{
			StopWatch watch = new StopWatch();
			// Times are in milliseconds, so a 50 ms sleep must read between 40 and 5000.
			watch.Start(1);
			Thread.Sleep(50);
			watch.Stop();

			Assert.InRange(watch.ElapsedTime, 40.0, 5000.0);
			// After a single start and stop, the total equals the last interval.
			Assert.Equal(watch.ElapsedTime, watch.TotalElapsedTime);
		}

		[Fact]
		public void MiniProfilerReportsTheSectionsToItsTraceFile()
		{
			string traceFile = "c:\\profile7.txt";
			File.Delete(traceFile);

			// Reset clears earlier sections so the report holds only this run. Report writes to
			// the trace file read below, which is deleted before and after.
			MiniProfiler.Reset();
			MiniProfiler.BeginSection("load");
			MiniProfiler.Mark("read");
			Thread.Sleep(5);
			MiniProfiler.Mark("parse");
			MiniProfiler.EndSection();
			MiniProfiler.Report();

			string report = File.ReadAllText(traceFile);
			File.Delete(traceFile);
			// Each mark is listed under its section with a running number: read first, parse
			// second.
			Assert.Contains("load[01]: read[1]", report);
			Assert.Contains("load[02]: parse[1]", report);
			Assert.Contains("Average iteration time", report);
		}
	}
}
