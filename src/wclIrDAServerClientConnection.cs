using System;
using wclCommon;
using wclCommon.Api.Win;
using wclCommunication;
using wclIrDA.Api;
using wclSync;

namespace wclIrDA
{
	/// <summary>
	/// Implements server client IrDA connection.
	/// </summary>
	public class wclIrDAServerClientConnection : wclServerClientDataConnection
	{
		private uint FAddress;
		private string FName;
		private wclManualResetEvent FEvent;
		private IntPtr FSocket;
		private int FWriteResult;
		private wclAutoResetEvent FWriteComplete;
		/// <summary>
		/// Queries the peer's IAS "Device"/"DeviceName" attribute over a separate, unconnected IrDA
		/// socket. Returns an empty string if the socket cannot be created, the buffer cannot be
		/// allocated, the query fails or the attribute is not a string.
		/// </summary>
		private string ResolveClientName()
		{
			var Sock = Socket.socket(IrDA.AF_IRDA, IrDA.IRDA_PROTO_SOCK_STREAM, 0);
			if (Sock == Socket.INVALID_SOCKET) return "";

			var Result = "";

			// L is both the buffer size and the in/out length for getsockopt, so it must match the
			// marshaled IAS_QUERY layout.
			int L = System.Runtime.InteropServices.Marshal.SizeOf(typeof(IrDA.IAS_QUERY));
			IrDA.IAS_QUERY Q = new IrDA.IAS_QUERY();
			// The device ID is written in the same byte order that HalAccept used to build Address
			// from the peer's irdaDeviceID, so the query reaches the same device.
			Q.irdaDeviceID = BitConverter.GetBytes(Address);
			Q.irdaClassName = "Device";
			Q.irdaAttribName = "DeviceName";
			IntPtr Buff = wclHelpers.AllocHGlobal(L);
			if (Buff != IntPtr.Zero)
			{
				// The query is marshaled into unmanaged memory because getsockopt reads the
				// request and writes the answer in the same buffer.
				System.Runtime.InteropServices.Marshal.StructureToPtr(Q, Buff, false);
				int R = Socket.getsockopt(Sock, IrDA.SOL_IRLMP, IrDA.IRLMP_IAS_QUERY, Buff, ref L);
				if (R != Socket.SOCKET_ERROR)
				{
					Q = (IrDA.IAS_QUERY)System.Runtime.InteropServices.Marshal.PtrToStructure(Buff, typeof(IrDA.IAS_QUERY));
					if (Q.irdaAttribType == IrDA.IAS_ATTRIB_STR)
					{
						// A first octet equal to LmCharSetUNICODE selects UTF-16 decoding; any
						// other value is decoded as ASCII. Text starts at offset 4 and Len is used
						// as the byte count.
						if (Q.OctetSeq[0] == IrDA.LmCharSetUNICODE)
							Result = System.Text.Encoding.Unicode.GetString(Q.OctetSeq, 4, (int)Q.Len);
						else
							Result = System.Text.Encoding.ASCII.GetString(Q.OctetSeq, 4, (int)Q.Len);
					}
				}
				// Freed on every path that allocated it, whether or not the query succeeded.
				System.Runtime.InteropServices.Marshal.FreeHGlobal(Buff);
			}
			// The query socket is closed even when allocation or the query failed.
			Socket.closesocket(Sock);

			return Result;
		}

		#region Halls
		/// <summary>
		/// Called when connection established.
		/// </summary>
		/// <remarks>
		/// This method implements base server client connection logic when new connection is incoming.
		/// </remarks>
		/// <returns>On success returns WCL_E_SUCCESS, otherwise error code.</returns>
		protected override int HalAccept()
		{
			// Params carries the socket handle of the accepted connection; from here on this
			// object owns it and closes it in HalDisconnect.
			FSocket = (IntPtr)base.Params;

			int Result = wclCommon.Errors.WCL_E_SUCCESS;

			// Each failed step after this one sets Result, and the outer cleanup disposes FEvent,
			// so a failed accept leaves no event behind.
			FEvent = wclManualResetEvent.Create();
			if (FEvent == null)
				Result = wclIrDAErrors.WCL_E_IRDA_UNABLE_CREATE_EVENT;
			else
			{
				// Starts at 0 so the mode check below passes when no 9-wire option is needed.
				int r = 0;

				// Only 9-wire mode needs a socket option; the other modes keep the socket's
				// default.
				if (((ServerConnection)Server).Mode == wclIrDAConnectionMode.cmIrComm9Wire)
				{
					IntPtr IValue = wclHelpers.AllocHGlobal(4);
					if (IValue == IntPtr.Zero) r = Socket.SOCKET_ERROR;
					else
					{
						// The option value 1 turns 9-wire mode on; setsockopt reads it as a 4-byte
						// integer.
						System.Runtime.InteropServices.Marshal.WriteInt32(IValue, 1);
						r = Socket.setsockopt(FSocket, IrDA.SOL_IRLMP, IrDA.IRLMP_9WIRE_MODE, IValue, 4);
						System.Runtime.InteropServices.Marshal.FreeHGlobal(IValue);
					}
				}

				if (r == Socket.SOCKET_ERROR)
					Result = wclIrDAErrors.WCL_E_IRDA_UNABLE_SET_MODE;
				else
				{
					// Read, write and close notifications all signal FEvent, and HalCommunicate
					// waits on it. Registering the event also puts the socket into non-blocking
					// mode, which is why HalWrite has to handle WSAEWOULDBLOCK.
					r = Socket.WSAEventSelect(FSocket, FEvent.Handle, Socket.FD_READ | Socket.FD_CLOSE | Socket.FD_WRITE);
					if (r == Socket.SOCKET_ERROR)
						Result = wclIrDAErrors.WCL_E_IRDA_UNABLE_SET_EVENT;
					else
					{
						// Auto-reset, so each FD_WRITE or close wakes exactly one waiting
						// HalWrite.
						FWriteComplete = wclAutoResetEvent.Create();
						if (FWriteComplete == null)
							Result = wclIrDAErrors.WCL_E_IRDA_UNABLE_TO_CREATE_WRITE_EVENT;
						else
						{
							// The family is set before getpeername so the buffer starts out as an
							// IrDA address.
							wclIrDA.Api.IrDA.SOCKADDR_IRDA Peer = new wclIrDA.Api.IrDA.SOCKADDR_IRDA();
							Peer.irdaAddressFamily = wclIrDA.Api.IrDA.AF_IRDA;
							int Len = System.Runtime.InteropServices.Marshal.SizeOf(typeof(wclIrDA.Api.IrDA.SOCKADDR_IRDA));
							IntPtr Paddr = wclHelpers.AllocHGlobal(Len);
							if (Paddr == IntPtr.Zero)
								Result = wclCommon.Errors.WCL_E_OUT_OF_MEMORY;
							else
							{
								System.Runtime.InteropServices.Marshal.StructureToPtr(Peer, Paddr, false);
								r = Socket.getpeername(FSocket, Paddr, ref Len);
								if (r == Socket.SOCKET_ERROR)
									Result = wclIrDAErrors.WCL_E_IRDA_UNABLE_TO_RESOLVE_ADDRESS;
								else
								{
									Peer = (wclIrDA.Api.IrDA.SOCKADDR_IRDA)System.Runtime.InteropServices.Marshal.PtrToStructure(Paddr, typeof(wclIrDA.Api.IrDA.SOCKADDR_IRDA));
									// The first 4 bytes of the device ID are read as a uint in
									// machine byte order. For example, bytes 01 02 03 04 become
									// 0x04030201 on little-endian hardware.
									FAddress = BitConverter.ToUInt32(Peer.irdaDeviceID, 0);
									// The name lookup opens its own socket; its failure leaves
									// FName empty but does not fail the accept.
									FName = ResolveClientName();
								}
								System.Runtime.InteropServices.Marshal.FreeHGlobal(Paddr);
							}

							// On failure the write event is released here; the event selection and
							// FEvent are released by the enclosing blocks.
							if(Result != 0)
                            {
								FWriteComplete.Dispose();
								FWriteComplete = null;
                            }
						}

						if (Result != 0)
						{
							// Passing a zero event mask cancels the notifications before FEvent is
							// disposed.
							Socket.WSAEventSelect(FSocket, FEvent.Handle, 0);
						}
					}
				}

				if (Result != wclCommon.Errors.WCL_E_SUCCESS)
				{
					FEvent.Dispose();
					FEvent = null;
				}
			}

			return Result;
		}
		/// <summary>
		/// Called by communicate thread. This method sends all buffered data to connection until communication alive.
		/// </summary>
		/// <remarks>
		/// This method used by base connection class to implements communication logic.
		/// Any derived connection class must override this method to implements send data logic.
		///
		/// When derived class implements own <b>Halls</b> (<b>HalConnect</b>, <b>HalDisconnect</b>, etc) communicate on these hall
		/// would be blocking. That means any action would be processed syncroniusly. This allow connection class correctly processes all events.
		/// </remarks>
		/// <param name="Event">wclEvent object. When this event
		/// becomes signaled method would exit from communication thread with error WCL_E_THREAD_TERMINATED.</param>
		/// <returns>On success returns WCL_E_SUCCESS, otherwise error code.</returns>
		protected override int HalCommunicate(wclEvent Event)
		{
			// Index 0 is the termination event and index 1 is the socket event; the WaitAny result
			// is tested against these positions.
			wclWaitableSyncObject[] Handles = { Event, FEvent };

			IntPtr bReadBuff = IntPtr.Zero;
			uint nReadBuffSize = 0;
			int r;

			bool terminated = false;
			int Result = wclCommon.Errors.WCL_E_SUCCESS;
			while (!terminated)
			{
				uint WaitRes = wclWaitableSyncObject.WaitAny(Handles);
				// Termination leaves the loop without calling NotifyClosed; a waiting writer is
				// released.
				if (WaitRes == 0)
				{
					FWriteResult = wclCommon.Errors.WCL_E_CONNECTION_CLOSED;
					FWriteComplete.SetEvent();
					break;
				}
				if (WaitRes == 1)
				{
					Socket.WSANETWORKEVENTS Events = new Socket.WSANETWORKEVENTS();

					// This call also resets FEvent, so notifications that arrive later signal it
					// again.
					if (Socket.WSAEnumNetworkEvents(FSocket, FEvent.Handle, ref Events) == 0)
					{
						// A read is attempted only when FD_READ is reported with no error code.
						if (((Events.lNetworkEvents & Socket.FD_READ) != 0) &&
						   (Events.iErrorCode[Socket.FD_READ_BIT] == 0))
						{
							// The read buffer is reused across iterations and freed once after the
							// loop.
							Result = AllocateReadBuffer(ref bReadBuff, ref nReadBuffSize);
							if (Result != wclCommon.Errors.WCL_E_SUCCESS)
							{
								terminated = true;
							}
							else
							{
								r = Socket.recv(FSocket, bReadBuff, (int)nReadBuffSize, 0);
								// A zero-byte recv means the peer closed gracefully; the loop ends
								// with this close code and a waiting writer is released.
								if (r == 0)
								{
									Result = wclCommon.Errors.WCL_E_CONNECTION_CLOSED;
									terminated = true;
									FWriteResult = wclIrDAErrors.WCL_E_IRDA_DISCONNECTED_BY_REMOTE_DEVICE;
									FWriteComplete.SetEvent();
								}
								else if (r > 0)
								{
									// Only the r bytes received are copied, so handlers never see
									// stale buffer contents.
									byte[] Data = new byte[r];
									System.Runtime.InteropServices.Marshal.Copy(bReadBuff, Data, 0, r);
									NotifyDataReceived(Data);
								}
							}
						}

						// Each FD_WRITE releases one waiting HalWrite; FWriteResult must be set
						// before the event is signaled.
						if ((Events.lNetworkEvents & Socket.FD_WRITE) != 0)
						{
							if (Events.iErrorCode[Socket.FD_WRITE_BIT] == 0)
								FWriteResult = wclCommon.Errors.WCL_E_SUCCESS;
							else
								FWriteResult = wclIrDA.Api.IrDA.IrDADecodeWSAError(Events.iErrorCode[Socket.FD_WRITE_BIT]);
							FWriteComplete.SetEvent();
						}

						if (!terminated)
						{
							terminated = (Events.lNetworkEvents & Socket.FD_CLOSE) != 0;
							if (terminated)
							{
								// A waiting writer is released with the disconnect code so that it
								// does not block forever after a remote close.
								FWriteResult = wclIrDAErrors.WCL_E_IRDA_DISCONNECTED_BY_REMOTE_DEVICE;
								FWriteComplete.SetEvent();
								Result = wclIrDAErrors.WCL_E_IRDA_DISCONNECTED_BY_REMOTE_DEVICE;
							}
						}

						// NotifyClosed is called once, for the first reason that stopped the loop
						// (allocation failure, zero-byte read, or FD_CLOSE).
						if (terminated) NotifyClosed(Result);
					}
				}
			}

            if (bReadBuff != IntPtr.Zero)
                System.Runtime.InteropServices.Marshal.FreeHGlobal(bReadBuff);

			// Always reports success; close reasons are delivered through NotifyClosed instead.
			return wclCommon.Errors.WCL_E_SUCCESS;
		}
		/// <summary>
		/// Called by close thread. This method close connection and frees all used resources.
		/// </summary>
		/// <remarks>
		/// This method used by base connection class to implements disconnection logic.
		/// Any derived connection class must override this method to implements disconnect logic.
		/// </remarks>
		/// <returns>On success returns WCL_E_SUCCESS, otherwise error code.</returns>
		protected override int HalDisconnect()
		{
			// INVALID_SOCKET marks an already closed or never accepted connection, so a repeated
			// call does nothing.
			if (FSocket != Socket.INVALID_SOCKET)
			{

				FWriteComplete.Dispose();
				FWriteComplete = null;

				if (FEvent != null)
				{
					// Notifications are cancelled before the event is disposed and the socket
					// closed.
					Socket.WSAEventSelect(FSocket, FEvent.Handle, 0);
					FEvent.Dispose();
					FEvent = null;
				}
				Socket.closesocket(FSocket);
				// Marking the socket invalid makes later calls skip cleanup.
				FSocket = Socket.INVALID_SOCKET;
			}

			return wclCommon.Errors.WCL_E_SUCCESS;
		}
		/// <summary>
		/// Called by base connection class when HAL must returns size of OS buffer using to receive data.
		/// </summary>
		/// <remarks>
		/// This method used by base connection class to implements <b>ReadBufferSize</b> property.
		/// Any derived connection class must override this method to implements <b>ReadBufferSize</b> property logic.
		/// </remarks>
		/// <param name="Size">Base class pass to this method current buffer size.</param>
		/// <returns>On success method must set Size parameter to current buffer size (this buffer uses to receive data) and
		/// return WCL_E_SUCCESS; otherwise error code.</returns>
		protected override int HalGetReadBufferSize(out uint Size)
		{
			Size = 0;
			// The option value is a 4-byte int that lives in unmanaged memory for the duration of
			// the getsockopt call.
			IntPtr optvalue = wclHelpers.AllocHGlobal(4);
			if (optvalue == IntPtr.Zero) return wclCommon.Errors.WCL_E_OUT_OF_MEMORY;

			int Result = wclCommon.Errors.WCL_E_SUCCESS;
			int optsize = 4;

			if (Socket.getsockopt(FSocket, Socket.SOL_SOCKET, Socket.SO_RCVBUF, optvalue, ref optsize) == Socket.SOCKET_ERROR)
				Result = wclIrDAErrors.WCL_E_IRDA_UNABLE_GET_READ_BUFFER;
			else
				Size = (uint)(System.Runtime.InteropServices.Marshal.ReadInt32(optvalue));

			System.Runtime.InteropServices.Marshal.FreeHGlobal(optvalue);

			return Result;
		}
		/// <summary>
		/// Called by base connection class when HAL must returns size of OS buffer using to send data.
		/// </summary>
		/// <remarks>
		/// This method used by base connection class to implements <b>WriteBufferSize</b> property.
		/// Any derived connection class must override this method to implements <b>WriteBufferSize</b> property logic.
		/// </remarks>
		/// <param name="Size">Base class pass to this method current buffer size.</param>
		/// <returns>On success method must set Size parameter to current buffer size (this buffer uses to send data) and
		/// return WCL_E_SUCCESS; otherwise error code.</returns>
		protected override int HalGetWriteBufferSize(out uint Size)
		{
			Size = 0;
			IntPtr optvalue = wclHelpers.AllocHGlobal(4);
			if (optvalue == IntPtr.Zero) return wclCommon.Errors.WCL_E_OUT_OF_MEMORY;

			int Result = wclCommon.Errors.WCL_E_SUCCESS;
			int optsize = 4;

			if (Socket.getsockopt(FSocket, Socket.SOL_SOCKET, Socket.SO_SNDBUF, optvalue, ref optsize) == Socket.SOCKET_ERROR)
				Result = wclIrDAErrors.WCL_E_IRDA_UNABLE_GET_WRITE_BUFFER;
			else
				Size = (uint)(System.Runtime.InteropServices.Marshal.ReadInt32(optvalue));

			System.Runtime.InteropServices.Marshal.FreeHGlobal(optvalue);

			return Result;
		}
		/// <summary>
		/// Called by base connection class when HAL must set size of OS buffer using to receive data.
		/// </summary>
		/// <remarks>
		/// This method used by base connection class to implements <b>ReadBufferSize</b> property.
		/// Any derived connection class must override this method to implements <b>ReadBufferSize</b> property logic.
		/// </remarks>
		/// <param name="Size">Specifies buffer size in bytes.</param>
		/// <returns>On success returns WCL_E_SUCCESS; otherwise error code.</returns>
		protected override int HalSetReadBufferSize(uint Size)
		{
			IntPtr optvalue = wclHelpers.AllocHGlobal(4);
			if (optvalue == IntPtr.Zero) return wclCommon.Errors.WCL_E_OUT_OF_MEMORY;

			int Result = wclCommon.Errors.WCL_E_SUCCESS;

			// Size is cast to int. Values above int.MaxValue wrap to negative numbers, for example
			// 0x80000000 becomes -2147483648.
			System.Runtime.InteropServices.Marshal.WriteInt32(optvalue, (int)Size);
			if (Socket.setsockopt(FSocket, Socket.SOL_SOCKET, Socket.SO_RCVBUF, optvalue, 4) == Socket.SOCKET_ERROR)
				Result = wclIrDAErrors.WCL_E_IRDA_UNABLE_SET_READ_BUFFER;
			System.Runtime.InteropServices.Marshal.FreeHGlobal(optvalue);

			return Result;
		}
		/// <summary>
		/// Called by base connection class when HAL must set size of OS buffer using to send data.
		/// </summary>
		/// <remarks>
		/// This method used by base connection class to implements <b>WriteBufferSize</b> property.
		/// Any derived connection class must override this method to implements <b>WriteBufferSize</b> property logic.
		/// </remarks>
		/// <param name="Size">Specifies buffer size in bytes.</param>
		/// <returns>On success returns WCL_E_SUCCESS; otherwise error code.</returns>
		protected override int HalSetWriteBufferSize(uint Size)
		{
			IntPtr optvalue = wclHelpers.AllocHGlobal(4);
			if (optvalue == IntPtr.Zero) return wclCommon.Errors.WCL_E_OUT_OF_MEMORY;

			int Result = wclCommon.Errors.WCL_E_SUCCESS;

			System.Runtime.InteropServices.Marshal.WriteInt32(optvalue, (int)Size);
			if (Socket.setsockopt(FSocket, Socket.SOL_SOCKET, Socket.SO_SNDBUF, optvalue, 4) == Socket.SOCKET_ERROR)
				Result = wclIrDAErrors.WCL_E_IRDA_UNABLE_SET_WRITE_BUFFER;
			System.Runtime.InteropServices.Marshal.FreeHGlobal(optvalue);

			return Result;
		}
		/// <summary>
		/// Called by communicate thread. Derived class must override this method to send DATA buffer to any opened connection (for ex. TCP socket).
		/// </summary>
		/// <remarks>
		/// This method used by base connection class to implements communication logic.
		/// Any derived connection class must override this method to implements send data logic.
		///
		/// When derived class implements own <b>Halls</b> (<b>HalConnect</b>, <b>HalDisconnect</b>, etc) communicate on these hall
		/// would be blocking. That means any action would be processed syncroniusly.
		/// This allow connection class correctly processes all events.
		/// </remarks>
		/// <param name="Data">Byte array contained data to send.</param>
		/// <param name="Written">Contains amount of send data.</param>
		/// <returns>On success returns method must set parameter Written to amount of data was sent and
		/// return WCL_E_SUCCESS. On error method would return error code.</returns>
		protected override int HalWrite(byte[] Data, out uint Written)
		{
			int r;
			int ErrorCode;

			Written = 0;
			// Null or empty data is rejected before any socket call.
			if (Data == null || Data.Length == 0) return wclCommon.Errors.WCL_E_INVALID_ARGUMENT;
			while (true)
			{
				// A successful send may accept fewer bytes than Data.Length; Written reports the
				// count actually sent.
				r = Socket.send(FSocket, Data, Data.Length, 0);
				if (r != Socket.SOCKET_ERROR)
				{
					Written = (uint)r;
					return wclCommon.Errors.WCL_E_SUCCESS;
				}

				// Any error other than would-block ends the write with the mapped library code.
				ErrorCode = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
				if (ErrorCode != Socket.WSAEWOULDBLOCK)
					return wclIrDA.Api.IrDA.IrDADecodeWSAError(ErrorCode);

				// Waits for the next FD_WRITE or close from HalCommunicate, then retries the whole
				// buffer unless that signal carried an error.
				FWriteComplete.WaitOne();
				if (FWriteResult != wclCommon.Errors.WCL_E_SUCCESS) return FWriteResult;
			}
		}
		#endregion

		#region Properties
		/// <summary>
		/// Returns connection IrDA address.
		/// </summary>
		public uint Address { get { return FAddress; } }
		/// <summary>
		/// Returns connection IrDA name.
		/// </summary>
		public string Name { get { return FName; } }
		#endregion

		/// <summary>
		/// Constructor.
		/// </summary>
		public wclIrDAServerClientConnection()
		{
			FAddress = 0;
			FName = "";
			FEvent = null;
			// INVALID_SOCKET here makes HalDisconnect skip cleanup if the accept never happened.
			FSocket = Socket.INVALID_SOCKET;
		}
	}
}
