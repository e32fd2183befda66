/*
 * Checks wclIrDAReceiver against devices put in range through Air: one-shot Discover, lazy
 * discovering with OnDevicesFound, IAS attribute queries against records that a listening server
 * publishes, and adapter change subscription. Each test undoes its changes to Air in finally
 * blocks. Link and the other tests need a plugged adapter with only this machine's device in
 * range.
 */
using System;
using System.Collections.Generic;
using System.Text;
using wclCommon;
using wclCommon.Api.Win;
using wclIrDA;
using Xunit;

namespace wclIrDA.Tests
{
	public class ReceiverTests
	{
		/// <summary>
		/// Device addresses that the tests put in range; neither is this machine's address.
		/// </summary>
		private const uint Palm = 0x11223344;
		private const uint Phone = 0x55667788;

		[Fact]
		public void DiscoverListsDevicesInRange()
		{
			// The arguments after the name feed the hints and the character set that the
			// assertions below expect.
			Air.AddDevice(Palm, "PALM", 0x84, 0x20, 0);
			Air.AddDevice(Phone, "Phone", 0x02, 0x20, 0xFF);
			try
			{
				wclIrDADevice[] Devices;
				Assert.Equal(0, new wclIrDAReceiver().Discover(out Devices));
				// Three devices: this machine's own device first, then the two added devices in
				// the order they were added.
				Assert.Equal(3, Devices.Length);
				Assert.Equal(Air.LocalAddress, Devices[0].Address);
				Assert.Equal(Palm, Devices[1].Address);
				Assert.Equal("PALM", Devices[1].Name);
				Assert.Equal(wclIrDAHint.ihComputer | wclIrDAHint.ihObex, Devices[1].Hints);
				Assert.Equal(wclIrDACharSet.csAscii, Devices[1].CharSet);
				// Hint byte 2 counts only with the extension bit of hint byte 1.
				Assert.Equal(wclIrDAHint.ihPda, Devices[2].Hints);
				Assert.Equal("Phone", Devices[2].Name);
				Assert.Equal(wclIrDACharSet.csUnicode, Devices[2].CharSet);
			}
			finally
			{
				Air.RemoveDevice(Palm);
				Air.RemoveDevice(Phone);
			}

			// With the adapter unplugged, Discover fails with NOT_SUPPORTED and leaves Devices
			// null; Plug in the finally block restores the adapter.
			Air.Unplug();
			try
			{
				wclIrDADevice[] Devices;
				Assert.Equal(wclIrDAErrors.WCL_E_IRDA_NOT_SUPPORTED, new wclIrDAReceiver().Discover(out Devices));
				Assert.Null(Devices);
			}
			finally
			{
				Air.Plug();
			}
		}

		[Fact]
		public void LazyDiscoveringReportsDevicesUntilStopped()
		{
			wclIrDAReceiver Receiver = new wclIrDAReceiver();
			List<wclIrDADevice> Found = new List<wclIrDADevice>();
			Receiver.OnDevicesFound += delegate (object Sender, wclIrDADevice Device) { lock (Found) Found.Add(Device); };
			Func<uint, bool> Reported = delegate (uint Address) { lock (Found) return Found.Exists(D => D.Address == Address); };

			// Stopping before any start reports DISCOVERING_NOT_ACTIVE, and a second start reports
			// DISCOVERING_ACTIVE.
			Assert.Equal(wclIrDAErrors.WCL_E_IRDA_DISCOVERING_NOT_ACTIVE, Receiver.StopLazyDiscovering());
			Assert.Equal(0, Receiver.StartLazyDiscovering());
			try
			{
				Assert.True(Receiver.Discovering);
				Assert.Equal(wclIrDAErrors.WCL_E_IRDA_DISCOVERING_ACTIVE, Receiver.StartLazyDiscovering());
				// This machine's device is reported without anything being added.
				Link.Until(delegate { return Reported(Air.LocalAddress); });

				// A device added while discovering runs is reported with its name.
				Air.AddDevice(Palm, "PALM", 0x84, 0x20, 0);
				Link.Until(delegate { return Reported(Palm); });
				lock (Found)
					Assert.Equal("PALM", Found.Find(D => D.Address == Palm).Name);
			}
			finally
			{
				// Stopped in the finally block so that a failed assert does not leave discovering
				// running.
				Assert.Equal(0, Receiver.StopLazyDiscovering());
			}
			Assert.False(Receiver.Discovering);

			// After the stop, adding and removing devices reports nothing; the count is compared
			// at once, with no wait.
			int Count;
			lock (Found)
				Count = Found.Count;
			Air.RemoveDevice(Palm);
			Air.AddDevice(Phone, "Phone", 0x84, 0x20, 0);
			Air.RemoveDevice(Phone);
			lock (Found)
				Assert.Equal(Count, Found.Count);
		}

		[Fact]
		public void QueryAttributeReadsPublishedRecords()
		{
			wclIrDAServer Server = new wclIrDAServer();
			// Records can be added only while the server listens.
			Assert.Equal(Errors.WCL_E_CONNECTION_NOT_ACTIVE, Server.AddIasRecord("Class", "Int", 1));
			Assert.Equal(0, Server.Listen());
			try
			{
				// Integer, byte sequence and string overloads; strings go in as encoded bytes
				// together with their character set.
				Assert.Equal(0, Server.AddIasRecord("Class", "Int", -42));
				Assert.Equal(0, Server.AddIasRecord("Class", "Seq", new byte[] { 1, 2, 3 }));
				Assert.Equal(0, Server.AddIasRecord("Class", "Str", wclIrDACharSet.csAscii, Encoding.ASCII.GetBytes("hello")));
				Assert.Equal(0, Server.AddIasRecord("Class", "Uni", wclIrDACharSet.csUnicode, Encoding.Unicode.GetBytes("Grüße")));

				wclIrDAReceiver Receiver = new wclIrDAReceiver();
				wclIrDAAttribute Attribute;
				// Each record reads back with its type, and strings are decoded with the character
				// set they were stored in, so the Unicode record round-trips non-ASCII letters.
				Assert.Equal(0, Receiver.QueryAttribute(Air.LocalAddress, "Class", "Int", out Attribute));
				Assert.Equal(wclIrDAAttributeType.atInteger, Attribute.ValueType);
				Assert.Equal(-42, Attribute.IntegerValue);
				Assert.Equal(0, Receiver.QueryAttribute(Air.LocalAddress, "Class", "Seq", out Attribute));
				Assert.Equal(wclIrDAAttributeType.atSequence, Attribute.ValueType);
				Assert.Equal(new byte[] { 1, 2, 3 }, Attribute.SequenceValue);
				Assert.Equal(0, Receiver.QueryAttribute(Air.LocalAddress, "Class", "Str", out Attribute));
				Assert.Equal(wclIrDAAttributeType.atString, Attribute.ValueType);
				Assert.Equal("hello", Attribute.StringValue);
				Assert.Equal(wclIrDACharSet.csAscii, Attribute.CharSet);
				Assert.Equal(0, Receiver.QueryAttribute(Air.LocalAddress, "Class", "Uni", out Attribute));
				Assert.Equal(wclIrDAAttributeType.atString, Attribute.ValueType);
				Assert.Equal(wclIrDACharSet.csUnicode, Attribute.CharSet);
				Assert.Equal("Grüße", Attribute.StringValue);

				wclIrDADevice[] Devices;
				Receiver.Discover(out Devices);
				// The DeviceName attribute of the Device class holds the name that Discover
				// reports for this machine.
				Assert.Equal(0, Receiver.QueryAttribute(Air.LocalAddress, "Device", "DeviceName", out Attribute));
				Assert.Equal(Devices[0].Name, Attribute.StringValue);

				// A missing class and a missing attribute in an existing class give different
				// errors.
				Assert.Equal(wclIrDAErrors.WCL_E_IRDA_ATTRIBUTE_CLASS_NOT_FOUND, Receiver.QueryAttribute(Air.LocalAddress, "NoClass", "Int", out Attribute));
				Assert.Equal(wclIrDAErrors.WCL_E_IRDA_ATTRIBUTE_NOT_FOUND, Receiver.QueryAttribute(Air.LocalAddress, "Class", "NoAttrib", out Attribute));
			}
			finally
			{
				Server.Close();
			}
		}

		[Fact]
		public void AddIasRecordRejectsInvalidArguments()
		{
			wclIrDAServer Server = new wclIrDAServer();
			Assert.Equal(0, Server.Listen());
			try
			{
				// The cases below reject empty names, a 64 character class name, a 256 character
				// attribute name, null values, a 1024 byte sequence and a 256 byte string.
				Assert.Equal(Errors.WCL_E_INVALID_ARGUMENT, Server.AddIasRecord("", "A", 1));
				Assert.Equal(Errors.WCL_E_INVALID_ARGUMENT, Server.AddIasRecord(new string('C', 64), "A", 1));
				Assert.Equal(Errors.WCL_E_INVALID_ARGUMENT, Server.AddIasRecord("C", "", 1));
				Assert.Equal(Errors.WCL_E_INVALID_ARGUMENT, Server.AddIasRecord("C", new string('A', 256), 1));
				Assert.Equal(Errors.WCL_E_INVALID_ARGUMENT, Server.AddIasRecord("C", "A", (byte[])null));
				Assert.Equal(Errors.WCL_E_INVALID_ARGUMENT, Server.AddIasRecord("C", "A", new byte[1024]));
				Assert.Equal(Errors.WCL_E_INVALID_ARGUMENT, Server.AddIasRecord("C", "A", wclIrDACharSet.csAscii, null));
				Assert.Equal(Errors.WCL_E_INVALID_ARGUMENT, Server.AddIasRecord("C", "A", wclIrDACharSet.csAscii, new byte[256]));
				// The largest values accepted: a 63 character class name, a 255 character
				// attribute name and a 1023 byte sequence.
				Assert.Equal(0, Server.AddIasRecord(new string('C', 63), new string('A', 255), new byte[1023]));
			}
			finally
			{
				Server.Close();
			}
		}

		[Fact]
		public void SubscribedReceiverTellsAdapterChanges()
		{
			wclIrDAReceiver Receiver = new wclIrDAReceiver();
			Receiver.MessageProcessing = wclMessageProcessingMethod.mpmPooling;
			List<bool> Changes = new List<bool>();
			// Changes is read without waiting, so each change event is expected to have run before
			// Unplug or Plug returns.
			Receiver.OnChange += delegate { Changes.Add(Receiver.Available); };

			// Unsubscribing before subscribing gives NOT_SUBSCRIBED, and a second Subscribe gives
			// ALREADY_SUBSCRIBED.
			Assert.Equal(wclIrDAErrors.WCL_E_IRDA_NOT_SUBSCRIBED, Receiver.Unsubscribe());
			Assert.Equal(0, Receiver.Subscribe());
			Assert.Equal(wclIrDAErrors.WCL_E_IRDA_ALREADY_SUBSCRIBED, Receiver.Subscribe());
			// MessageProcessing is locked while the receiver is subscribed.
			Assert.Throws<wclEIrDAReceiver>(delegate { Receiver.MessageProcessing = wclMessageProcessingMethod.Messages; });
			Assert.True(Receiver.Available);
			Air.Unplug();
			// Available follows the adapter at once.
			Assert.False(Receiver.Available);
			Air.Plug();
			Assert.Equal(new[] { false, true }, Changes);
			Assert.Equal(0, Receiver.Unsubscribe());

			// After Unsubscribe, unplugging and plugging the adapter raise no more changes.
			Air.Unplug();
			Air.Plug();
			Assert.Equal(2, Changes.Count);
		}

		[Fact]
		public void SubscriptionAndDiscoveringShareTheirReceiver()
		{
			wclIrDAReceiver Receiver = new wclIrDAReceiver();
			Receiver.MessageProcessing = wclMessageProcessingMethod.mpmPooling;
			int Changes = 0;
			List<uint> Found = new List<uint>();
			Receiver.OnChange += delegate { Changes++; };
			Receiver.OnDevicesFound += delegate (object Sender, wclIrDADevice Device) { lock (Found) Found.Add(Device.Address); };

			// Stopping discovering leaves the subscription working.
			Assert.Equal(0, Receiver.Subscribe());
			Assert.Equal(0, Receiver.StartLazyDiscovering());
			// Discovering is started and stopped, yet both adapter changes still arrive, so the
			// subscription outlives the stop.
			Assert.Equal(0, Receiver.StopLazyDiscovering());
			Air.Unplug();
			Air.Plug();
			Assert.Equal(2, Changes);

			// Unsubscribing leaves discovering working.
			Assert.Equal(0, Receiver.StartLazyDiscovering());
			// Still locked here, because the receiver is both discovering and subscribed.
			Assert.Throws<wclEIrDAReceiver>(delegate { Receiver.MessageProcessing = wclMessageProcessingMethod.Messages; });
			// After unsubscribing, discovering still reports a newly added device.
			Assert.Equal(0, Receiver.Unsubscribe());
			Air.AddDevice(Palm, "PALM", 0x84, 0x20, 0);
			try
			{
				Link.Until(delegate { lock (Found) return Found.Contains(Palm); });
			}
			finally
			{
				// Stops discovering before removing the device it reported.
				Receiver.StopLazyDiscovering();
				Air.RemoveDevice(Palm);
			}
		}
	}
}
