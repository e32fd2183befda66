using System;
using System.Runtime.InteropServices;
using System.Threading;
using wclCommon;
using wclSync;

namespace wclCommunication
{
	/// <summary>
	/// The data side of a connection, common to client connections and a server's clients: the
	/// connection's thread, reading, writing and the buffer sizes.
	/// </summary>
	public abstract class wclDataConnection : wclCustomConnection
	{
		private const UInt32 DEFAULT_READ_BUFFER_SIZE = 8192;

		private readonly Object FCS;
		private wclCustomClientDataProcessor FProcessor;
		private Int32 FReason;
		private wclClientState FState;
		private wclManualResetEvent FTerminate;
		private Thread FThread;

		internal wclDataConnection()
		{
			this.FCS = new Object();
			this.FProcessor = null;
			this.FReason = Errors.WCL_E_SUCCESS;
			this.FState = wclClientState.csDisconnected;
			this.FTerminate = null;
			this.FThread = null;
		}

		protected abstract int HalCommunicate(wclEvent Event);
		protected abstract int HalDisconnect();
		protected abstract int HalGetReadBufferSize(out uint Size);
		protected abstract int HalGetWriteBufferSize(out uint Size);
		protected abstract int HalSetReadBufferSize(uint Size);
		protected abstract int HalSetWriteBufferSize(uint Size);
		protected abstract int HalWrite(byte[] Data, out uint Written);

		internal abstract void DoData(byte[] Data);
		internal abstract void DoDisconnect(int Reason);

		/// <summary>
		/// Makes a disconnected connection active in the given state, with a new stop event.
		/// </summary>
		internal int Activate(wclClientState State)
		{
			lock (this.FCS)
			{
				if (this.FState != wclClientState.csDisconnected)
					return Errors.WCL_E_CONNECTION_ACTIVE;

				if (this.FTerminate != null)
					this.FTerminate.Dispose();
				this.FTerminate = wclManualResetEvent.Create();
				if (this.FTerminate == null)
					return Errors.WCL_E_OUT_OF_MEMORY;

				this.FReason = Errors.WCL_E_SUCCESS;
				this.FState = State;
			}
			return Errors.WCL_E_SUCCESS;
		}

		/// <summary>
		/// Starts the connection's thread.
		/// </summary>
		internal int Run(ThreadStart Proc)
		{
			lock (this.FCS)
			{
				this.FThread = wclThreads.CreateThread(Proc);
				if (this.FThread == null)
					return Errors.WCL_E_OUT_OF_MEMORY;
			}
			return Errors.WCL_E_SUCCESS;
		}

		internal void SetState(wclClientState State)
		{
			lock (this.FCS)
				this.FState = State;
		}

		/// <summary>
		/// Runs on the connection's thread until it is stopped or the link closes by itself, then
		/// ends the connection.
		/// </summary>
		internal void Communicate()
		{
			this.HalCommunicate(this.FTerminate);
			this.Finish(this.FReason);
		}

		internal void Finish(int Reason)
		{
			this.HalDisconnect();
			this.SetState(wclClientState.csDisconnected);
			this.DoDisconnect(Reason);
		}

		/// <summary>
		/// Gets a read buffer at least as large as the read buffer size.
		/// </summary>
		/// <param name="Buffer">The buffer; it is replaced when it is too small.</param>
		/// <param name="Size">The buffer's size.</param>
		/// <returns>Zero if successful, otherwise WCL_E_OUT_OF_MEMORY.</returns>
		protected int AllocateReadBuffer(ref IntPtr Buffer, ref uint Size)
		{
			uint Need;
			if (this.HalGetReadBufferSize(out Need) != Errors.WCL_E_SUCCESS || Need == 0)
				Need = DEFAULT_READ_BUFFER_SIZE;

			if (Buffer != IntPtr.Zero && Size >= Need)
				return Errors.WCL_E_SUCCESS;

			if (Buffer != IntPtr.Zero)
				Marshal.FreeHGlobal(Buffer);
			Size = 0;
			Buffer = wclHelpers.AllocHGlobal((Int32)Need);
			if (Buffer == IntPtr.Zero)
				return Errors.WCL_E_OUT_OF_MEMORY;

			Size = Need;
			return Errors.WCL_E_SUCCESS;
		}

		/// <summary>
		/// Tells that the link closed by itself; the connection ends when HalCommunicate returns.
		/// </summary>
		/// <param name="Reason">The reason of closing.</param>
		protected void NotifyClosed(int Reason)
		{
			this.FReason = Reason;
		}

		/// <summary>
		/// Hands received data to the processor, if any, and raises the data event.
		/// </summary>
		/// <param name="Data">The received data.</param>
		protected void NotifyDataReceived(byte[] Data)
		{
			this.Synchronize(delegate
			{
				wclCustomClientDataProcessor Processor = this.FProcessor;
				if (Processor != null)
					Processor.ProcessData(Data);
				this.DoData(Data);
			});
		}

		/// <summary>
		/// Closes the connection and waits for its thread to end.
		/// </summary>
		/// <returns>Zero if successful, otherwise an error code.</returns>
		public int Disconnect()
		{
			Thread Thread;
			lock (this.FCS)
			{
				if (this.FState == wclClientState.csDisconnected)
					return Errors.WCL_E_CONNECTION_NOT_ACTIVE;

				this.FTerminate.SetEvent();
				Thread = this.FThread;
			}
			wclThreads.CloseThread(ref Thread);
			return Errors.WCL_E_SUCCESS;
		}

		/// <summary>
		/// Writes data to the connection.
		/// </summary>
		public int Write(byte[] Data, out uint Written)
		{
			Written = 0;
			if (this.FState != wclClientState.csConnected)
				return Errors.WCL_E_CONNECTION_NOT_ACTIVE;
			return this.HalWrite(Data, out Written);
		}

		/// <summary>
		/// Reads the size of the buffer that receives data.
		/// </summary>
		public int GetReadBufferSize(out uint Size)
		{
			Size = 0;
			if (this.FState != wclClientState.csConnected)
				return Errors.WCL_E_CONNECTION_NOT_ACTIVE;
			return this.HalGetReadBufferSize(out Size);
		}

		/// <summary>
		/// Reads the size of the buffer that sends data.
		/// </summary>
		public int GetWriteBufferSize(out uint Size)
		{
			Size = 0;
			if (this.FState != wclClientState.csConnected)
				return Errors.WCL_E_CONNECTION_NOT_ACTIVE;
			return this.HalGetWriteBufferSize(out Size);
		}

		/// <summary>
		/// Sets the size of the buffer that receives data.
		/// </summary>
		public int SetReadBufferSize(uint Size)
		{
			if (this.FState != wclClientState.csConnected)
				return Errors.WCL_E_CONNECTION_NOT_ACTIVE;
			return this.HalSetReadBufferSize(Size);
		}

		/// <summary>
		/// Sets the size of the buffer that sends data.
		/// </summary>
		public int SetWriteBufferSize(uint Size)
		{
			if (this.FState != wclClientState.csConnected)
				return Errors.WCL_E_CONNECTION_NOT_ACTIVE;
			return this.HalSetWriteBufferSize(Size);
		}

		/// <summary>
		/// The data processor attached to the connection, or null.
		/// </summary>
		public wclCustomClientDataProcessor Processor
		{
			get { return this.FProcessor; }
			internal set { this.FProcessor = value; }
		}

		/// <summary>
		/// The connection's state.
		/// </summary>
		public wclClientState State
		{
			get { return this.FState; }
		}

		internal wclEvent Terminate
		{
			get { return this.FTerminate; }
		}
	}

	/// <summary>
	/// Base of the data processors: user code derives from it and creates one for a connection
	/// in OnCreateProcessor. While attached it is the connection's Processor and gets its data.
	/// </summary>
	public abstract class wclCustomClientDataProcessor : IDisposable
	{
		private wclDataConnection FConnection;

		/// <summary>
		/// Attaches the processor to the connection.
		/// </summary>
		/// <param name="Connection">The connection.</param>
		protected wclCustomClientDataProcessor(wclDataConnection Connection)
		{
			this.FConnection = Connection;
			Connection.Processor = this;
		}

		/// <summary>
		/// Called with the data that the connection receives.
		/// </summary>
		/// <param name="Data">The received data.</param>
		protected internal abstract void ProcessData(byte[] Data);

		/// <summary>
		/// Detaches the processor from its connection.
		/// </summary>
		public void Dispose()
		{
			if (this.FConnection != null && this.FConnection.Processor == this)
				this.FConnection.Processor = null;
			this.FConnection = null;
		}
	}
}
