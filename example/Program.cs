/*
 * Runs an IrDA echo round trip inside one process: a server writes every chunk it receives back to
 * its sender, and a client sends each command-line argument and prints what comes back. Devices in
 * range are listed, and the first one whose Example/Greeting attribute query succeeds becomes the
 * client's target. The client's event handlers pass results to the main thread through shared
 * state: ConnectResult, the Reply list (locked), and two wait events. Check ends the process on
 * the first nonzero result.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using wclIrDA;

namespace wclIrDAExample
{
	/// <summary>
	/// Starts an echo server on IrDA:IrCOMM that publishes an IAS record, lists the devices in
	/// range, finds this machine's device by the record, connects to it and writes each argument
	/// as one message, printing each reply.
	/// </summary>
	internal static class Program
	{
		/// <summary>
		/// Milliseconds for the connect wait and for each single wait on reply data.
		/// </summary>
		private const int Timeout = 10000;

		/// <summary>
		/// Prints a call's error code and ends the program.
		/// </summary>
		private static void Check(string Call, int Result)
		{
			// Any nonzero code exits with status 1, so code after a Check can assume success.
			if (Result != 0)
			{
				Console.WriteLine(Call + " failed with error 0x" + Result.ToString("X8"));
				Environment.Exit(1);
			}
		}

		private static int Main(string[] Args)
		{
			wclIrDAServer Server = new wclIrDAServer();
			Server.OnData += delegate (object Sender, wclIrDAServerClientConnection Client, byte[] Data)
			{
				uint Written;
				Program.Check("wclIrDAServerClientConnection.Write", Client.Write(Data, out Written));
			};
			Program.Check("wclIrDAServer.Listen", Server.Listen());
			Program.Check("wclIrDAServer.AddIasRecord", Server.AddIasRecord("Example", "Greeting",
				wclIrDACharSet.csAscii, Encoding.ASCII.GetBytes("Hello over infrared")));
			Console.WriteLine("Server listens on " + Server.Service);

			wclIrDAReceiver Receiver = new wclIrDAReceiver();
			wclIrDADevice[] Devices;
			Program.Check("wclIrDAReceiver.Discover", Receiver.Discover(out Devices));
			uint Address = 0;
			// A null Devices is treated as empty. Once Address is set, later devices are only
			// printed and not queried.
			foreach (wclIrDADevice Device in Devices ?? new wclIrDADevice[0])
			{
				Console.WriteLine("Device {0:X8} \"{1}\" {2}", Device.Address, Device.Name, Device.Hints);
				wclIrDAAttribute Attribute;
				if (Address == 0 && Receiver.QueryAttribute(Device.Address, "Example", "Greeting", out Attribute) == 0)
				{
					Console.WriteLine("Record Example/Greeting of {0:X8}: \"{1}\"", Device.Address, Attribute.StringValue);
					Address = Device.Address;
				}
			}
			if (Address == 0)
			{
				Console.WriteLine("No device in range publishes the record");
				return 1;
			}

			List<byte> Reply = new List<byte>();
			int ConnectResult = -1;
			ManualResetEvent Connected = new ManualResetEvent(false);
			// Auto-reset, so each wait needs a fresh OnData delivery.
			AutoResetEvent Received = new AutoResetEvent(false);
			wclIrDAClient Client = new wclIrDAClient();
			Client.Address = Address;
			Client.OnConnect += delegate (object Sender, int Error) { ConnectResult = Error; Connected.Set(); };
			Client.OnData += delegate (object Sender, byte[] Data) { lock (Reply) Reply.AddRange(Data); Received.Set(); };
			Program.Check("wclIrDAClient.Connect", Client.Connect());
			// Without OnConnect in time, the program exits with the timeout code; otherwise
			// ConnectResult holds the event's error.
			if (!Connected.WaitOne(Timeout))
				Program.Check("wclIrDAClient.Connect (no OnConnect)", wclIrDAErrors.WCL_E_IRDA_TIMEOUT);
			Program.Check("wclIrDAClient.OnConnect", ConnectResult);
			Console.WriteLine("Connected to {0:X8}", Address);

			foreach (string Arg in Args)
			{
				byte[] Message = Encoding.UTF8.GetBytes(Arg);
				// Clearing before the write keeps this message's count free of earlier bytes.
				lock (Reply)
					Reply.Clear();
				uint Written;
				Program.Check("wclIrDAClient.Write", Client.Write(Message, out Written));
				// The echo can arrive in several chunks: "hello" is 5 bytes, and arriving as 3
				// then 2 it takes two waits.
				while (Reply.Count < Message.Length)
				{
					if (!Received.WaitOne(Timeout))
						Program.Check("wclIrDAClient.OnData (no reply)", wclIrDAErrors.WCL_E_IRDA_TIMEOUT);
				}
				lock (Reply)
					Console.WriteLine("Reply: " + Encoding.UTF8.GetString(Reply.ToArray()));
			}

			Program.Check("wclIrDAClient.Disconnect", Client.Disconnect());
			Program.Check("wclIrDAServer.Close", Server.Close());
			Console.WriteLine("Disconnected and closed");
			return 0;
		}
	}
}
