using System;
using System.Threading;
using wclCommon;
using wclCommunication;
using wclIrDA;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace wclIrDA.Tests
{
	public class ConnectionTests
	{
		[Fact]
		public void ClientDataReachesServer()
		{
			wclIrDADevice[] Devices;
			Assert.Equal(0, new wclIrDAReceiver().Discover(out Devices));

			wclIrDAServer Server = new wclIrDAServer();
			byte[] Received = null;
			ManualResetEventSlim Got = new ManualResetEventSlim();
			Server.OnData += delegate (object Sender, wclIrDAServerClientConnection Client, byte[] Data) { Received = Data; Got.Set(); };
			Assert.Equal(0, Server.Listen());

			wclIrDAClient Client = new wclIrDAClient();
			Client.Address = Devices[0].Address;
			ManualResetEventSlim Connected = new ManualResetEventSlim();
			int Error = -1;
			Client.OnConnect += delegate (object Sender, int E) { Error = E; Connected.Set(); };
			Assert.Equal(0, Client.Connect());
			Assert.True(Connected.Wait(5000));
			Assert.Equal(0, Error);

			uint Written;
			Assert.Equal(0, Client.Write(new byte[] { 1, 2, 3 }, out Written));
			Assert.True(Got.Wait(5000));
			Assert.Equal(new byte[] { 1, 2, 3 }, Received);

			Client.Disconnect();
			Server.Close();
		}
	}
}
