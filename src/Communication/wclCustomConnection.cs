using System;
using System.Threading;
using wclCommon;

namespace wclCommunication
{
	/// <summary>
	/// Holds a client connection's state.
	/// </summary>
	public enum wclClientState
	{
		csDisconnected, //!< The connection is not active.
		csConnecting, //!< The connection is being established.
		csConnected //!< The connection is established.
	}

	/// <summary>
	/// Holds a server's state.
	/// </summary>
	public enum wclServerState
	{
		ssStopped, //!< The server is not listening.
		ssListening //!< The server is listening.
	}

	/// <summary>
	/// Called when a client connection is established or fails.
	/// </summary>
	public delegate void wclClientConnectionConnectEvent(object Sender, int Error);
	/// <summary>
	/// Called when data is received.
	/// </summary>
	public delegate void wclConnectionDataEvent(object Sender, byte[] Data);
	/// <summary>
	/// Called when a connection is closed.
	/// </summary>
	public delegate void wclClientConnectionDisconnectEvent(object Sender, int Reason);
	/// <summary>
	/// Called when a client connection's data processor is created or destroyed.
	/// </summary>
	public delegate void wclClientConnectionProcessorEvent(object Sender, wclClientDataConnection Connection);
	/// <summary>
	/// Called when a server accepts a client or fails to.
	/// </summary>
	public delegate void wclServerConnectionConnectEvent(object Sender, wclServerClientConnection Client, int Error);
	/// <summary>
	/// Called when a server receives data from a client.
	/// </summary>
	public delegate void wclServerConnectionDataEvent(object Sender, wclServerClientDataConnection Client, byte[] Data);
	/// <summary>
	/// Called when a server's client is disconnected.
	/// </summary>
	public delegate void wclServerConnectionDisconnectEvent(object Sender, wclServerClientConnection Client, int Reason);
	/// <summary>
	/// Called when a server client's data processor is created or destroyed.
	/// </summary>
	public delegate void wclServerConnectionProcessorEvent(object Sender, wclServerClientDataConnection Connection);

	/// <summary>
	/// The common base of connections: raises their events by the chosen message processing method.
	/// </summary>
	public abstract class wclCustomConnection
	{
		private SynchronizationContext FContext;

		internal void SetMessageProcessing(wclMessageProcessingMethod MessageProcessing)
		{
			this.FContext = wclSynchronization.Context(MessageProcessing);
		}

		internal void SetMessageProcessing(wclCustomConnection Connection)
		{
			this.FContext = Connection.FContext;
		}

		/// <summary>
		/// Raises an event: on the synchronization context taken when the connection opened, or
		/// directly where there is none.
		/// </summary>
		internal void Synchronize(Action Proc)
		{
			wclSynchronization.Call(this.FContext, Proc, false);
		}
	}
}
