// STAND-IN: the parts of SetupAPI, User32 and kernel32 that the library calls. These machines
// are not Windows: SetupAPI lists this machine's infrared adapter from Air while it is present,
// User32 writes a message box's text to the console and hands device change notifications to
// the callbacks registered for them.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace wclCommon.Api.Win
{
	/// <summary>
	/// Stand-in for the Windows constants that the library uses.
	/// </summary>
	public static class Const
	{
		public const uint DIGCF_PRESENT = 0x00000002;
	}

	/// <summary>
	/// Stand-in for the common Windows values that the library uses.
	/// </summary>
	public static class Common
	{
		public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
	}

	/// <summary>
	/// Stand-in for the Windows I/O structures that the library uses.
	/// </summary>
	public static class Io
	{
		[StructLayout(LayoutKind.Sequential)]
		public struct OVERLAPPED
		{
			public IntPtr Internal;
			public IntPtr InternalHigh;
			public uint Offset;
			public uint OffsetHigh;
			public IntPtr hEvent;
		}
	}

	/// <summary>
	/// Stand-in for SetupAPI: device information sets of the infrared adapter.
	/// </summary>
	public static class Setup
	{
		[StructLayout(LayoutKind.Sequential)]
		public struct SP_DEVINFO_DATA
		{
			public uint cbSize;
			public Guid ClassGuid;
			public uint DevInst;
			public IntPtr Reserved;
		}

		private static readonly Dictionary<IntPtr, Guid[]> FSets = new Dictionary<IntPtr, Guid[]>();
		private static int FNextSet;

		public static IntPtr SetupDiGetClassDevs(Guid ClassGuid, string Enumerator, IntPtr hwndParent, uint Flags)
		{
			lock (Air.Lock)
			{
				Guid[] Devices = new Guid[0];
				if (ClassGuid == Air.AdapterClass && Air.Present)
					Devices = new Guid[] { Air.AdapterClass };

				IntPtr Handle = new IntPtr(++Setup.FNextSet);
				Setup.FSets.Add(Handle, Devices);
				return Handle;
			}
		}

		public static bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, uint MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData)
		{
			Guid[] Devices;
			lock (Air.Lock)
				Setup.FSets.TryGetValue(DeviceInfoSet, out Devices);

			return Devices != null && MemberIndex < Devices.Length;
		}

		public static bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet)
		{
			lock (Air.Lock)
				return Setup.FSets.Remove(DeviceInfoSet);
		}
	}

	/// <summary>
	/// Stand-in for User32: message boxes and device change notifications.
	/// </summary>
	public static class User32
	{
		private static readonly Dictionary<IntPtr, Action<Guid>> FRecipients = new Dictionary<IntPtr, Action<Guid>>();
		private static int FNextRecipient;

		/// <summary>
		/// Calls every registered recipient with the setup class of the device that came or went.
		/// </summary>
		internal static void DeviceChanged(Guid DeviceClass)
		{
			List<Action<Guid>> Recipients;
			lock (User32.FRecipients)
				Recipients = new List<Action<Guid>>(User32.FRecipients.Values);
			foreach (Action<Guid> Recipient in Recipients)
				Recipient(DeviceClass);
		}

		public static int MessageBox(IntPtr hWnd, string lpText, string lpCaption, uint uType)
		{
			Console.WriteLine(lpCaption + ": " + lpText);
			return 1; // IDOK
		}

		/// <summary>
		/// Registers a recipient of device change notifications. A window would get
		/// WM_DEVICECHANGE; here the recipient is called with the device's setup class.
		/// </summary>
		/// <returns>The notification handle.</returns>
		public static IntPtr RegisterDeviceNotification(Action<Guid> Recipient)
		{
			lock (User32.FRecipients)
			{
				IntPtr Handle = new IntPtr(++User32.FNextRecipient);
				User32.FRecipients.Add(Handle, Recipient);
				return Handle;
			}
		}

		public static bool UnregisterDeviceNotification(IntPtr Handle)
		{
			lock (User32.FRecipients)
				return User32.FRecipients.Remove(Handle);
		}
	}
}
