using System;
using System.Collections;
using System.Threading;

namespace TelveTix.CorePrimitives
{
	public class AsyncJobs
	{
		private CustomThreadPool threadPool;

		/// <summary>
		/// Private constructor for singleton pattern
		/// </summary>
		private AsyncJobs()
		{
			// Two worker threads: at most two jobs run at once, and later ones wait in the pool's
			// queue.
			threadPool = new CustomThreadPool(2);
		}
	
		/// <summary>
		/// Singleton accessor for the asynch jobs manager
		/// </summary>
		public static AsyncJobs Instance
		{
			get { return StaticConstructor.Instance; }
		}

		/// <summary>
		/// Class for static constructor for singleton pattern
		/// </summary>
		private class StaticConstructor
		{
			static internal readonly AsyncJobs Instance;

			/// <summary>
			/// Static constructor for singleton pattern
			/// </summary>
			static StaticConstructor()
			{
				// The static constructor runs once, on first use of Instance, so only one pool and
				// one pair of threads are ever created.
				Instance = new AsyncJobs();
			}
		}

		/// <summary>
		/// Creates a new job and then queues the job
		/// </summary>
		/// <param name="task"></param>
		/// <param name="args"></param>
		/// <returns></returns>
		public Job CreateAndQueueJob(Delegate task, params object[] args)
		{
			Job job = new Job();
			job.AddTask(task, args);

			// The job may already be running or finished when it is returned. WaitForCompletion
			// still returns, because the event is manual-reset and stays set.
			threadPool.QueueUserWorkItem(new WaitCallback(this.Callback), job);

			return job;
		}

		/// <summary>
		/// Queues an arbitrary job for execution
		/// </summary>
		/// <param name="job"></param>
		public void QueueJob(Job job)
		{
			// Reset runs before queueing so a waiter cannot see the previous run's completion or
			// exception. Tasks are kept, so every task added so far runs again.
			job.Reset();
			threadPool.QueueUserWorkItem(new WaitCallback(this.Callback), job);
		}

		/// <summary>
		/// Management class for invoking an asynchronous job
		/// </summary>
		public class Job
		{
			private ManualResetEvent wait;

			/// <summary>
			/// List of outstanding task items that need to be executed
			/// </summary>
			private ArrayList tasks;

			public System.Exception RuntimeException;

			/// <summary>
			/// Constructor for job item
			/// </summary>
			public Job()
			{
				wait = new ManualResetEvent(false);
				tasks = new ArrayList();
			}
			
			/// <summary>
			/// Blocks until asynchronous job is executed
			/// </summary>
			public void WaitForCompletion()
			{
				if (wait == null)
				{
					throw new Exception("Invalid wait");
				}

				wait.WaitOne();
			}

			public void AddTask(Delegate task, object[] args)
			{
				TaskItem item = new TaskItem(task, args);
				tasks.Add(item);
			}

			/// <summary>
			/// Resets the job for reuse
			/// </summary>
			internal void Reset()
			{
				RuntimeException = null;
				wait.Reset();
			}

			/// <summary>
			/// Sets the completion flag on the object
			/// </summary>
			internal void Set()
			{
				wait.Set();
			}

			internal ArrayList Tasks
			{
				get { return tasks; }
			}

			internal class TaskItem
			{
				public readonly Delegate task;
				public readonly object[] args;

				public TaskItem(Delegate task, object[] args)
				{
					this.task = task;
					this.args = args;
				}
			}
		}

		/// <summary>
		/// Private callback which handles executing jobs
		/// </summary>
		/// <param name="obj"></param>
		private void Callback(object obj)
		{
			Job job = (Job)obj;

			// Tasks run in the order added. The first exception stops the rest and is stored;
			// DynamicInvoke wraps it in a TargetInvocationException.
			foreach (Job.TaskItem item in job.Tasks)
			{
				try
				{
					item.task.DynamicInvoke(item.args);
				}
				catch (System.Exception e)
				{
					job.RuntimeException = e;
					break;
				}
			}

			// Reached on success and failure alike, so waiters are always released.
			job.Set();
		}
	}
}
