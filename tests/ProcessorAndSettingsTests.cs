/*
 * Checks the data processors and setting locks of wclIrDAClient and wclIrDAServer. A processor
 * built in OnCreateProcessor receives the connection's data, and each side destroys it before its
 * disconnect event. Settings throw while the component is active and reject bad values. With
 * Messages processing, the test expects every event to run on the synchronization context that was
 * current when Listen and Connect were called.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using wclCommon;
using wclCommunication;
using wclIrDA;
using Xunit;

namespace wclIrDA.Tests
{
	public class ProcessorAndSettingsTests
	{
		/// <summary>
		/// Records what the processor is handed; the lock is needed because ProcessData runs on the
		/// framework's threads while the test reads Data.
		/// </summary>
		private sealed class Recorder : wclCustomClientDataProcessor
		{
			public readonly List<byte> Data = new List<byte>();

			public Recorder(wclDataConnection Connection) : base(Connection) { }

			protected override void ProcessData(byte[] Data)
			{
				lock (this.Data)
					this.Data.AddRange(Data);
			}
		}

		[Fact]
		public void ProcessorsGetDataAndAreDisposedAfterDestroy()
		{
			Recorder ClientProcessor = null;
			Recorder ServerProcessor = null;
			using (Link L = new Link())
			{
				// Registered before Open so they run alongside Link's own processor handlers; the
				// instances built here become each connection's Processor.
				L.Client.OnCreateProcessor += delegate (object Sender, wclClientDataConnection Connection) { ClientProcessor = new Recorder(Connection); };
				L.Server.OnCreateProcessor += delegate (object Sender, wclServerClientDataConnection Connection) { ServerProcessor = new Recorder(Connection); };
				L.Open();
				Link.Until(delegate { return ClientProcessor != null && ServerProcessor != null; });
				Assert.Same(ClientProcessor, L.Client.Processor);
				Assert.Same(ServerProcessor, L.Server[0].Processor);

				uint Written;
				L.Client.Write(new byte[] { 1, 2, 3 }, out Written);
				L.Server[0].Write(new byte[] { 4 }, out Written);
				// Three client bytes reach the server's processor and one server byte reaches the
				// client's.
				Link.Until(delegate { lock (ServerProcessor.Data) return ServerProcessor.Data.Count == 3; });
				Link.Until(delegate { lock (ClientProcessor.Data) return ClientProcessor.Data.Count == 1; });

				// Kept because the server drops the connection from its list on disconnect.
				wclIrDAServerClientConnection Accepted = L.Server[0];
				L.Client.Disconnect();
				string ServerDisconnect = "server disconnect " + wclIrDAErrors.WCL_E_IRDA_DISCONNECTED_BY_REMOTE_DEVICE;
				Link.Until(delegate { return L.Logged(ServerDisconnect); });
				// Once the server's disconnect is logged, the last four entries are both sides'
				// destroy and disconnect entries, with destroy first on each side; after that both
				// Processor properties are null.
				List<string> Last = L.Log.GetRange(L.Log.Count - 4, 4);
				Assert.Equal(new[] { "client destroy processor", "client disconnect 0" }, Last.FindAll(E => E.StartsWith("client")));
				Assert.Equal(new[] { "server destroy processor", ServerDisconnect }, Last.FindAll(E => E.StartsWith("server")));
				Assert.Null(L.Client.Processor);
				Assert.Null(Accepted.Processor);
			}
		}

		[Fact]
		public void ClientSettingsAreLockedWhileConnected()
		{
			using (Link L = new Link().Open())
			{
				// While connected, every client setting throws wclEClientActive, MessageProcessing
				// included.
				Assert.Throws<wclEClientActive>(delegate { L.Client.Address = 1; });
				Assert.Throws<wclEClientActive>(delegate { L.Client.Mode = wclIrDAConnectionMode.cmIrComm3Wire; });
				Assert.Throws<wclEClientActive>(delegate { L.Client.Service = "IrDA:Other"; });
				Assert.Throws<wclEClientActive>(delegate { L.Client.Timeout = 1; });
				Assert.Throws<wclEClientActive>(delegate { L.Client.MessageProcessing = wclMessageProcessingMethod.Messages; });
			}

			wclIrDAClient Client = new wclIrDAClient();
			// An empty service and a zero timeout are rejected even while disconnected.
			Assert.Throws<wclEInvalidArgument>(delegate { Client.Service = ""; });
			Assert.Throws<wclEInvalidArgument>(delegate { Client.Timeout = 0; });
		}

		[Fact]
		public void ServerSettingsAreLockedWhileListening()
		{
			wclIrDAServer Server = new wclIrDAServer();
			Assert.Equal(0, Server.Listen());
			// While the server listens, each of its settings throws wclEServerActive.
			Assert.Throws<wclEServerActive>(delegate { Server.Mode = wclIrDAConnectionMode.cmIrComm3Wire; });
			Assert.Throws<wclEServerActive>(delegate { Server.Service = "IrDA:Other"; });
			Assert.Throws<wclEServerActive>(delegate { Server.MessageProcessing = wclMessageProcessingMethod.mpmPooling; });
			Assert.Equal(0, Server.Close());

			// After Close the same settings are accepted.
			Server.Mode = wclIrDAConnectionMode.cmIrComm3Wire;
			Server.Service = "IrDA:Other";
			Server.MessageProcessing = wclMessageProcessingMethod.mpmPooling;
			Assert.Equal(wclIrDAConnectionMode.cmIrComm3Wire, Server.Mode);
			// cmIrLpt is rejected by the server's Mode setter even while the server is stopped.
			Assert.Throws<wclEInvalidArgument>(delegate { Server.Mode = wclIrDAConnectionMode.cmIrLpt; });
			Assert.Throws<wclEInvalidArgument>(delegate { Server.Service = ""; });
			// Listen works with the changed mode and service.
			Assert.Equal(0, Server.Listen());
			Assert.Equal(0, Server.Close());
		}

		[Fact]
		public void MessagesGoToTheSynchronizationContext()
		{
			List<Thread> Threads = new List<Thread>();
			SerialContext Context = new SerialContext();
			SynchronizationContext Old = SynchronizationContext.Current;
			using (Link L = new Link())
			{
				// Messages mode must be set before Listen and Connect, while both components are
				// idle.
				L.Server.MessageProcessing = wclMessageProcessingMethod.Messages;
				L.Client.MessageProcessing = wclMessageProcessingMethod.Messages;
				L.Server.OnListen += delegate { lock (Threads) Threads.Add(Thread.CurrentThread); };
				L.Server.OnConnect += delegate { lock (Threads) Threads.Add(Thread.CurrentThread); };
				L.Server.OnData += delegate { lock (Threads) Threads.Add(Thread.CurrentThread); };
				L.Client.OnConnect += delegate { lock (Threads) Threads.Add(Thread.CurrentThread); };
				// The context is current only during Open; OnData fires after the old context is
				// restored, yet it is still expected on Context.Thread.
				SynchronizationContext.SetSynchronizationContext(Context);
				try
				{
					L.Open();
				}
				finally
				{
					SynchronizationContext.SetSynchronizationContext(Old);
				}
				uint Written;
				L.Client.Write(new byte[] { 1 }, out Written);
				// Four entries: the server's listen and connect, the client's connect and one
				// server data event for the single byte.
				Link.Until(delegate { lock (Threads) return Threads.Count == 4; });
				Assert.All(Threads, T => Assert.Same(Context.Thread, T));
			}
			// Ends the context's thread after the link is closed.
			Context.Dispose();
		}
	}
}
