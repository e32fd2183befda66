// STAND-IN: the infrared adapter and the air around it. These machines have no infrared
// hardware, so this class models it in the process: this machine's adapter (present until a
// caller unplugs it), which is in range of itself, and the other devices that a caller puts in
// range. The Socket, Setup and User32 stand-ins answer from it.
using System;
using System.Collections.Generic;
using System.Text;

namespace wclCommon.Api.Win
{
	/// <summary>
	/// Stand-in for the infrared adapter and the devices in its range.
	/// </summary>
	public static class Air
	{
		internal const uint IAS_ATTRIB_NO_ATTRIB = 0x00;
		internal const uint IAS_ATTRIB_INT = 0x01;
		internal const uint IAS_ATTRIB_OCTETSEQ = 0x02;
		internal const uint IAS_ATTRIB_STR = 0x03;
		internal const uint IAS_ATTRIB_NO_CLASS = 0x10;

		/// <summary>
		/// An IAS attribute's value.
		/// </summary>
		internal sealed class IasValue
		{
			public uint Type;
			public int Integer;
			public byte[] Bytes;
			public byte CharSet;
			public object Owner;
		}

		/// <summary>
		/// A device in range: what discovery tells of it, and its IAS database.
		/// </summary>
		internal sealed class Device
		{
			public readonly uint Address;
			public readonly byte[] Name;
			public readonly byte Hints1;
			public readonly byte Hints2;
			public readonly byte CharSet;
			public readonly Dictionary<string, Dictionary<string, IasValue>> Ias;

			public Device(uint Address, string Name, byte Hints1, byte Hints2, byte CharSet)
			{
				// A device name takes at most the 22 bytes of the discovery name field.
				byte[] Bytes = (CharSet == 0xFF ? Encoding.Unicode : Encoding.Latin1).GetBytes(Name);
				if (Bytes.Length > 22)
					Array.Resize(ref Bytes, 22);

				this.Address = Address;
				this.Name = Bytes;
				this.Hints1 = Hints1;
				this.Hints2 = Hints2;
				this.CharSet = CharSet;
				this.Ias = new Dictionary<string, Dictionary<string, IasValue>>();
			}
		}

		/// <summary>
		/// The setup class of infrared adapters.
		/// </summary>
		public static readonly Guid AdapterClass = new Guid("{6BDD1FC5-810F-11D0-BEC7-08002BE2092F}");
		/// <summary>
		/// The address of this machine's infrared device.
		/// </summary>
		public const uint LocalAddress = 0x2A5C1E07;

		internal static readonly object Lock = new object();
		// This machine: a computer (hint byte 1, with the extension bit) that offers IrCOMM (hint byte 2).
		internal static readonly Device Local = new Device(LocalAddress, Environment.MachineName, 0x84, 0x04, 0);
		private static readonly List<Device> FRemote = new List<Device>();
		private static bool FPresent = true;

		private static void SetPresent(bool Present)
		{
			lock (Air.Lock)
			{
				if (Air.FPresent == Present)
					return;
				Air.FPresent = Present;
				Socket.AirChanged();
			}
			User32.DeviceChanged(Air.AdapterClass);
		}

		/// <summary>
		/// Puts a device in range, or replaces the one with the same address.
		/// </summary>
		/// <param name="Address">The device's address.</param>
		/// <param name="Name">The device's name.</param>
		/// <param name="Hints1">The first hint byte.</param>
		/// <param name="Hints2">The second hint byte.</param>
		/// <param name="CharSet">The name's character set: 0 ASCII, 1 to 9 ISO 8859-1 to 9, 0xFF Unicode.</param>
		public static void AddDevice(uint Address, string Name, byte Hints1, byte Hints2, byte CharSet)
		{
			lock (Air.Lock)
			{
				Air.FRemote.RemoveAll(delegate (Device D) { return D.Address == Address; });
				Air.FRemote.Add(new Device(Address, Name, Hints1, Hints2, CharSet));
				Socket.AirChanged();
			}
		}

		/// <summary>
		/// Takes a device that AddDevice put in range out of range.
		/// </summary>
		/// <param name="Address">The device's address.</param>
		public static void RemoveDevice(uint Address)
		{
			lock (Air.Lock)
			{
				Air.FRemote.RemoveAll(delegate (Device D) { return D.Address == Address; });
				Socket.AirChanged();
			}
		}

		/// <summary>
		/// Plugs this machine's adapter in.
		/// </summary>
		public static void Plug()
		{
			Air.SetPresent(true);
		}

		/// <summary>
		/// Unplugs this machine's adapter.
		/// </summary>
		public static void Unplug()
		{
			Air.SetPresent(false);
		}

		internal static bool Present
		{
			get { return Air.FPresent; }
		}

		/// <summary>
		/// The devices in range: none without the adapter, else this machine and the others.
		/// </summary>
		internal static List<Device> InRange()
		{
			List<Device> Result = new List<Device>();
			if (Air.FPresent)
			{
				Result.Add(Air.Local);
				Result.AddRange(Air.FRemote);
			}
			return Result;
		}

		/// <summary>
		/// The device in range with the address, or null.
		/// </summary>
		internal static Device Find(uint Address)
		{
			return Air.InRange().Find(delegate (Device D) { return D.Address == Address; });
		}

		/// <summary>
		/// Reads an attribute of a device's IAS database. Every device answers Device/DeviceName
		/// with its name.
		/// </summary>
		/// <returns>The attribute's type, IAS_ATTRIB_NO_CLASS or IAS_ATTRIB_NO_ATTRIB.</returns>
		internal static uint Query(Device Device, string ClassName, string AttribName, out IasValue Value)
		{
			Value = null;
			if (ClassName == "Device" && AttribName == "DeviceName")
			{
				Value = new IasValue();
				Value.Type = IAS_ATTRIB_STR;
				Value.Bytes = Device.Name;
				Value.CharSet = Device.CharSet;
				return Value.Type;
			}

			Dictionary<string, IasValue> Attribs;
			if (!Device.Ias.TryGetValue(ClassName, out Attribs))
				return IAS_ATTRIB_NO_CLASS;
			if (!Attribs.TryGetValue(AttribName, out Value))
				return IAS_ATTRIB_NO_ATTRIB;
			return Value.Type;
		}

		/// <summary>
		/// Stores an attribute in this machine's IAS database.
		/// </summary>
		internal static void SetIas(string ClassName, string AttribName, IasValue Value)
		{
			Dictionary<string, IasValue> Attribs;
			if (!Air.Local.Ias.TryGetValue(ClassName, out Attribs))
			{
				Attribs = new Dictionary<string, IasValue>();
				Air.Local.Ias.Add(ClassName, Attribs);
			}
			Attribs[AttribName] = Value;
		}

		/// <summary>
		/// Removes the attributes that a socket stored: they last as long as the socket.
		/// </summary>
		internal static void RemoveIas(object Owner)
		{
			foreach (string ClassName in new List<string>(Air.Local.Ias.Keys))
			{
				Dictionary<string, IasValue> Attribs = Air.Local.Ias[ClassName];
				foreach (string AttribName in new List<string>(Attribs.Keys))
				{
					if (Attribs[AttribName].Owner == Owner)
						Attribs.Remove(AttribName);
				}
				if (Attribs.Count == 0)
					Air.Local.Ias.Remove(ClassName);
			}
		}
	}
}
