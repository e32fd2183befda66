using System;
using wclCommon;
using wclSync;

namespace wclCommunication
{
	/// <summary>
	/// Base of client connections: connects on the connection's own thread, then receives data
	/// there until it is disconnected or the link closes.
	/// </summary>
	public abstract class wclClientDataConnection : wclDataConnection
	{
		private UInt32 FTimeout;

		private void ConnectThreadProc()
		{
			int Res = this.HalConnect(this.Terminate);
			if (Res == Errors.WCL_E_SUCCESS)
				this.SetState(wclClientState.csConnected);
			else
				this.SetState(wclClientState.csDisconnected);

			this.Synchronize(delegate
			{
				if (this.OnConnect != null)
					this.OnConnect(this, Res);
			});

			if (Res == Errors.WCL_E_SUCCESS)
				this.Communicate();
		}

		internal override void DoData(byte[] Data)
		{
			if (this.OnData != null)
				this.OnData(this, Data);
		}

		internal override void DoDisconnect(int Reason)
		{
			this.Synchronize(delegate
			{
				if (this.OnDisconnect != null)
					this.OnDisconnect(this, Reason);
			});
		}

		/// <summary>
		/// Establishes the connection. Runs on the connection's thread.
		/// </summary>
		/// <param name="Event">Signalled when the connection must stop connecting.</param>
		/// <returns>Zero if connected, otherwise an error code.</returns>
		protected abstract int HalConnect(wclEvent Event);

		/// <summary>
		/// Class's constructor.
		/// </summary>
		protected wclClientDataConnection()
		{
			this.FTimeout = 10000;

			this.OnConnect = null;
			this.OnData = null;
			this.OnDisconnect = null;
		}

		/// <summary>
		/// Starts connecting. OnConnect tells the result.
		/// </summary>
		/// <param name="MessageProcessing">The method of raising events.</param>
		/// <param name="Timeout">How long connecting may take, in milliseconds.</param>
		/// <returns>Zero if connecting started, otherwise an error code.</returns>
		public int Connect(wclMessageProcessingMethod MessageProcessing, UInt32 Timeout)
		{
			if (this.State != wclClientState.csDisconnected)
				return Errors.WCL_E_CONNECTION_ACTIVE;

			this.SetMessageProcessing(MessageProcessing);
			this.FTimeout = Timeout;

			int Res = this.Activate(wclClientState.csConnecting);
			if (Res == Errors.WCL_E_SUCCESS)
			{
				Res = this.Run(this.ConnectThreadProc);
				if (Res != Errors.WCL_E_SUCCESS)
					this.SetState(wclClientState.csDisconnected);
			}
			return Res;
		}

		/// <summary>
		/// How long connecting may take, in milliseconds.
		/// </summary>
		public UInt32 Timeout
		{
			get { return this.FTimeout; }
		}

		/// <summary>
		/// This event occurs when the connection is established or fails.
		/// </summary>
		public event wclClientConnectionConnectEvent OnConnect;
		/// <summary>
		/// This event occurs when data is received.
		/// </summary>
		public event wclConnectionDataEvent OnData;
		/// <summary>
		/// This event occurs when the connection is closed.
		/// </summary>
		public event wclClientConnectionDisconnectEvent OnDisconnect;
	}
}
