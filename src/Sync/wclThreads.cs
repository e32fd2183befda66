using System;
using System.Threading;

namespace wclSync
{
	/// <summary>
	/// Starts and ends the framework's threads.
	/// </summary>
	public static class wclThreads
	{
		/// <summary>
		/// Starts a background thread.
		/// </summary>
		/// <param name="Proc">The thread's procedure.</param>
		/// <returns>The running thread, or null when it can not be started.</returns>
		public static Thread CreateThread(ThreadStart Proc)
		{
			Thread Result = new Thread(Proc);
			Result.IsBackground = true;
			try
			{
				Result.Start();
			}
			catch (SystemException)
			{
				return null;
			}
			return Result;
		}

		/// <summary>
		/// Waits for the thread to end and clears the reference. A thread that closes itself does
		/// not wait for itself.
		/// </summary>
		/// <param name="Thread">The thread.</param>
		public static void CloseThread(ref Thread Thread)
		{
			if (Thread != null && Thread != System.Threading.Thread.CurrentThread)
				Thread.Join();
			Thread = null;
		}
	}
}
