using System;
using System.Collections.Generic;
using System.Threading;
using wclCommon;
using wclSync;

namespace wclCommunication
{
	/// <summary>
	/// Base of servers: listens on its own thread and runs each accepted client on a thread of
	/// the client's own.
	/// </summary>
	public abstract class wclServerDataConnection : wclCustomConnection
	{
		private readonly List<wclServerClientConnection> FClients;
		private wclServerState FState;
		private wclManualResetEvent FTerminate;
		private Thread FThread;

		internal void ClientData(wclServerClientDataConnection Client, byte[] Data)
		{
			if (this.OnData != null)
				this.OnData(this, Client, Data);
		}

		internal void ClientDisconnected(wclServerClientConnection Client, int Reason)
		{
			lock (this.FClients)
				this.FClients.Remove(Client);

			this.Synchronize(delegate
			{
				if (this.OnDisconnect != null)
					this.OnDisconnect(this, Client, Reason);
			});
		}

		/// <summary>
		/// Accepts a client. Called from HalListen.
		/// </summary>
		/// <param name="Params">What the client connection needs to take the link over.</param>
		/// <returns>Zero if the client was accepted, otherwise an error code.</returns>
		protected int CreateNewClientConnection(object Params)
		{
			wclServerClientConnection Client = this.HalCreateClient();
			int Res = Client.Accept(this, Params);
			if (Res == Errors.WCL_E_SUCCESS)
			{
				lock (this.FClients)
					this.FClients.Add(Client);
			}

			this.Synchronize(delegate
			{
				if (this.OnConnect != null)
					this.OnConnect(this, Client, Res);
			});

			if (Res == Errors.WCL_E_SUCCESS && Client.Run(Client.Communicate) != Errors.WCL_E_SUCCESS)
				Client.Finish(Errors.WCL_E_OUT_OF_MEMORY);
			return Res;
		}

		/// <summary>
		/// Frees what HalPrepare set up.
		/// </summary>
		protected abstract int HalClose();
		/// <summary>
		/// Creates the object for a new client.
		/// </summary>
		protected abstract wclServerClientConnection HalCreateClient();
		/// <summary>
		/// Listens for clients until the event is signalled. Runs on the server's thread.
		/// </summary>
		protected abstract int HalListen(wclEvent Event);
		/// <summary>
		/// Prepares listening.
		/// </summary>
		protected abstract int HalPrepare();

		/// <summary>
		/// Class's constructor.
		/// </summary>
		protected wclServerDataConnection()
		{
			this.FClients = new List<wclServerClientConnection>();
			this.FState = wclServerState.ssStopped;
			this.FTerminate = null;
			this.FThread = null;

			this.OnClosed = null;
			this.OnConnect = null;
			this.OnData = null;
			this.OnDisconnect = null;
			this.OnListen = null;
		}

		/// <summary>
		/// Starts listening.
		/// </summary>
		/// <param name="MessageProcessing">The method of raising events.</param>
		/// <returns>Zero if successful, otherwise an error code.</returns>
		public int Listen(wclMessageProcessingMethod MessageProcessing)
		{
			// A server closed from its own thread's event handler: its thread closes it last.
			if (this.FState == wclServerState.ssStopped)
				wclThreads.CloseThread(ref this.FThread);
			lock (this.FClients)
			{
				if (this.FState != wclServerState.ssStopped)
					return Errors.WCL_E_CONNECTION_ACTIVE;

				this.SetMessageProcessing(MessageProcessing);
				int Res = this.HalPrepare();
				if (Res != Errors.WCL_E_SUCCESS)
					return Res;

				// The last stop event is freed here: a server closed from its own thread's event
				// handler still waits on it until that handler returns.
				if (this.FTerminate != null)
					this.FTerminate.Dispose();
				this.FTerminate = wclManualResetEvent.Create();
				if (this.FTerminate != null)
				{
					this.FState = wclServerState.ssListening;
					wclEvent Terminate = this.FTerminate;
					this.FThread = wclThreads.CreateThread(delegate
					{
						this.HalListen(Terminate);
						if (this.FState == wclServerState.ssStopped)
							this.HalClose();
					});
				}
				if (this.FThread == null)
				{
					this.FState = wclServerState.ssStopped;
					this.HalClose();
					return Errors.WCL_E_OUT_OF_MEMORY;
				}
			}

			this.Synchronize(delegate
			{
				if (this.OnListen != null)
					this.OnListen(this, EventArgs.Empty);
			});
			return Errors.WCL_E_SUCCESS;
		}

		/// <summary>
		/// Stops listening and disconnects every client.
		/// </summary>
		/// <returns>Zero if successful, otherwise an error code.</returns>
		public int Close()
		{
			lock (this.FClients)
			{
				if (this.FState != wclServerState.ssListening)
					return Errors.WCL_E_CONNECTION_NOT_ACTIVE;

				this.FTerminate.SetEvent();
			}
			// Closed from an event handler on the listen thread, HalListen still runs: the thread
			// calls HalClose once HalListen has returned, and Listen waits for that.
			Boolean OwnThread = this.FThread == Thread.CurrentThread;
			if (!OwnThread)
				wclThreads.CloseThread(ref this.FThread);

			wclServerClientConnection[] Clients;
			lock (this.FClients)
				Clients = this.FClients.ToArray();
			foreach (wclServerClientConnection Client in Clients)
				Client.Disconnect();

			if (!OwnThread)
				this.HalClose();
			this.FState = wclServerState.ssStopped;

			this.Synchronize(delegate
			{
				if (this.OnClosed != null)
					this.OnClosed(this, Errors.WCL_E_SUCCESS);
			});
			return Errors.WCL_E_SUCCESS;
		}

		/// <summary>
		/// The connected clients.
		/// </summary>
		public wclServerClientConnection this[int Index]
		{
			get
			{
				lock (this.FClients)
					return this.FClients[Index];
			}
		}

		/// <summary>
		/// The number of connected clients.
		/// </summary>
		public int ClientsCount
		{
			get
			{
				lock (this.FClients)
					return this.FClients.Count;
			}
		}

		/// <summary>
		/// The server's state.
		/// </summary>
		public wclServerState State
		{
			get { return this.FState; }
		}

		/// <summary>
		/// This event occurs when the server has closed.
		/// </summary>
		public event wclClientConnectionDisconnectEvent OnClosed;
		/// <summary>
		/// This event occurs when a client is accepted or fails to be.
		/// </summary>
		public event wclServerConnectionConnectEvent OnConnect;
		/// <summary>
		/// This event occurs when a client's data is received.
		/// </summary>
		public event wclServerConnectionDataEvent OnData;
		/// <summary>
		/// This event occurs when a client is disconnected.
		/// </summary>
		public event wclServerConnectionDisconnectEvent OnDisconnect;
		/// <summary>
		/// This event occurs when the server starts listening.
		/// </summary>
		public event EventHandler OnListen;
	}

	/// <summary>
	/// Base of a server's client connections: takes an accepted link over.
	/// </summary>
	public abstract class wclServerClientConnection : wclDataConnection
	{
		private object FParams;
		private wclServerDataConnection FServer;

		internal int Accept(wclServerDataConnection Server, object Params)
		{
			this.FServer = Server;
			this.FParams = Params;
			this.SetMessageProcessing(Server);

			int Res = this.HalAccept();
			if (Res == Errors.WCL_E_SUCCESS)
			{
				Res = this.Activate(wclClientState.csConnected);
				if (Res != Errors.WCL_E_SUCCESS)
					this.HalDisconnect();
			}
			return Res;
		}

		internal override void DoDisconnect(int Reason)
		{
			this.FServer.ClientDisconnected(this, Reason);
		}

		/// <summary>
		/// Takes the accepted link that Params describes over.
		/// </summary>
		/// <returns>Zero if successful, otherwise an error code.</returns>
		protected abstract int HalAccept();

		internal wclServerClientConnection()
		{
			this.FParams = null;
			this.FServer = null;
		}

		/// <summary>
		/// What the server handed over for the accepted link.
		/// </summary>
		public object Params
		{
			get { return this.FParams; }
		}

		/// <summary>
		/// The server that accepted the client.
		/// </summary>
		public wclServerDataConnection Server
		{
			get { return this.FServer; }
		}
	}

	/// <summary>
	/// Base of a server's client connections that exchange data.
	/// </summary>
	public abstract class wclServerClientDataConnection : wclServerClientConnection
	{
		internal override void DoData(byte[] Data)
		{
			this.Server.ClientData(this, Data);
		}
	}
}
