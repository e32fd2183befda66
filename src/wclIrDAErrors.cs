using System;
using wclCommon;
using wclCommon.Api.Win;

namespace wclIrDA
{
	public static class wclIrDAErrors
	{
		/// <summary>
		/// All IrDA codes are offsets from this base, so inserting a code in the middle renumbers
		/// every code after it.
		/// </summary>
		public const int WCL_E_IRDA_BASE = 0x00040000; //!< The base error code for IrDA.
		public const int WCL_E_IRDA_ACCESS_DENIED = wclIrDAErrors.WCL_E_IRDA_BASE + 0; //!< An attempt was made to access a socket in a way forbidden by its access permissions.
		public const int WCL_E_IRDA_OPTION_IS_INVALID =  wclIrDAErrors.WCL_E_IRDA_BASE + 1; //!< A requested type of service is unsupported.
		public const int WCL_E_IRDA_INVALID_ARGUMENT =  wclIrDAErrors.WCL_E_IRDA_BASE + 2; //!< The parameters supplied to a routine have been incorrectly specified.
		public const int WCL_E_IRDA_HANDLES_LIMIT_REACHED =  wclIrDAErrors.WCL_E_IRDA_BASE + 3; //!< No more handles could be allocated by the infared stack.
		public const int WCL_E_IRDA_IN_PROGRESS =  wclIrDAErrors.WCL_E_IRDA_BASE + 4; //!< The asynchronous request on infared stack cannot be completed, because it is in progress now.
		public const int WCL_E_IRDA_INVALID_HANDLE =  wclIrDAErrors.WCL_E_IRDA_BASE + 5; //!< Passed IrDA handle is invalid.
		public const int WCL_E_IRDA_WRONG_PROTOCOL_TYPE =  wclIrDAErrors.WCL_E_IRDA_BASE + 6; //!< Indicates that an address family is incompatible with the requested operation.  For example, SEQPACKET sockets in the IrDA address family are not supported.
		public const int WCL_E_IRDA_UNKNOW_OPTION =  wclIrDAErrors.WCL_E_IRDA_BASE + 7; //!< An unknown, invalid or unsupported option was specified to a operation on the socket.
		public const int WCL_E_IRDA_PROTOCOL_NOT_SUPPORTED=  wclIrDAErrors.WCL_E_IRDA_BASE + 8; //!< The infrared stack implementation or adapter does not support protocol family and/or protocol type avalaibale for IrDA socket.
		public const int WCL_E_IRDA_HANDLE_NOT_SUPPORTED =  wclIrDAErrors.WCL_E_IRDA_BASE + 9; //!< The  infrared  stack implementation or adapter does not support the operation attempted to perform on the socket.
		public const int WCL_E_IRDA_NOT_SUPPORTED =  wclIrDAErrors.WCL_E_IRDA_BASE + 10; //!< The infrared stack implementation or adapter is not present.
		public const int WCL_E_IRDA_CONNECTION_EXISTS =  wclIrDAErrors.WCL_E_IRDA_BASE + 11; //!< Only one connection is allowed on each socket.
		public const int WCL_E_IRDA_SERVICE_OR_DEVICE_NOT_FOUND = wclIrDAErrors.WCL_E_IRDA_BASE + 12; //!< No infrared device was found already the last service discovering started, or the connection could not be established.
		public const int WCL_E_IRDA_FAILED = wclIrDAErrors.WCL_E_IRDA_BASE + 13; //!< Failure in function indicates that the in-flight connection could not be canceled because it was completed already.
		public const int WCL_E_IRDA_CONNECTION_TERMINATED_BY_USER = wclIrDAErrors.WCL_E_IRDA_BASE + 14; //!< An established connection was aborted by software inside IrDA, application code or the local IrDA.
		public const int WCL_E_IRDA_NO_BUFFERS = wclIrDAErrors.WCL_E_IRDA_BASE + 15; //!< No buffer space is available.
		public const int WCL_E_IRDA_TIMEOUT = wclIrDAErrors.WCL_E_IRDA_BASE + 16; //!< Client could not connect to server because server took too long to respond to the connect request.
		public const int WCL_E_IRDA_ATTRIBUTE_NOT_FOUND = wclIrDAErrors.WCL_E_IRDA_BASE + 17; //!< The attribute to be queried does not exist.
		public const int WCL_E_IRDA_CONNECTION_REJECTED = wclIrDAErrors.WCL_E_IRDA_BASE + 18; //!< Client could not connect perhaps because there there is no server running or because the service class (application) does not exist on the remote device.
		public const int WCL_E_IRDA_LIMIT_REACHED = wclIrDAErrors.WCL_E_IRDA_BASE + 19; //!< Probably the remote device has been dropped.
		public const int WCL_E_IRDA_NOT_READY = wclIrDAErrors.WCL_E_IRDA_BASE + 20; //!< The IrDA stack is not available. The IrDA software is not installed just now or the IrDA controller has been disconnected.
		public const int WCL_E_IRDA_VERSION_NOT_SUPPORTED = wclIrDAErrors.WCL_E_IRDA_BASE + 21; //!< Version of the IrDA stack in use is not the version the wclIrDAComponents intent to use. Contact the manufacturer of the IrDA adapter or the IrDA software for update.
		/// <summary>
		/// The codes below 27 are the targets of IrDADecodeWSAError; the codes from 27 upward are
		/// raised directly by library code.
		/// </summary>
		public const int WCL_E_IRDA_NOT_INITIALIZED = wclIrDAErrors.WCL_E_IRDA_BASE + 22;//!< This error also appears, if the system runs low of infrared sockets. In this case close some socket or reboot the system. Opened connections should not be affected.
		public const int WCL_E_IRDA_INVALID_PROC_TABLE = wclIrDAErrors.WCL_E_IRDA_BASE + 23; //!< Internal infrared stack error. Process the error in the way the IrDA stack manual specifies.
		public const int WCL_E_IRDA_INVALID_PROVIDER = wclIrDAErrors.WCL_E_IRDA_BASE + 24; //!< Internal infrared stack error. Process the error in the way the IrDA stack manual specifies.
		public const int WCL_E_IRDA_SERVICE_PROFVIDER_FAILED = wclIrDAErrors.WCL_E_IRDA_BASE + 25; //!< Internal infrared stack error. Process the error in the way the IrDA stack manual specifies.
		public const int WCL_E_IRDA_UNEXPECTED = wclIrDAErrors.WCL_E_IRDA_BASE + 26; //!< Unexpected internal error. The most successful solution is to reinit the application, restart the system and install present version of IrDA driver.
		public const int WCL_E_IRDA_UNABLE_CREATE_DISCOVERING_SYNC = wclIrDAErrors.WCL_E_IRDA_BASE + 27; //!< This is a wclIrDA components internal error. Please contact the wclIrDA support center.
		public const int WCL_E_IRDA_ATTRIBUTE_CLASS_NOT_FOUND = WCL_E_IRDA_BASE + 28; //!< The attribute/class structure to be registered using IAS_Set or IAS_Query cannot be found.
		public const int WCL_E_IRDA_DISCOVERING_ACTIVE = WCL_E_IRDA_BASE + 29; //!< Discovering already in progress.
		public const int WCL_E_IRDA_UNABLE_CREATE_DISCOVERING_THREAD = WCL_E_IRDA_BASE + 30; //!< The thread to perform discoverying can not be created.
		public const int WCL_E_IRDA_DISCOVERING_NOT_ACTIVE = WCL_E_IRDA_BASE + 31; //!< Discoverying is not active while it was essential to stop discovering.
		public const int WCL_E_IRDA_ALREADY_SUBSCRIBED = WCL_E_IRDA_BASE + 32; //!< The infrared socket is already subscribed before.
		public const int WCL_E_IRDA_NOT_SUBSCRIBED = WCL_E_IRDA_BASE + 33; //!< The infrared socket is not subscribed.
		/// <summary>
		/// HalCommunicate uses this code both as the close reason and to release a blocked
		/// HalWrite.
		/// </summary>
		public const int WCL_E_IRDA_DISCONNECTED_BY_REMOTE_DEVICE = WCL_E_IRDA_BASE + 34; //!< Connection disconnected by remote device.
		public const int WCL_E_IRDA_UNABLE_CREATE_SOCKET = WCL_E_IRDA_BASE + 35; //!< Unable to create socket.
		public const int WCL_E_IRDA_UNABLE_SET_MODE = WCL_E_IRDA_BASE + 36; //!< Unable to set client connection mode.
		public const int WCL_E_IRDA_UNABLE_CREATE_EVENT = WCL_E_IRDA_BASE + 37; //!< Unable to create event object.
		public const int WCL_E_IRDA_UNABLE_SET_EVENT = WCL_E_IRDA_BASE + 38; //!< Unable to set event object.
		public const int WCL_E_IRDA_UNABLE_GET_READ_BUFFER = WCL_E_IRDA_BASE + 39; //!< Unable to get read buffer size.
		public const int WCL_E_IRDA_UNABLE_GET_WRITE_BUFFER = WCL_E_IRDA_BASE + 40; //!< Unable to get write buffer size.
		public const int WCL_E_IRDA_UNABLE_SET_READ_BUFFER = WCL_E_IRDA_BASE + 41; //!< Unable to set read buffer size.
		public const int WCL_E_IRDA_UNABLE_SET_WRITE_BUFFER = WCL_E_IRDA_BASE + 42; //!< Unable to set write buffer size.
		public const int WCL_E_IRDA_UNABLE_TO_RESOLVE_ADDRESS = WCL_E_IRDA_BASE + 43; //!< Unable to resolve client IrDA address.
		public const int WCL_E_IRDA_WRONG_CONNECTION_MODE = WCL_E_IRDA_BASE + 44; //!< Wrong connection mode.
		public const int WCL_E_IRDA_UNABLE_TO_CREATE_WRITE_EVENT = WCL_E_IRDA_BASE + 45; //!< Unable to create write event.
	}

}
