using System;
using System.Threading;

namespace wclSync
{
	/// <summary>
	/// Base of the synchronization objects that a thread can wait for.
	/// </summary>
	public abstract class wclWaitableSyncObject : IDisposable
	{
		private readonly WaitHandle FWaitHandle;

		/// <summary>
		/// Creates the object over the system wait handle that it owns.
		/// </summary>
		/// <param name="WaitHandle">The wait handle.</param>
		protected wclWaitableSyncObject(WaitHandle WaitHandle)
		{
			this.FWaitHandle = WaitHandle;
		}

		/// <summary>
		/// Frees the system wait handle.
		/// </summary>
		public void Dispose()
		{
			this.FWaitHandle.Dispose();
		}

		/// <summary>
		/// Waits until the object is signalled.
		/// </summary>
		/// <returns>True once the object is signalled.</returns>
		public Boolean WaitOne()
		{
			return this.FWaitHandle.WaitOne();
		}

		/// <summary>
		/// Waits until one of the objects is signalled.
		/// </summary>
		/// <param name="Objects">The objects to wait for.</param>
		/// <returns>The index of the signalled object.</returns>
		public static UInt32 WaitAny(wclWaitableSyncObject[] Objects)
		{
			return wclWaitableSyncObject.WaitAny(Objects, UInt32.MaxValue);
		}

		/// <summary>
		/// Waits until one of the objects is signalled or the timeout passes.
		/// </summary>
		/// <param name="Objects">The objects to wait for.</param>
		/// <param name="Timeout">The timeout in milliseconds; UInt32.MaxValue waits for ever.</param>
		/// <returns>The index of the signalled object, or 258 (WAIT_TIMEOUT) when the timeout passed.</returns>
		public static UInt32 WaitAny(wclWaitableSyncObject[] Objects, UInt32 Timeout)
		{
			WaitHandle[] Handles = new WaitHandle[Objects.Length];
			for (Int32 i = 0; i < Objects.Length; i++)
				Handles[i] = Objects[i].FWaitHandle;

			Int32 Wait = System.Threading.Timeout.Infinite;
			if (Timeout != UInt32.MaxValue)
				Wait = (Int32)Math.Min(Timeout, (UInt32)Int32.MaxValue);

			return (UInt32)WaitHandle.WaitAny(Handles, Wait);
		}

		/// <summary>
		/// The system handle of the object.
		/// </summary>
		public IntPtr Handle
		{
			get { return this.FWaitHandle.SafeWaitHandle.DangerousGetHandle(); }
		}
	}

	/// <summary>
	/// An event that a thread can signal.
	/// </summary>
	public abstract class wclEvent : wclWaitableSyncObject
	{
		private readonly EventWaitHandle FEvent;

		/// <summary>
		/// Creates the event object over a system event.
		/// </summary>
		/// <param name="Event">The system event.</param>
		protected wclEvent(EventWaitHandle Event)
			: base(Event)
		{
			this.FEvent = Event;
		}

		/// <summary>
		/// Creates an event with the constructor given.
		/// </summary>
		/// <returns>The event, or null when the system can not create one.</returns>
		protected static T Create<T>(Func<T> Constructor) where T : wclEvent
		{
			try
			{
				return Constructor();
			}
			catch (SystemException)
			{
				return null;
			}
		}

		/// <summary>
		/// Signals the event.
		/// </summary>
		public void SetEvent()
		{
			this.FEvent.Set();
		}
	}

	/// <summary>
	/// An event that stays signalled until it is reset.
	/// </summary>
	public sealed class wclManualResetEvent : wclEvent
	{
		private wclManualResetEvent()
			: base(new EventWaitHandle(false, EventResetMode.ManualReset))
		{
		}

		/// <summary>
		/// Creates a non-signalled manual reset event.
		/// </summary>
		/// <returns>The event, or null when the system can not create one.</returns>
		public static wclManualResetEvent Create()
		{
			return wclEvent.Create(delegate { return new wclManualResetEvent(); });
		}
	}

	/// <summary>
	/// An event that is reset when one waiting thread is released.
	/// </summary>
	public sealed class wclAutoResetEvent : wclEvent
	{
		private wclAutoResetEvent()
			: base(new EventWaitHandle(false, EventResetMode.AutoReset))
		{
		}

		/// <summary>
		/// Creates a non-signalled auto reset event.
		/// </summary>
		/// <returns>The event, or null when the system can not create one.</returns>
		public static wclAutoResetEvent Create()
		{
			return wclEvent.Create(delegate { return new wclAutoResetEvent(); });
		}
	}
}
