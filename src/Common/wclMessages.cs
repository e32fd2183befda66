using System;
using System.Threading;
using wclCommon.Api.Win;

namespace wclCommon
{
	/// <summary>
	/// Tells how a component raises its events.
	/// </summary>
	public enum wclMessageProcessingMethod
	{
		/// <summary>
		/// Events go to the synchronization context that was current when the component opened or
		/// connected (a UI thread's message loop); they are raised directly where there was none.
		/// </summary>
		Messages,
		/// <summary>
		/// Events are raised directly on the framework's own threads.
		/// </summary>
		mpmPooling
	}

	/// <summary>
	/// Raises calls by a message processing method.
	/// </summary>
	internal static class wclSynchronization
	{
		/// <summary>
		/// The synchronization context that calls go to: the current one for Messages, none for
		/// mpmPooling.
		/// </summary>
		internal static SynchronizationContext Context(wclMessageProcessingMethod MessageProcessing)
		{
			if (MessageProcessing == wclMessageProcessingMethod.Messages)
				return SynchronizationContext.Current;
			return null;
		}

		/// <summary>
		/// Makes the call on the context, or directly where there is none.
		/// </summary>
		/// <param name="Context">The context.</param>
		/// <param name="Proc">The call.</param>
		/// <param name="Wait">True waits until the context has made the call.</param>
		internal static void Call(SynchronizationContext Context, Action Proc, Boolean Wait)
		{
			if (Context == null)
				Proc();
			else if (Wait)
				Context.Send(delegate { Proc(); }, null);
			else
				Context.Post(delegate { Proc(); }, null);
		}
	}

	/// <summary>
	/// The category of a message.
	/// </summary>
	public enum wclMessageCategory
	{
		IrDA, //!< A message of the IrDA components.
		Hardware //!< A hardware change.
	}

	/// <summary>
	/// Base of the messages that a message receiver delivers.
	/// </summary>
	public abstract class wclMessage
	{
		private readonly wclMessageCategory FCategory;
		private readonly Byte FId;

		/// <summary>
		/// Class's constructor.
		/// </summary>
		/// <param name="Id">The message's identifier within its category.</param>
		/// <param name="Category">The message's category.</param>
		protected wclMessage(Byte Id, wclMessageCategory Category)
		{
			this.FId = Id;
			this.FCategory = Category;
		}

		/// <summary>
		/// Drops the sender's reference. A message is a managed object that the garbage collector
		/// frees once no receiver holds it either, so there is nothing else to free.
		/// </summary>
		public void Release()
		{
		}

		/// <summary>
		/// The message's category.
		/// </summary>
		public wclMessageCategory Category { get { return this.FCategory; } }
		/// <summary>
		/// The message's identifier within its category.
		/// </summary>
		public Byte Id { get { return this.FId; } }
	}

	/// <summary>
	/// Tells that a device of a setup class came or went.
	/// </summary>
	public sealed class wclHardwareChangeMessage : wclMessage
	{
		private readonly Guid FDeviceClass;

		/// <summary>
		/// Class's constructor.
		/// </summary>
		/// <param name="DeviceClass">The setup class of the device that changed.</param>
		public wclHardwareChangeMessage(Guid DeviceClass)
			: base(1, wclMessageCategory.Hardware)
		{
			this.FDeviceClass = DeviceClass;
		}

		/// <summary>
		/// The setup class of the device that changed.
		/// </summary>
		public Guid DeviceClass { get { return this.FDeviceClass; } }
	}

	/// <summary>
	/// Called when a message is delivered.
	/// </summary>
	/// <param name="Message">The message.</param>
	public delegate void wclMessageEvent(wclMessage Message);

	/// <summary>
	/// Delivers messages by the chosen processing method. While open it also hears the system's
	/// device change notification and delivers a wclHardwareChangeMessage for each.
	/// </summary>
	public class wclMessageReceiver
	{
		private SynchronizationContext FContext;
		private IntPtr FNotification;

		private void DeviceChanged(Guid DeviceClass)
		{
			wclHardwareChangeMessage Message = new wclHardwareChangeMessage(DeviceClass);
			this.Post(Message, false);
			Message.Release();
		}

		private void DoMessage(wclMessage Message)
		{
			if (this.OnMessage != null)
				this.OnMessage(Message);
		}

		/// <summary>
		/// Opens the receiver.
		/// </summary>
		/// <param name="MessageProcessing">The method of delivering messages.</param>
		/// <returns>Zero if successful, otherwise an error code.</returns>
		public int Open(wclMessageProcessingMethod MessageProcessing)
		{
			lock (this)
			{
				if (this.FNotification != IntPtr.Zero)
					return Errors.WCL_E_CONNECTION_ACTIVE;

				this.FContext = wclSynchronization.Context(MessageProcessing);
				this.FNotification = User32.RegisterDeviceNotification(this.DeviceChanged);
			}
			return Errors.WCL_E_SUCCESS;
		}

		/// <summary>
		/// Closes the receiver.
		/// </summary>
		/// <returns>Zero if successful, otherwise an error code.</returns>
		public int Close()
		{
			lock (this)
			{
				if (this.FNotification == IntPtr.Zero)
					return Errors.WCL_E_CONNECTION_NOT_ACTIVE;

				User32.UnregisterDeviceNotification(this.FNotification);
				this.FNotification = IntPtr.Zero;
			}
			return Errors.WCL_E_SUCCESS;
		}

		/// <summary>
		/// Delivers a message through OnMessage.
		/// </summary>
		/// <param name="Message">The message.</param>
		/// <param name="Wait">True waits until a synchronization context has delivered it.</param>
		public void Post(wclMessage Message, Boolean Wait)
		{
			wclSynchronization.Call(this.FContext, delegate { this.DoMessage(Message); }, Wait);
		}

		/// <summary>
		/// This event occurs when a message is delivered.
		/// </summary>
		public event wclMessageEvent OnMessage;
	}
}
