using System;
using System.Threading;
using System.Collections;

namespace TelveTix.CorePrimitives
{
	/// <summary>
	/// A semaphore that allows you to wait until it gets
	/// a count greater than zero.
	/// </summary>
	public class Semaphore
	{
		private int count;

		/// <summary>
		/// Create a semaphore with the given initial count.
		/// </summary>
		public Semaphore(int count)
		{
			this.count = count;
		}

		/// <summary>
		/// Wait for the count to become greater than zero.
		/// </summary>
		public void Wait()
		{
			lock (this)
			{
				// A loop, not an if: after waking, another thread may already have taken the
				// count. Monitor.Wait releases the lock while waiting.
				while (count <= 0)
					Monitor.Wait(this);
				count--;
			}
		}

		/// <summary>
		/// Release a thread waiting in Wait().
		/// </summary>
		public void Release()
		{
			lock (this)
			{
				count++;
				// One increment wakes one waiter.
				Monitor.Pulse(this);
			}
		}
	}

	/// <summary>
	/// A minimal thread pool.
	/// </summary>
	public sealed class CustomThreadPool : IDisposable
	{
		private Semaphore _workWaiting;
		private Queue _queue;
		private ArrayList _threads;

		/// <summary>
		/// This class used by the thread pool to store work items to be
		/// executed.
		/// </summary>
		private class WaitQueueItem
		{
			public readonly WaitCallback Callback;
			public readonly object State;

			public WaitQueueItem(WaitCallback callback, object state)
			{
				Callback = callback;
				State = state;
			}
		}

		/// <summary>
		/// Create a new thread pool with the given number of threads.
		/// </summary>
		public CustomThreadPool(int numThreads)
		{
			if (numThreads <= 0)
				throw new ArgumentOutOfRangeException("numThreads");

			_threads = new ArrayList(numThreads);
			_queue = new Queue();
			// Starts at zero, and QueueUserWorkItem releases once per enqueue. The count therefore
			// matches the queued items, and a worker never dequeues from an empty queue.
			_workWaiting = new Semaphore(0);
			for (int i = 0; i < numThreads; i++)
			{
				Thread thread = new Thread(new ThreadStart(Run));
				// Background threads do not keep the process alive.
				thread.IsBackground = true;
				_threads.Add(thread);
				thread.Start();
			}
		}

		/// <summary>
		/// An implementation of IDisposable.  This method calls Interrupt on the
		/// worker threads.
		/// </summary>
		public void Dispose()
		{
			// Interrupt ends workers blocked in Wait; items still queued are then never run.
			if (_threads != null)
			{
				foreach (Thread thread in _threads)
					thread.Interrupt();
				_threads = null;
			}
		}

		/// <summary>
		/// Queue an item to be executed on a thread pool thread.
		/// </summary>
		public void QueueUserWorkItem(WaitCallback callback, object state)
		{
			// Once disposed, the pool refuses new work.
			if (_threads == null)
				throw new ObjectDisposedException(GetType().Name);
			if (callback == null)
				throw new ArgumentNullException("callback");
			WaitQueueItem item = new WaitQueueItem
				(callback, state);
			lock (_queue)
				_queue.Enqueue(item);
			// Released after the enqueue so the woken worker finds the item.
			_workWaiting.Release();
		}

		/// <summary>
		/// This method runs on each worker thread.
		/// </summary>
		private void Run()
		{
			try
			{
				while (true)
				{
					_workWaiting.Wait();
					WaitQueueItem item = null;
					lock (_queue)
						item = (WaitQueueItem)_queue.Dequeue();
					if (item != null)
					{
						try
						{
							// DynamicInvoke wraps any exception the callback throws in a
							// TargetInvocationException, which the catch below relies on.
							item.Callback.DynamicInvoke(new object[] { item.State });
						}
						catch (System.Reflection.TargetInvocationException e)
						{
							// An item that throws does not end its worker; an interrupt
							// from Dispose inside an item still does.
							if (e.InnerException is ThreadInterruptedException)
								break;
						}
					}
				}
			}
			catch (ThreadInterruptedException)
			{
				// Our Dispose method is using Interrupt to tell our
				// thread to quit.  We just fall through and let the
				// thread terminate.
			}
		}
	}
}
