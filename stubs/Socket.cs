// STAND-IN: Windows Sockets with its infrared provider (AF_IRDA). These machines have no
// infrared stack, so the calls are answered in managed code inside the process, over the air
// that Air models: sockets of one process reach each other through this machine's adapter.
// The numbers are Winsock's own; an error is set with Marshal.SetLastPInvokeError as the last
// step before a call returns, where Marshal.GetLastWin32Error reads it.
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace wclCommon.Api.Win
{
	/// <summary>
	/// Stand-in for Windows Sockets.
	/// </summary>
	public static class Socket
	{
		public const int SOCKET_ERROR = -1;
		public const int SOL_SOCKET = 0xFFFF;
		public const int SO_REUSEADDR = 0x0004;
		public const int SO_SNDBUF = 0x1001;
		public const int SO_RCVBUF = 0x1002;

		public const int FD_READ = 0x01;
		public const int FD_WRITE = 0x02;
		public const int FD_ACCEPT = 0x08;
		public const int FD_CONNECT = 0x10;
		public const int FD_CLOSE = 0x20;
		public const int FD_READ_BIT = 0;
		public const int FD_WRITE_BIT = 1;
		public const int FD_MAX_EVENTS = 10;

		public const int WSA_IO_PENDING = 997;
		public const int WSAEACCES = 10013;
		public const int WSAEFAULT = 10014;
		public const int WSAEINVAL = 10022;
		public const int WSAEMFILE = 10024;
		public const int WSAEWOULDBLOCK = 10035;
		public const int WSAEINPROGRESS = 10036;
		public const int WSAENOTSOCK = 10038;
		public const int WSAEPROTOTYPE = 10041;
		public const int WSAENOPROTOOPT = 10042;
		public const int WSAEPROTONOSUPPORT = 10043;
		public const int WSAESOCKTNOSUPPORT = 10044;
		public const int WSAEAFNOSUPPORT = 10047;
		public const int WSAEADDRINUSE = 10048;
		public const int WSAEADDRNOTAVAIL = 10049;
		public const int WSAENETDOWN = 10050;
		public const int WSAECONNABORTED = 10053;
		public const int WSAENOBUFS = 10055;
		public const int WSAEISCONN = 10056;
		public const int WSAENOTCONN = 10057;
		public const int WSAETIMEDOUT = 10060;
		public const int WSAECONNREFUSED = 10061;
		public const int WSAEHOSTDOWN = 10064;
		public const int WSAEPROCLIM = 10067;
		public const int WSASYSNOTREADY = 10091;
		public const int WSAVERNOTSUPPORTED = 10092;
		public const int WSANOTINITIALISED = 10093;
		public const int WSAEINVALIDPROCTABLE = 10104;
		public const int WSAEINVALIDPROVIDER = 10105;
		public const int WSAEPROVIDERFAILEDINIT = 10106;

		public static readonly IntPtr INVALID_SOCKET = new IntPtr(-1);

		// The infrared provider's numbers (af_irda.h) and the sizes of its structures.
		private const int IRDA_FAMILY = 26;
		private const int IRDA_SOCK_STREAM = 1;
		private const int IRLMP_LEVEL = 255;
		private const int IRLMP_OPT_ENUMDEVICES = 0x10;
		private const int IRLMP_OPT_IAS_SET = 0x11;
		private const int IRLMP_OPT_IAS_QUERY = 0x12;
		private const int IRLMP_OPT_IRLPT_MODE = 0x15;
		private const int IRLMP_OPT_9WIRE_MODE = 0x16;
		private const uint IOCTL_LAZY_DISCOVERY = 0x4004747F;
		private const int SOCKADDR_SIZE = 31; // family, 4-byte device ID, 25-byte service name
		private const int DEVICE_INFO_SIZE = 29; // 4-byte device ID, 22-byte name, 2 hint bytes, charset
		private const int IAS_QUERY_SIZE = 1356;
		private const int IAS_SET_SIZE = 1350;

		public struct WSADATA
		{
			public ushort wVersion;
			public ushort wHighVersion;
		}

		public struct WSANETWORKEVENTS
		{
			public int lNetworkEvents;
			public int[] iErrorCode;
		}

		public delegate void WSAOVERLAPPED_COMPLETION_ROUTINE(uint dwError, uint cbTransferred, IntPtr lpOverlapped, uint dwFlags);

		/// <summary>
		/// A socket: its connection, the data that reached it, its event selection and its pending
		/// lazy discovery.
		/// </summary>
		private sealed class Sock
		{
			public string Service;
			public bool Listening;
			public readonly Queue<Sock> Backlog = new Queue<Sock>();
			public bool Connected;
			public Sock Peer;
			public uint PeerAddress;
			public bool PeerClosed;
			public readonly List<byte> Data = new List<byte>();
			public int ReadBuffer = 8192;
			public int WriteBuffer = 8192;
			public IntPtr Event;
			public int Mask;
			public int Events;
			public readonly int[] Errors = new int[FD_MAX_EVENTS];
			public bool LazyPending;
			public IntPtr LazyEvent;
			public IntPtr LazyBuffer;
			public int LazyLength;
			public string LazySeen;
		}

		private static readonly Dictionary<IntPtr, Sock> FSockets = new Dictionary<IntPtr, Sock>();
		private static int FNextSocket = 0x100;
		private static int FStarted;

		private static int Fail(int Error)
		{
			Marshal.SetLastPInvokeError(Error);
			return SOCKET_ERROR;
		}

		private static Sock Find(IntPtr s)
		{
			Sock S;
			Socket.FSockets.TryGetValue(s, out S);
			return S;
		}

		/// <summary>
		/// Sets or resets an event that the caller knows only by its handle.
		/// </summary>
		private static void Signal(IntPtr Handle, bool Signalled)
		{
			using (EventWaitHandle Event = new EventWaitHandle(false, EventResetMode.ManualReset))
			{
				Event.SafeWaitHandle.Dispose();
				Event.SafeWaitHandle = new SafeWaitHandle(Handle, false);
				if (Signalled)
					Event.Set();
				else
					Event.Reset();
			}
		}

		/// <summary>
		/// Records a network event on a socket that selected it, and sets the socket's event.
		/// </summary>
		private static void Record(Sock S, int NetworkEvent, int Error)
		{
			if ((S.Mask & NetworkEvent) == 0)
				return;
			S.Events |= NetworkEvent;
			S.Errors[BitOperations.Log2((uint)NetworkEvent)] = Error;
			Socket.Signal(S.Event, true);
		}

		private static string ReadString(IntPtr p, int Offset, int Size)
		{
			byte[] Bytes = new byte[Size];
			Marshal.Copy(p + Offset, Bytes, 0, Size);
			int Len = Array.IndexOf(Bytes, (byte)0);
			return Encoding.ASCII.GetString(Bytes, 0, Len < 0 ? Size : Len);
		}

		private static void WriteBytes(IntPtr p, int Offset, byte[] Bytes, int Size)
		{
			byte[] Field = new byte[Size];
			Array.Copy(Bytes, Field, Math.Min(Bytes.Length, Size));
			Marshal.Copy(Field, 0, p + Offset, Size);
		}

		/// <summary>
		/// Writes a DEVICELIST: the count, then each device's ID, name, hint bytes and charset.
		/// </summary>
		private static int WriteDevices(IntPtr p, int Size, List<Air.Device> Devices)
		{
			int Count = Math.Min(Devices.Count, (Size - 4) / DEVICE_INFO_SIZE);
			Marshal.WriteInt32(p, Count);
			for (int i = 0; i < Count; i++)
			{
				Air.Device D = Devices[i];
				IntPtr Info = p + 4 + i * DEVICE_INFO_SIZE;
				Marshal.WriteInt32(Info, (int)D.Address);
				Socket.WriteBytes(Info, 4, D.Name, 22);
				Marshal.WriteByte(Info, 26, D.Hints1);
				Marshal.WriteByte(Info, 27, D.Hints2);
				Marshal.WriteByte(Info, 28, D.CharSet);
			}
			return 4 + Count * DEVICE_INFO_SIZE;
		}

		/// <summary>
		/// Completes a pending lazy discovery when the devices in range differ from what the
		/// socket last got.
		/// </summary>
		private static bool CompleteLazy(Sock S)
		{
			List<Air.Device> Devices = Air.InRange();
			StringBuilder Seen = new StringBuilder();
			foreach (Air.Device D in Devices)
				Seen.Append(D.Address).Append(',');
			if (Seen.ToString() == S.LazySeen)
				return false;

			Socket.WriteDevices(S.LazyBuffer, S.LazyLength, Devices);
			S.LazySeen = Seen.ToString();
			S.LazyPending = false;
			Socket.Signal(S.LazyEvent, true);
			return true;
		}

		/// <summary>
		/// Called by Air, under its lock, when the devices in range change.
		/// </summary>
		internal static void AirChanged()
		{
			foreach (Sock S in Socket.FSockets.Values)
			{
				if (S.LazyPending)
					Socket.CompleteLazy(S);
			}
		}

		private static void Drop(Sock S)
		{
			if (S.Peer != null && !S.PeerClosed)
			{
				S.Peer.PeerClosed = true;
				Socket.Record(S.Peer, FD_CLOSE, 0);
			}
			S.Connected = false;
			while (S.Backlog.Count > 0)
				Socket.Drop(S.Backlog.Dequeue());
			Air.RemoveIas(S);
		}

		public static int WSAStartup(ushort wVersionRequested, ref WSADATA lpWSAData)
		{
			if ((wVersionRequested & 0xFF) == 0)
				return WSAVERNOTSUPPORTED;

			lock (Air.Lock)
				Socket.FStarted++;
			return 0;
		}

		public static int WSACleanup()
		{
			lock (Air.Lock)
			{
				if (Socket.FStarted == 0)
					return Socket.Fail(WSANOTINITIALISED);
				Socket.FStarted--;
			}
			return 0;
		}

		public static IntPtr socket(int af, int type, int protocol)
		{
			lock (Air.Lock)
			{
				int Error = 0;
				if (Socket.FStarted == 0)
					Error = WSANOTINITIALISED;
				else if (af != IRDA_FAMILY || !Air.Present)
					Error = WSAEAFNOSUPPORT;
				else if (type != IRDA_SOCK_STREAM)
					Error = WSAESOCKTNOSUPPORT;
				if (Error == 0)
				{
					IntPtr Handle = new IntPtr(++Socket.FNextSocket);
					Socket.FSockets.Add(Handle, new Sock());
					return Handle;
				}
				Marshal.SetLastPInvokeError(Error);
				return INVALID_SOCKET;
			}
		}

		public static IntPtr WSASocket(int af, int type, int protocol, IntPtr lpProtocolInfo, uint g, uint dwFlags)
		{
			return Socket.socket(af, type, protocol);
		}

		public static int closesocket(IntPtr s)
		{
			lock (Air.Lock)
			{
				Sock S = Socket.Find(s);
				if (S == null)
					return Socket.Fail(WSAENOTSOCK);
				Socket.FSockets.Remove(s);
				Socket.Drop(S);
			}
			return 0;
		}

		public static int bind(IntPtr s, IntPtr name, int namelen)
		{
			lock (Air.Lock)
			{
				Sock S = Socket.Find(s);
				if (S == null)
					return Socket.Fail(WSAENOTSOCK);
				if (namelen < SOCKADDR_SIZE)
					return Socket.Fail(WSAEFAULT);

				string Service = Socket.ReadString(name, 6, 25);
				foreach (Sock Other in Socket.FSockets.Values)
				{
					if (Other.Service == Service)
						return Socket.Fail(WSAEADDRINUSE);
				}
				S.Service = Service;
			}
			return 0;
		}

		public static int listen(IntPtr s, int backlog)
		{
			lock (Air.Lock)
			{
				Sock S = Socket.Find(s);
				if (S == null)
					return Socket.Fail(WSAENOTSOCK);
				if (S.Service == null)
					return Socket.Fail(WSAEINVAL);
				S.Listening = true;
			}
			return 0;
		}

		public static IntPtr accept(IntPtr s, IntPtr addr, IntPtr addrlen)
		{
			lock (Air.Lock)
			{
				Sock S = Socket.Find(s);
				int Error = 0;
				if (S == null)
					Error = WSAENOTSOCK;
				else if (!S.Listening)
					Error = WSAEINVAL;
				else if (S.Backlog.Count == 0)
					Error = WSAEWOULDBLOCK;
				if (Error == 0)
				{
					IntPtr Handle = new IntPtr(++Socket.FNextSocket);
					Socket.FSockets.Add(Handle, S.Backlog.Dequeue());
					if (S.Backlog.Count > 0)
						Socket.Record(S, FD_ACCEPT, 0);
					return Handle;
				}
				Marshal.SetLastPInvokeError(Error);
				return INVALID_SOCKET;
			}
		}

		/// <summary>
		/// Connects to a service on a device in range. A socket that selected network events gets
		/// the answer as FD_CONNECT.
		/// </summary>
		public static int connect(IntPtr s, IntPtr name, int namelen)
		{
			lock (Air.Lock)
			{
				Sock S = Socket.Find(s);
				if (S == null)
					return Socket.Fail(WSAENOTSOCK);
				if (namelen < SOCKADDR_SIZE)
					return Socket.Fail(WSAEFAULT);
				if (S.Connected)
					return Socket.Fail(WSAEISCONN);

				uint Address = (uint)Marshal.ReadInt32(name, 2);
				string Service = Socket.ReadString(name, 6, 25);
				Air.Device Device = Air.Find(Address);
				Sock Listener = null;
				foreach (Sock L in Socket.FSockets.Values)
				{
					// Only this machine's device has listeners.
					if (Device == Air.Local && L.Listening && L.Service == Service)
						Listener = L;
				}

				int Error = 0;
				if (Device == null)
					Error = WSAEADDRNOTAVAIL;
				else if (Listener == null)
					Error = WSAEHOSTDOWN;
				else
				{
					Sock Accepted = new Sock();
					Accepted.Connected = true;
					Accepted.Peer = S;
					Accepted.PeerAddress = Air.LocalAddress;
					S.Connected = true;
					S.Peer = Accepted;
					S.PeerAddress = Address;
					Listener.Backlog.Enqueue(Accepted);
					Socket.Record(Listener, FD_ACCEPT, 0);
				}

				if (S.Mask != 0)
				{
					Socket.Record(S, FD_CONNECT, Error);
					if (Error == 0)
						Socket.Record(S, FD_WRITE, 0);
					Error = WSAEWOULDBLOCK;
				}
				if (Error != 0)
					return Socket.Fail(Error);
			}
			return 0;
		}

		public static int send(IntPtr s, byte[] buf, int len, int flags)
		{
			lock (Air.Lock)
			{
				Sock S = Socket.Find(s);
				if (S == null)
					return Socket.Fail(WSAENOTSOCK);
				if (!S.Connected)
					return Socket.Fail(WSAENOTCONN);
				if (S.PeerClosed)
					return Socket.Fail(WSAECONNABORTED);

				S.Peer.Data.AddRange(new ArraySegment<byte>(buf, 0, len));
				Socket.Record(S.Peer, FD_READ, 0);
			}
			return len;
		}

		public static int recv(IntPtr s, IntPtr buf, int len, int flags)
		{
			lock (Air.Lock)
			{
				Sock S = Socket.Find(s);
				if (S == null)
					return Socket.Fail(WSAENOTSOCK);
				if (!S.Connected)
					return Socket.Fail(WSAENOTCONN);
				if (S.Data.Count == 0)
				{
					if (S.PeerClosed)
						return 0;
					return Socket.Fail(WSAEWOULDBLOCK);
				}

				int Count = Math.Min(len, S.Data.Count);
				Marshal.Copy(S.Data.GetRange(0, Count).ToArray(), 0, buf, Count);
				S.Data.RemoveRange(0, Count);
				if (S.Data.Count > 0)
					Socket.Record(S, FD_READ, 0);
				return Count;
			}
		}

		public static int getpeername(IntPtr s, IntPtr name, ref int namelen)
		{
			lock (Air.Lock)
			{
				Sock S = Socket.Find(s);
				if (S == null)
					return Socket.Fail(WSAENOTSOCK);
				if (!S.Connected)
					return Socket.Fail(WSAENOTCONN);
				if (namelen < SOCKADDR_SIZE)
					return Socket.Fail(WSAEFAULT);

				Marshal.WriteInt16(name, 0, IRDA_FAMILY);
				Marshal.WriteInt32(name, 2, (int)S.PeerAddress);
				namelen = SOCKADDR_SIZE;
			}
			return 0;
		}

		public static int getsockopt(IntPtr s, int level, int optname, IntPtr optval, ref int optlen)
		{
			lock (Air.Lock)
			{
				Sock S = Socket.Find(s);
				if (S == null)
					return Socket.Fail(WSAENOTSOCK);

				if (level == SOL_SOCKET && (optname == SO_RCVBUF || optname == SO_SNDBUF))
				{
					if (optlen < 4)
						return Socket.Fail(WSAEFAULT);
					Marshal.WriteInt32(optval, optname == SO_RCVBUF ? S.ReadBuffer : S.WriteBuffer);
					optlen = 4;
					return 0;
				}

				if (level == IRLMP_LEVEL && optname == IRLMP_OPT_ENUMDEVICES)
				{
					if (optlen < 4)
						return Socket.Fail(WSAEFAULT);
					optlen = Socket.WriteDevices(optval, optlen, Air.InRange());
					return 0;
				}

				if (level != IRLMP_LEVEL || optname != IRLMP_OPT_IAS_QUERY)
					return Socket.Fail(WSAENOPROTOOPT);
				if (optlen < IAS_QUERY_SIZE)
					return Socket.Fail(WSAEFAULT);

				// IAS_QUERY: device ID, class name, attribute name, then the answer: its type at
				// 324 and the value at 328 (an integer; or a length, then the octets at 332; or
				// a length, the charset at 332 and the text at 336).
				uint Address = (uint)Marshal.ReadInt32(optval, 0);
				Air.Device Device = Air.Find(Address);
				if (Device == null)
					return Socket.Fail(WSAEADDRNOTAVAIL);

				Air.IasValue Value;
				uint Type = Air.Query(Device, Socket.ReadString(optval, 4, 64), Socket.ReadString(optval, 68, 256), out Value);
				Marshal.WriteInt32(optval, 324, (int)Type);
				Marshal.WriteInt32(optval, 328, 0);
				if (Type == Air.IAS_ATTRIB_INT)
					Marshal.WriteInt32(optval, 328, Value.Integer);
				else if (Type == Air.IAS_ATTRIB_OCTETSEQ)
				{
					Marshal.WriteInt32(optval, 328, Value.Bytes.Length);
					Socket.WriteBytes(optval, 332, Value.Bytes, Value.Bytes.Length);
				}
				else if (Type == Air.IAS_ATTRIB_STR)
				{
					Marshal.WriteInt32(optval, 328, Value.Bytes.Length);
					Marshal.WriteInt32(optval, 332, Value.CharSet);
					Socket.WriteBytes(optval, 336, Value.Bytes, Value.Bytes.Length);
				}
			}
			return 0;
		}

		public static int setsockopt(IntPtr s, int level, int optname, IntPtr optval, int optlen)
		{
			lock (Air.Lock)
			{
				Sock S = Socket.Find(s);
				if (S == null)
					return Socket.Fail(WSAENOTSOCK);

				if (level == SOL_SOCKET && (optname == SO_RCVBUF || optname == SO_SNDBUF))
				{
					if (optlen < 4)
						return Socket.Fail(WSAEFAULT);
					if (optname == SO_RCVBUF)
						S.ReadBuffer = Marshal.ReadInt32(optval);
					else
						S.WriteBuffer = Marshal.ReadInt32(optval);
					return 0;
				}

				if ((level == SOL_SOCKET && optname == SO_REUSEADDR) || (level == IRLMP_LEVEL &&
					(optname == IRLMP_OPT_IRLPT_MODE || optname == IRLMP_OPT_9WIRE_MODE)))
					return 0;

				if (level != IRLMP_LEVEL || optname != IRLMP_OPT_IAS_SET)
					return Socket.Fail(WSAENOPROTOOPT);
				if (optlen < IAS_SET_SIZE)
					return Socket.Fail(WSAEFAULT);

				// IAS_SET: class name, attribute name, the type at 320, then the value at 324: an
				// integer; or a 2-byte length and the octets at 326; or a 1-byte length, the
				// charset and the text at 326.
				Air.IasValue Value = new Air.IasValue();
				Value.Owner = S;
				Value.Type = (uint)Marshal.ReadInt32(optval, 320);
				int Len;
				if (Value.Type == Air.IAS_ATTRIB_INT)
					Value.Integer = Marshal.ReadInt32(optval, 324);
				else if (Value.Type == Air.IAS_ATTRIB_OCTETSEQ || Value.Type == Air.IAS_ATTRIB_STR)
				{
					Len = Value.Type == Air.IAS_ATTRIB_STR ? Marshal.ReadByte(optval, 324) : (ushort)Marshal.ReadInt16(optval, 324);
					if (Len > 1024)
						return Socket.Fail(WSAEINVAL);
					Value.CharSet = Value.Type == Air.IAS_ATTRIB_STR ? Marshal.ReadByte(optval, 325) : (byte)0;
					Value.Bytes = new byte[Len];
					Marshal.Copy(optval + 326, Value.Bytes, 0, Len);
				}
				else
					return Socket.Fail(WSAEINVAL);

				Air.SetIas(Socket.ReadString(optval, 0, 64), Socket.ReadString(optval, 64, 256), Value);
			}
			return 0;
		}

		/// <summary>
		/// Selects the network events that set the event; those that already hold are recorded
		/// at once.
		/// </summary>
		public static int WSAEventSelect(IntPtr s, IntPtr hEventObject, int lNetworkEvents)
		{
			lock (Air.Lock)
			{
				Sock S = Socket.Find(s);
				if (S == null)
					return Socket.Fail(WSAENOTSOCK);

				S.Event = hEventObject;
				S.Mask = lNetworkEvents;
				S.Events = 0;
				if (S.Data.Count > 0)
					Socket.Record(S, FD_READ, 0);
				if (S.Connected && !S.PeerClosed)
					Socket.Record(S, FD_WRITE, 0);
				if (S.PeerClosed)
					Socket.Record(S, FD_CLOSE, 0);
				if (S.Backlog.Count > 0)
					Socket.Record(S, FD_ACCEPT, 0);
			}
			return 0;
		}

		/// <summary>
		/// Hands the recorded network events over, clears them and resets the event.
		/// </summary>
		public static int WSAEnumNetworkEvents(IntPtr s, IntPtr hEventObject, ref WSANETWORKEVENTS lpNetworkEvents)
		{
			lock (Air.Lock)
			{
				Sock S = Socket.Find(s);
				if (S == null)
					return Socket.Fail(WSAENOTSOCK);

				lpNetworkEvents.lNetworkEvents = S.Events;
				lpNetworkEvents.iErrorCode = (int[])S.Errors.Clone();
				S.Events = 0;
				Array.Clear(S.Errors);
				if (hEventObject != IntPtr.Zero)
					Socket.Signal(hEventObject, false);
			}
			return 0;
		}

		/// <summary>
		/// Lazy discovery: resets the OVERLAPPED's event and completes (fills the device list and
		/// sets the event) once the devices in range differ from what this socket last got; until
		/// then the request is pending.
		/// </summary>
		public static int WSAIoctl(IntPtr s, uint dwIoControlCode, IntPtr lpvInBuffer, uint cbInBuffer, IntPtr lpvOutBuffer,
			uint cbOutBuffer, ref uint lpcbBytesReturned, IntPtr lpOverlapped, WSAOVERLAPPED_COMPLETION_ROUTINE lpCompletionRoutine)
		{
			lock (Air.Lock)
			{
				Sock S = Socket.Find(s);
				if (S == null)
					return Socket.Fail(WSAENOTSOCK);
				if (dwIoControlCode != IOCTL_LAZY_DISCOVERY || lpOverlapped == IntPtr.Zero)
					return Socket.Fail(WSAEINVAL);

				S.LazyEvent = Marshal.PtrToStructure<Io.OVERLAPPED>(lpOverlapped).hEvent;
				S.LazyBuffer = lpvOutBuffer;
				S.LazyLength = (int)cbOutBuffer;
				S.LazyPending = true;
				Socket.Signal(S.LazyEvent, false);
				if (!Socket.CompleteLazy(S))
					return Socket.Fail(WSA_IO_PENDING);
			}
			return 0;
		}
	}
}
