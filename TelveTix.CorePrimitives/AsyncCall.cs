using System;
using System.Windows.Forms;
using System.Threading;

namespace TelveTix.CorePrimitives
{
	/// <summary>
	/// Helpers for running a delegate on a thread-pool thread or on a control's UI thread.
	/// </summary>
	public class AsyncCall
	{
		public static void Begin(Delegate method, object [] args)
		{				
			ThreadPool.QueueUserWorkItem(new WaitCallback(DynamicCall), new MethodCallInfo(method, args));
		}

		private static void DynamicCall(object obj)
		{
			MethodCallInfo mci = (MethodCallInfo)obj;

			try
			{
				// Any exception from the method is caught and dropped, so the caller of Begin
				// never sees a failure.
				mci.Method.DynamicInvoke(mci.Args);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Automatic defers method call to control's thread - helpful for handling GUI calls in a thread safer manner
		/// </summary>
		/// <param name="control"></param>
		/// <param name="async"></param>
		/// <param name="method"></param>
		/// <param name="args"></param>
		public static void AutoInvoke(Control control, bool async, Delegate method, object [] args)
		{
			if (control.InvokeRequired)
			{
				if (async)
				{
					control.BeginInvoke(method, args);
				}
				else
				{
					control.Invoke(method, args);
				}
			}
			else
			{
				// On the control's own thread the method runs at once and synchronously, even when
				// async is true.
				method.DynamicInvoke(args);
			}
		}

		private class MethodCallInfo
		{
			public MethodCallInfo(Delegate method, object [] args)
			{
				this.method = method;
				this.args = args;
			}

			public Delegate Method
			{
				get { return method; }
			}

			public object [] Args
			{
				get { return args; }
			}

			private Delegate method;
			private object [] args;
		}
	}
}
