/*
 * Link builds one server and one client, logs their events into a shared list, collects the bytes
 * each side receives and opens the connection on request. Until polls a condition for up to ten
 * seconds. SerialContext is a one-thread synchronization context that the tests use to check which
 * thread events are delivered on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using wclCommon;
using wclCommunication;
using wclIrDA;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace wclIrDA.Tests
{
	/// <summary>
	/// A server listening on IrDA:IrCOMM and a client connected to it through this machine's
	/// device, as Discover lists it; both raise their events on the framework's threads.
	/// </summary>
	internal sealed class Link : IDisposable
	{
		public readonly wclIrDAServer Server = new wclIrDAServer();
		public readonly wclIrDAClient Client = new wclIrDAClient();
		/// <summary>
		/// The first device that Discover returns, which is this machine's own device; the client
		/// connects to its address.
		/// </summary>
		public readonly wclIrDADevice Local;
		/// <summary>
		/// Log also guards ServerData and ClientData: the handlers and the test waits lock it for
		/// all three lists.
		/// </summary>
		public readonly List<string> Log = new List<string>();
		public readonly List<byte> ServerData = new List<byte>();
		public readonly List<byte> ClientData = new List<byte>();

		public Link()
		{
			wclIrDADevice[] Devices;
			// Discover must succeed here, so a Link can only be built while the adapter is
			// present.
			Assert.Equal(0, new wclIrDAReceiver().Discover(out Devices));
			this.Local = Devices[0];

			// Set before anything listens, because the server's setter throws while it listens.
			this.Server.MessageProcessing = wclMessageProcessingMethod.mpmPooling;
			this.Server.OnConnect += delegate (object Sender, wclIrDAServerClientConnection Client, int Error) { this.Add("server connect " + Error); };
			this.Server.OnCreateProcessor += delegate { this.Add("server create processor"); };
			this.Server.OnDestroyProcessor += delegate { this.Add("server destroy processor"); };
			this.Server.OnDisconnect += delegate (object Sender, wclIrDAServerClientConnection Client, int Reason) { this.Add("server disconnect " + Reason); };
			this.Server.OnData += delegate (object Sender, wclIrDAServerClientConnection Client, byte[] Data) { lock (this.Log) this.ServerData.AddRange(Data); };
			this.Client.OnConnect += delegate (object Sender, int Error) { this.Add("client connect " + Error); };
			this.Client.OnCreateProcessor += delegate { this.Add("client create processor"); };
			this.Client.OnDestroyProcessor += delegate { this.Add("client destroy processor"); };
			this.Client.OnDisconnect += delegate (object Sender, int Reason) { this.Add("client disconnect " + Reason); };
			this.Client.OnData += delegate (object Sender, byte[] Data) { lock (this.Log) this.ClientData.AddRange(Data); };
			this.Client.Address = this.Local.Address;
		}

		public void Add(string Entry)
		{
			lock (this.Log)
				this.Log.Add(Entry);
		}

		public bool Logged(string Entry)
		{
			lock (this.Log)
				return this.Log.Contains(Entry);
		}

		/// <summary>
		/// Listens, connects and waits until both sides have set the connection up.
		/// </summary>
		public Link Open()
		{
			Assert.Equal(0, this.Server.Listen());
			Assert.Equal(0, this.Client.Connect());
			// Waits for both processor events, which each side raises after its connect event, so
			// once Open returns the server holds the accepted connection at index 0.
			Link.Until(delegate { return this.Logged("client create processor") && this.Logged("server create processor"); });
			return this;
		}

		public void Dispose()
		{
			// Results are ignored so that Dispose also works when the client is already
			// disconnected or the server is already closed.
			this.Client.Disconnect();
			this.Server.Close();
		}

		public static void Until(Func<bool> Condition)
		{
			// SpinUntil gives up after 10000 ms and the assert then fails with "timed out", so a
			// lost event fails the test instead of hanging it.
			Assert.True(SpinWait.SpinUntil(Condition, 10000), "timed out");
		}
	}

	/// <summary>
	/// A synchronization context that runs what is posted to it on one thread of its own, as a
	/// UI thread's message loop does.
	/// </summary>
	internal sealed class SerialContext : SynchronizationContext, IDisposable
	{
		/// <summary>
		/// Holds posted callbacks in order; CompleteAdding ends the loop once the queued items have
		/// run.
		/// </summary>
		private readonly BlockingCollection<Action> FQueue = new BlockingCollection<Action>();
		public readonly Thread Thread;

		public SerialContext()
		{
			this.Thread = new Thread(delegate ()
			{
				// Blocks while the queue is empty and runs each item in turn until Dispose.
				foreach (Action Proc in this.FQueue.GetConsumingEnumerable())
					Proc();
			});
			// A background thread, so a context that is never disposed does not keep the test
			// process alive.
			this.Thread.IsBackground = true;
			this.Thread.Start();
		}

		/// <summary>
		/// Only Post is overridden; Send keeps the base behaviour of running the callback on the
		/// caller's thread.
		/// </summary>
		public override void Post(SendOrPostCallback d, object state)
		{
			this.FQueue.Add(delegate { d(state); });
		}

		public void Dispose()
		{
			this.FQueue.CompleteAdding();
		}
	}
}
