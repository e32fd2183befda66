/*
 * Collects the Winsock IrDA constants and the fixed-layout structures that the IrDA code marshals
 * to and from unmanaged memory for socket options and addresses, together with three helpers. The
 * server client connection fills SOCKADDR_IRDA for getpeername and IAS_QUERY for an
 * IRLMP_IAS_QUERY getsockopt, converting 4-byte device IDs to and from a uint with BitConverter.
 * IsIrDAAvailable asks SetupAPI for a present device of the IrDA class. Init shows a notice on the
 * console or in a message box. IrDADecodeWSAError turns Winsock error numbers into the library's
 * IrDA error codes.
 */
using System;
using System.Runtime.InteropServices;
using wclCommon.Api.Win;

namespace wclIrDA.Api
{
	internal static class IrDA
	{
		public static readonly Guid IRDA_GUID = new Guid("{6BDD1FC5-810F-11D0-BEC7-08002BE2092F}"); //!< IRDA GUID class.
		public const ushort AF_IRDA = 26; //!< Socket options
		public const ushort PF_IRDA = 26; //!< Socket options
		public const int IRDA_PROTO_SOCK_STREAM = 1; //!< Socket's protocol.
		public const int SOL_IRLMP = 255; //!< SocketOptions.
		public const int IRLMP_ENUMDEVICES = 0x00000010;
		public const int IRLMP_IAS_SET = 0x00000011;
		public const int IRLMP_IAS_QUERY = 0x00000012;
		public const int IRLMP_SEND_PDU_LEN = 0x00000013;
		public const int IRLMP_EXCLUSIVE_MODE = 0x00000014;
		public const int IRLMP_IRLPT_MODE = 0x00000015;
		public const int IRLMP_9WIRE_MODE = 0x00000016;
		public const uint SIO_LAZY_DISCOVERY = 0x4004747F;
		public const int IAS_ATTRIB_NO_CLASS = 0x10;
		public const int IAS_ATTRIB_NO_ATTRIB = 0x00;
		public const int IAS_ATTRIB_INT = 0x01;
		public const int IAS_ATTRIB_OCTETSEQ = 0x02;
		public const int IAS_ATTRIB_STR = 0x03;
		public const ushort IAS_MAX_USER_STRING = 256;			// Maximum length of the user-defined Unicode character string
		public const ushort IAS_MAX_OCTET_STRING = 1024;			// Maximum length of the user-defined octet string
		public const byte IAS_MAX_CLASSNAME = 64;				// Maximum size of an IAS class name
		public const ushort IAS_MAX_ATTRIBNAME = 256;			// Maximum size of an IAS attribute name

		// Hint byte 1
		public const byte LM_HB_Extension = 0x80;
		/// <summary>
		/// These hint byte 1 bits (0x01 to 0x40) have the same values as wclIrDAHint ihPnp through
		/// ihLan, and LM_HB_Extension (0x80) has no counterpart there. Hint byte 2 values shifted
		/// left by 7 give the remaining wclIrDAHint values: LM_HB2_Telephony 0x01 &lt;&lt; 7 = 0x80
		/// = ihTelephony, and LM_HB2_OBEX 0x20 &lt;&lt; 7 = 0x1000 = ihObex.
		/// </summary>
		public const byte LM_HB1_PnP = 0x01;
		public const byte LM_HB1_PDA_Palmtop = 0x02;
		public const byte LM_HB1_Computer = 0x04;
		public const byte LM_HB1_Printer = 0x08;
		public const byte LM_HB1_Modem = 0x10;
		public const byte LM_HB1_Fax = 0x20;
		public const byte LM_HB1_LANAccess = 0x40;

		// Hint byte 2
		public const byte LM_HB2_Telephony = 0x01;
		public const byte LM_HB2_FileServer = 0x02;
		public const byte LM_HB2_COMM = 0x04;
		public const byte LM_HB2_Message = 0x08;
		public const byte LM_HB2_HTTP = 0x10;
		public const byte LM_HB2_OBEX = 0x20;


		// Char Sets
		public const byte LmCharSetASCII = 0;
		public const byte LmCharSetISO_8859_1 = 1;
		public const byte LmCharSetISO_8859_2 = 2;
		public const byte LmCharSetISO_8859_3 = 3;
		public const byte LmCharSetISO_8859_4 = 4;
		public const byte LmCharSetISO_8859_5 = 5;
		public const byte LmCharSetISO_8859_6 = 6;
		public const byte LmCharSetISO_8859_7 = 7;
		public const byte LmCharSetISO_8859_8 = 8;
		public const byte LmCharSetISO_8859_9 = 9;
		/// <summary>
		/// Values 0 to 9 above equal the matching wclIrDACharSet members, but this one differs from
		/// csUnicode (10). ResolveClientName compares the first byte of a string result with 0xFF
		/// to choose UTF-16 over ASCII decoding.
		/// </summary>
		public const byte LmCharSetUNICODE = 0xFF;

		/// <summary>
		/// Fixes the length of DEVICELIST.Device, so the marshaller always sizes the array to 50
		/// entries whatever numDevice holds.
		/// </summary>
		public const byte WCL_IRDA_DEVICE_LIST_LEN = 50;

		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		public struct DEVICELIST
		{
			[MarshalAs(UnmanagedType.U4)]
			public uint numDevice;  // number of devices in list
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = WCL_IRDA_DEVICE_LIST_LEN)]
			public IRDA_DEVICE_INFO[] Device;  // device list entries
		}

		/// <summary>
		/// Each entry marshals to 4 + 22 + 1 + 1 + 1 = 29 bytes. The server connection turns this
		/// kind of 4-byte ID into a uint with BitConverter, so the byte order follows the machine's
		/// endianness.
		/// </summary>
		public struct IRDA_DEVICE_INFO
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4,ArraySubType =UnmanagedType.U1)]
			public byte[] irdaDeviceID;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 22,ArraySubType =UnmanagedType.U1)]
			public byte[] irdaDeviceName;
			[MarshalAs(UnmanagedType.U1)]
			public byte irdaDeviceHints1;
			[MarshalAs(UnmanagedType.U1)]
			public byte irdaDeviceHints2;
			[MarshalAs(UnmanagedType.U1)]
			public byte irdaCharSet;
		}

		/// <summary>
		/// The names are marshalled as fixed ANSI buffers of 64 and 256 bytes, the default CharSet
		/// for structures, so longer names are cut off. After the query, a string result is read
		/// from OctetSeq: its first byte is the charset, and the text starts at offset 4 and runs
		/// for Len bytes.
		/// </summary>
		public struct IAS_QUERY
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.U1)]
			public byte[] irdaDeviceID;       // device to query
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = IAS_MAX_CLASSNAME)]
			public string irdaClassName;      // name of class to query
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = IAS_MAX_ATTRIBNAME)]
			public string irdaAttribName;     // name of attribute to query
			[MarshalAs(UnmanagedType.U4)]
			public uint irdaAttribType;      // type returned

			[MarshalAs(UnmanagedType.U4)]
			public uint Len;        // length of data in OctetSeq or UsrStr
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = IAS_MAX_OCTET_STRING, ArraySubType = UnmanagedType.U1)]
			public byte[] OctetSeq;  // octet-sequence data, When no value is returned, Len = 0.
		}

		/// <summary>
		/// The four set variants share the same class name, attribute name and type fields. Each
		/// follows them with 1026 payload bytes: 1 + 1 + 1024 here, 4 + 1022 for the integer, 2 +
		/// 1024 for the sequence, and 1 + 1 + 256 + 768 for the string.
		/// </summary>
		public struct IAS_SET
		{
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = IAS_MAX_CLASSNAME)]
			public string irdaClassName;      // class name to set
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = IAS_MAX_ATTRIBNAME)]
			public string irdaAttribName;     // attribute name to set
			[MarshalAs(UnmanagedType.U4)]
			public uint irdaAttribType;      // type of attribute

			[MarshalAs(UnmanagedType.U1)]
			public byte Len; 
			[MarshalAs(UnmanagedType.U1)]
			public byte charSet;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = IAS_MAX_OCTET_STRING, ArraySubType = UnmanagedType.U1)]
			public byte[] OctetSeq;  // octet-sequence data
		}

		public struct IAS_SET_INT 
		{
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = IAS_MAX_CLASSNAME)]
			public string irdaClassName;      // class name to set
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = IAS_MAX_ATTRIBNAME)]
			public string irdaAttribName;     // attribute name to set
			[MarshalAs(UnmanagedType.U4)]
			public uint irdaAttribType;      // type of attribute

			[MarshalAs(UnmanagedType.I4)]
			public int Value;   // 32 bit integer
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = IAS_MAX_OCTET_STRING-2,ArraySubType = UnmanagedType.U1)]
			public byte[] Dummy;
		}

		public struct IAS_SET_SEQUENCE
		{
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = IAS_MAX_CLASSNAME)]
			public string irdaClassName;      // class name to set
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = IAS_MAX_ATTRIBNAME)]
			public string irdaAttribName;     // attribute name to set
			[MarshalAs(UnmanagedType.U4)]
			public uint irdaAttribType;      // type of attribute

			[MarshalAs(UnmanagedType.U2)]
			public ushort Len;				// length of SeqOct data
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = IAS_MAX_OCTET_STRING, ArraySubType = UnmanagedType.U1)]
			public byte[] OctetSeq;  // octet-sequence data
		}

		public struct IAS_SET_STRING 
		{
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = IAS_MAX_CLASSNAME)]
			public string irdaClassName;      // class name to set
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = IAS_MAX_ATTRIBNAME)]
			public string irdaAttribName;     // attribute name to set
			[MarshalAs(UnmanagedType.U4)]
			public uint irdaAttribType;      // type of attribute

			[MarshalAs(UnmanagedType.U1)]
			public byte Len; 
			[MarshalAs(UnmanagedType.U1)]
			public byte charSet;	// char set
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = IAS_MAX_USER_STRING, ArraySubType = UnmanagedType.U1)]
			public byte[] UsrStr;  // user string or Unicode character string
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = IAS_MAX_OCTET_STRING - IAS_MAX_USER_STRING, ArraySubType = UnmanagedType.U1)]
			public byte[] Dummy;  // dummy space
		}

		/// <summary>
		/// The service name is a 25-character ANSI buffer, so longer names are truncated. HalAccept
		/// sets irdaAddressFamily to AF_IRDA before calling getpeername and afterwards reads only
		/// irdaDeviceID.
		/// </summary>
		public struct SOCKADDR_IRDA
		{
			[MarshalAs(UnmanagedType.U2)]
			public ushort irdaAddressFamily;            // Address family - AF_IRDA
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.U1)]
			public byte[] irdaDeviceID;     // Device ID of remote device
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 25)]
			public string irdaServiceName;   // Service name of remote service, 25 bytes long
		}

		/// <summary>
		/// On Windows IoT the notice goes to the console, and the call blocks in ReadLine until a
		/// line is entered. Elsewhere it shows a modal message box with no owner window, which also
		/// blocks until it is dismissed.
		/// </summary>
		internal static void Init()
		{
            if (wclCommon.wclOsVersion.IsWinIot)
            {
				Console.WriteLine("You are using the DEMO version of IrDA FRAMEWORK.");
				Console.WriteLine("PRESS ANY KEY TO CONTINUYE");
				Console.ReadLine();
			}
            else
            	User32.MessageBox(IntPtr.Zero,
					"You are using the DEMO version of IRDA FRAMEWORK.",
					"IrDA Framework Demo",
					0x00000030);
		}

		/// <summary>
		/// Returns true only when SetupAPI lists at least one present device of the IRDA_GUID
		/// class. A valid list handle alone is not enough, because SetupDiEnumDeviceInfo at index 0
		/// fails on an empty list. An invalid handle returns false without any cleanup.
		/// </summary>
		public static bool IsIrDAAvailable()
        {
			var h = Setup.SetupDiGetClassDevs(IRDA_GUID, null, IntPtr.Zero, Const.DIGCF_PRESENT);
			var r = h != Common.INVALID_HANDLE_VALUE;
            if (r)
            {
				Setup.SP_DEVINFO_DATA D = new Setup.SP_DEVINFO_DATA();
				D.cbSize = (uint)Marshal.SizeOf(typeof(Setup.SP_DEVINFO_DATA));
				r = Setup.SetupDiEnumDeviceInfo(h, 0, ref D);
				// The index-0 result is already stored in r, so destroying the list here does not
				// change the answer.
				Setup.SetupDiDestroyDeviceInfoList(h);
            }
			return r;
        }

		/// <summary>
		/// Maps a Winsock error number to a library code through a switch. 0 becomes WCL_E_SUCCESS,
		/// and any unlisted code falls through to WCL_E_IRDA_UNEXPECTED. For example, an FD_WRITE
		/// error of WSAETIMEDOUT seen by HalCommunicate becomes WCL_E_IRDA_TIMEOUT, and a blocked
		/// HalWrite then returns that code.
		/// </summary>
		public static int IrDADecodeWSAError(int WSAError)
		{
			switch (WSAError)
			{
				case 0:
					return wclCommon.Errors.WCL_E_SUCCESS;
				case Socket.WSAEACCES:
					return wclIrDAErrors.WCL_E_IRDA_ACCESS_DENIED;
				case Socket.WSAEFAULT:
					return wclIrDAErrors.WCL_E_IRDA_OPTION_IS_INVALID;
				case Socket.WSAEINVAL:
					return wclIrDAErrors.WCL_E_IRDA_INVALID_ARGUMENT;
				case Socket.WSAEMFILE:
					return wclIrDAErrors.WCL_E_IRDA_HANDLES_LIMIT_REACHED;
				case Socket.WSAEINPROGRESS:
					return wclIrDAErrors.WCL_E_IRDA_IN_PROGRESS;
				case Socket.WSAENOTSOCK:
					return wclIrDAErrors.WCL_E_IRDA_INVALID_HANDLE;
				case Socket.WSAEPROTOTYPE:
					return wclIrDAErrors.WCL_E_IRDA_WRONG_PROTOCOL_TYPE;
				case Socket.WSAENOPROTOOPT:
					return wclIrDAErrors.WCL_E_IRDA_UNKNOW_OPTION;
				case Socket.WSAEPROTONOSUPPORT:
					return wclIrDAErrors.WCL_E_IRDA_PROTOCOL_NOT_SUPPORTED;
				case Socket.WSAESOCKTNOSUPPORT:
					return wclIrDAErrors.WCL_E_IRDA_HANDLE_NOT_SUPPORTED;
				case Socket.WSAEAFNOSUPPORT:
					return wclIrDAErrors.WCL_E_IRDA_NOT_SUPPORTED;
				// The mapping is many-to-one: WSAEADDRINUSE here and WSAEISCONN below both give
				// WCL_E_IRDA_CONNECTION_EXISTS, so callers cannot tell the two apart afterwards.
				case Socket.WSAEADDRINUSE:
					return wclIrDAErrors.WCL_E_IRDA_CONNECTION_EXISTS;
				case Socket.WSAEADDRNOTAVAIL:
					return wclIrDAErrors.WCL_E_IRDA_SERVICE_OR_DEVICE_NOT_FOUND;
				case Socket.WSAENETDOWN:
					return wclIrDAErrors.WCL_E_IRDA_FAILED;
				case Socket.WSAECONNABORTED:
					return wclIrDAErrors.WCL_E_IRDA_CONNECTION_TERMINATED_BY_USER;
				case Socket.WSAENOBUFS:
					return wclIrDAErrors.WCL_E_IRDA_NO_BUFFERS;
				case Socket.WSAEISCONN:
					return wclIrDAErrors.WCL_E_IRDA_CONNECTION_EXISTS;
				case Socket.WSAETIMEDOUT:
					return wclIrDAErrors.WCL_E_IRDA_TIMEOUT;
				case Socket.WSAECONNREFUSED:
					return wclIrDAErrors.WCL_E_IRDA_ATTRIBUTE_NOT_FOUND;
				case Socket.WSAEHOSTDOWN:
					return wclIrDAErrors.WCL_E_IRDA_CONNECTION_REJECTED;
				case Socket.WSAEPROCLIM:
					return wclIrDAErrors.WCL_E_IRDA_LIMIT_REACHED;
				case Socket.WSASYSNOTREADY:
					return wclIrDAErrors.WCL_E_IRDA_NOT_READY;
				case Socket.WSAVERNOTSUPPORTED:
					return wclIrDAErrors.WCL_E_IRDA_VERSION_NOT_SUPPORTED;
				case Socket.WSANOTINITIALISED:
					return wclIrDAErrors.WCL_E_IRDA_NOT_INITIALIZED;
				case Socket.WSAEINVALIDPROCTABLE:
					return wclIrDAErrors.WCL_E_IRDA_INVALID_PROC_TABLE;
				case Socket.WSAEINVALIDPROVIDER:
					return wclIrDAErrors.WCL_E_IRDA_INVALID_PROVIDER;
				case Socket.WSAEPROVIDERFAILEDINIT:
					return wclIrDAErrors.WCL_E_IRDA_SERVICE_PROFVIDER_FAILED;
				default:
					return wclIrDAErrors.WCL_E_IRDA_UNEXPECTED;
			}
		}


	}
}
