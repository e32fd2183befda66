/*
 * Exercises wclIrDAServer and wclIrDAClient end to end over this machine's infrared adapter:
 * listening and closing, accepting a client, moving data both ways, ending a connection from
 * either side, failed connects and buffer sizes. Most tests go through Link, which wires both
 * components to one shared log and waits on it with Link.Until. The wait is needed because the far
 * side's events arrive later on other threads. The calling side's own results are asserted at
 * once.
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
	public class ConnectionTests
	{
		[Fact]
		public void ListenCloseAndListenAgain()
		{
			wclIrDAServer Server = new wclIrDAServer();
			// Set before Listen, because the server's setter throws while it listens.
			Server.MessageProcessing = wclMessageProcessingMethod.mpmPooling;
			List<string> Log = new List<string>();
			Server.OnListen += delegate { Log.Add("listen"); };
			Server.OnClosed += delegate (object Sender, int Reason) { Log.Add("closed " + Reason); };

			Assert.Equal(0, Server.Listen());
			Assert.Equal(wclServerState.ssListening, Server.State);
			// A second Listen on the same server reports CONNECTION_ACTIVE, while a fresh server
			// on the same service gets CONNECTION_EXISTS because the first one still holds it.
			Assert.Equal(Errors.WCL_E_CONNECTION_ACTIVE, Server.Listen());
			Assert.Equal(wclIrDAErrors.WCL_E_IRDA_CONNECTION_EXISTS, new wclIrDAServer().Listen());
			Assert.Equal(0, Server.Close());
			Assert.Equal(wclServerState.ssStopped, Server.State);
			// Both events are already logged when Close returns, so no wait is needed, and the
			// close reason is 0.
			Assert.Equal(new[] { "listen", "closed 0" }, Log);

			// Listening again after Close shows that a stopped server can be reused.
			Assert.Equal(0, Server.Listen());
			Assert.Equal(0, Server.Close());

			// The setter accepts a 25 character name; it is Listen that rejects it, and the server
			// stays stopped.
			Server.Service = new string('S', 25);
			Assert.Equal(Errors.WCL_E_INVALID_ARGUMENT, Server.Listen());
			Assert.Equal(wclServerState.ssStopped, Server.State);
		}

		[Fact]
		public void ServerAcceptsClientAndResolvesItsDevice()
		{
			using (Link L = new Link().Open())
			{
				// On each side the connect event, with error 0, comes before the processor is
				// created; filtering by prefix ignores how the two sides interleave.
				Assert.Equal(new[] { "client connect 0", "client create processor" }, L.Log.FindAll(E => E.StartsWith("client")));
				Assert.Equal(new[] { "server connect 0", "server create processor" }, L.Log.FindAll(E => E.StartsWith("server")));
				Assert.Equal(wclClientState.csConnected, L.Client.State);
				Assert.Equal(1, L.Server.ClientsCount);
				// The accepted connection resolves to the device that Discover reported for this
				// machine, since the client dials that address.
				Assert.Equal(L.Local.Address, L.Server[0].Address);
				Assert.Equal(L.Local.Name, L.Server[0].Name);
			}
		}

		[Fact]
		public void DataGoesBothWaysInOrder()
		{
			using (Link L = new Link().Open())
			{
				uint Written;
				Assert.Equal(0, L.Client.Write(new byte[] { 1, 2 }, out Written));
				// Written reports how many bytes each call took.
				Assert.Equal(2u, Written);
				Assert.Equal(0, L.Client.Write(new byte[] { 3, 4, 5 }, out Written));
				// The data handlers append under the Log lock, so the wait takes it too; all five
				// bytes arrive in write order across both writes.
				Link.Until(delegate { lock (L.Log) return L.ServerData.Count == 5; });
				Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, L.ServerData);

				Assert.Equal(0, L.Server[0].Write(new byte[] { 9, 8 }, out Written));
				Link.Until(delegate { lock (L.Log) return L.ClientData.Count == 2; });
				Assert.Equal(new byte[] { 9, 8 }, L.ClientData);
			}
		}

		[Fact]
		public void ClientDisconnectEndsBothSides()
		{
			using (Link L = new Link().Open())
			{
				// The disconnecting side logs reason 0 before Disconnect returns, while the server
				// learns of it later with DISCONNECTED_BY_REMOTE_DEVICE and drops the connection.
				Assert.Equal(0, L.Client.Disconnect());
				Assert.Equal(wclClientState.csDisconnected, L.Client.State);
				Assert.True(L.Logged("client disconnect 0"));
				Link.Until(delegate { return L.Logged("server disconnect " + wclIrDAErrors.WCL_E_IRDA_DISCONNECTED_BY_REMOTE_DEVICE); });
				Assert.Equal(0, L.Server.ClientsCount);
				// A second Disconnect reports that the connection is not active.
				Assert.Equal(Errors.WCL_E_CONNECTION_NOT_ACTIVE, L.Client.Disconnect());
			}
		}

		[Fact]
		public void ClosingServerDisconnectsItsClients()
		{
			using (Link L = new Link().Open())
			{
				// Closing the server disconnects its clients with reason 0 before Close returns;
				// the client's notice comes later and carries the remote reason.
				Assert.Equal(0, L.Server.Close());
				Assert.True(L.Logged("server disconnect 0"));
				Assert.Equal(0, L.Server.ClientsCount);
				Link.Until(delegate { return L.Logged("client disconnect " + wclIrDAErrors.WCL_E_IRDA_DISCONNECTED_BY_REMOTE_DEVICE); });
				Assert.Equal(wclClientState.csDisconnected, L.Client.State);
			}
		}

		[Fact]
		public void HandlersMayStopTheirOwnComponent()
		{
			// Raised directly, the handlers run on the threads that their stop ends.
			using (Link L = new Link())
			{
				int Closed = -1;
				// Close is called from the server's own connect handler; it must return 0 and
				// leave the server stopped and able to listen again, so a handler can stop its
				// component without the test hanging.
				L.Server.OnConnect += delegate { Closed = L.Server.Close(); };
				L.Server.OnClosed += delegate { L.Add("server closed"); };
				Assert.Equal(0, L.Server.Listen());
				Assert.Equal(0, L.Client.Connect());
				Link.Until(delegate { return L.Logged("client disconnect " + wclIrDAErrors.WCL_E_IRDA_DISCONNECTED_BY_REMOTE_DEVICE); });
				Assert.Equal(0, Closed);
				Assert.True(L.Logged("server closed"));
				Assert.Equal(wclServerState.ssStopped, L.Server.State);
				Assert.Equal(0, L.Server.Listen());
			}

			wclIrDAReceiver Receiver = new wclIrDAReceiver();
			Receiver.MessageProcessing = wclMessageProcessingMethod.mpmPooling;
			int Stopped = -1;
			int Found = 0;
			// The receiver stops discovering from inside its own event, and Stopped is set before
			// Found is raised, so once the wait sees Run the stop result can be checked.
			Receiver.OnDevicesFound += delegate { Stopped = Receiver.StopLazyDiscovering(); Interlocked.Increment(ref Found); };
			// Two runs show that discovering can start again after a stop made inside its handler.
			for (int Run = 1; Run <= 2; Run++)
			{
				Assert.Equal(0, Receiver.StartLazyDiscovering());
				Link.Until(delegate { return Volatile.Read(ref Found) == Run; });
				Assert.Equal(0, Stopped);
				Assert.False(Receiver.Discovering);
			}
		}

		[Fact]
		public void ConnectFailures()
		{
			using (Link L = new Link())
			{
				// Address 0 fails synchronously with an invalid argument before any connect is
				// started.
				L.Client.Address = 0;
				Assert.Equal(Errors.WCL_E_INVALID_ARGUMENT, L.Client.Connect());

				// Nobody listens on the service.
				L.Client.Address = L.Local.Address;
				// Connect returns 0 because the outcome comes later through the connect event;
				// here it is CONNECTION_REJECTED because no server listens yet.
				Assert.Equal(0, L.Client.Connect());
				Link.Until(delegate { return L.Logged("client connect " + wclIrDAErrors.WCL_E_IRDA_CONNECTION_REJECTED); });
				Assert.Equal(wclClientState.csDisconnected, L.Client.State);

				// The device is not in range.
				Assert.Equal(0, L.Server.Listen());
				// With a server listening, an address outside the device list fails with
				// SERVICE_OR_DEVICE_NOT_FOUND, so this failure is about the device rather than the
				// service, and no processor is created.
				L.Client.Address = 0x01020304;
				Assert.Equal(0, L.Client.Connect());
				Link.Until(delegate { return L.Logged("client connect " + wclIrDAErrors.WCL_E_IRDA_SERVICE_OR_DEVICE_NOT_FOUND); });
				Assert.False(L.Logged("client create processor"));
				Assert.Equal(0, L.Server.ClientsCount);
			}
		}

		[Fact]
		public void BufferSizesWhileConnectedOnly()
		{
			// Not in a using block, because the test disposes the link partway through and then
			// checks the old connections.
			Link L = new Link().Open();
			// Kept before Dispose, because closing the server removes the connection from the
			// server's list.
			wclIrDAServerClientConnection Accepted = L.Server[0];
			uint Size;
			// While connected, sizes can be set and read back on both the accepted connection and
			// the client.
			Assert.Equal(0, Accepted.SetReadBufferSize(1000));
			Assert.Equal(0, Accepted.SetWriteBufferSize(2000));
			Assert.Equal(0, Accepted.GetReadBufferSize(out Size));
			Assert.Equal(1000u, Size);
			Assert.Equal(0, Accepted.GetWriteBufferSize(out Size));
			Assert.Equal(2000u, Size);
			Assert.Equal(0, L.Client.SetReadBufferSize(3000));
			Assert.Equal(0, L.Client.SetWriteBufferSize(4000));
			Assert.Equal(0, L.Client.GetReadBufferSize(out Size));
			Assert.Equal(3000u, Size);
			Assert.Equal(0, L.Client.GetWriteBufferSize(out Size));
			Assert.Equal(4000u, Size);

			L.Dispose();
			// After Dispose every call returns CONNECTION_NOT_ACTIVE, and a failed Get leaves Size
			// at 0.
			Assert.Equal(Errors.WCL_E_CONNECTION_NOT_ACTIVE, L.Client.SetReadBufferSize(5));
			Assert.Equal(Errors.WCL_E_CONNECTION_NOT_ACTIVE, L.Client.SetWriteBufferSize(5));
			Assert.Equal(Errors.WCL_E_CONNECTION_NOT_ACTIVE, L.Client.GetReadBufferSize(out Size));
			Assert.Equal(0u, Size);
			Assert.Equal(Errors.WCL_E_CONNECTION_NOT_ACTIVE, Accepted.SetReadBufferSize(5));
			Assert.Equal(Errors.WCL_E_CONNECTION_NOT_ACTIVE, Accepted.GetWriteBufferSize(out Size));
		}
	}
}
