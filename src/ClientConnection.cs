/*
 * Runs the client side of an IrDA stream connection on Winsock by filling in the Hal hooks of
 * wclClientDataConnection. HalConnect starts Winsock, creates the socket, sets the IrCOMM or IrLPT
 * mode, binds a manual-reset event to the socket's network events, then starts a non-blocking
 * connect and waits up to Timeout for it to finish or for the stop event. HalCommunicate then
 * waits on the same event, passes received bytes to NotifyDataReceived, and turns FD_WRITE and
 * FD_CLOSE into FWriteResult plus a signal on FWriteComplete. HalWrite waits on that signal
 * whenever send would block. HalDisconnect releases the event, the socket and Winsock.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using wclSync;
using wclCommunication;
using wclCommon;
using wclIrDA.Api;
using static wclCommon.Api.Win.Socket;
using static wclIrDA.Api.IrDA;

namespace wclIrDA
{
  internal sealed class ClientConnection : wclClientDataConnection
  {
    /// <summary>
    /// Version passed to WSAStartup; each successful startup is balanced by WSACleanup, either on
    /// HalConnect failure or in HalDisconnect.
    /// </summary>
    private const ushort WSA_VERSION = 0x0101;
    private const int AF_IRDA = 26;
    private const int SOCK_STREAM = 1;
    private const int SOL_SOCKET = 0xFFFF;
    private const int SO_REUSEADDR = 0x0004;
    private const int SO_SNDBUF = 0x1001;
    private const int SO_RCVBUF = 0x1002;
    private const int IPPROTO_IRLMP = 0xFF;
    private const int IRLMP_IRLPT_MODE = 0x15;
    private const int IRLMP_IRCOMM = 0x16;
    private const int FD_READ = 0x01;
    private const int FD_WRITE = 0x02;
    private const int FD_CONNECT = 0x10;
    private const int FD_CLOSE = 0x20;
    /// <summary>
    /// These bit numbers index WSANETWORKEVENTS.iErrorCode and match the FD_ masks above: FD_READ
    /// 0x01 is bit 0, FD_WRITE 0x02 is bit 1, FD_CONNECT 0x10 is bit 4.
    /// </summary>
    private const int FD_READ_BIT = 0;
    private const int FD_WRITE_BIT = 1;
    private const int FD_CONNECT_BIT = 4;
    private const int SOCKET_ERROR = -1;
    private const int WSAEWOULDBLOCK = 10035;
    /// <summary>
    /// Compared against the WaitAny result in HalConnect, where 0 and 1 are the indexes of the
    /// signalled handles.
    /// </summary>
    private const uint WAIT_TIMEOUT = 258;
    /// <summary>
    /// Connect rejects longer service names; 24 characters pass and 25 fail.
    /// </summary>
    private const int IrDA_MAX_SERVICE_LEN = 24;

    /// <summary>
    /// Device ID of the peer; BitConverter.GetBytes turns it into irdaDeviceID bytes in the
    /// machine's byte order.
    /// </summary>
    private uint FAddress;
    private wclIrDAConnectionMode FMode;
    private string FService;
    /// <summary>
    /// Set by Winsock through WSAEventSelect and cleared again by WSAEnumNetworkEvents, which both
    /// HalConnect and HalCommunicate call on it.
    /// </summary>
    private wclManualResetEvent FEvent;
    private IntPtr FSocket;
    /// <summary>
    /// Hand-off between the receive loop and HalWrite: FWriteResult is always stored before
    /// FWriteComplete is set, so a writer that wakes reads the matching result.
    /// </summary>
    private int FWriteResult;
    private wclAutoResetEvent FWriteComplete;

    /// <summary>
    /// Handle index 0 is the stop event and index 1 is the socket event, so the WaitAny result
    /// chooses the branch; the method returns 0 in every case, and reasons are reported only
    /// through NotifyClosed.
    /// </summary>
    protected override int HalCommunicate(wclEvent Event)
    {
      wclWaitableSyncObject[] Handles = new wclWaitableSyncObject[2];
      IntPtr Buffer = IntPtr.Zero;
      uint BufferLen = 0;
      bool Closed;
      WSANETWORKEVENTS Events = new WSANETWORKEVENTS();

      int Res;
      uint Len;

      Closed = false;
      Res = 0;

      Handles[0] = Event;
      Handles[1] = this.FEvent;

      while (!Closed)
      {
        Len = wclWaitableSyncObject.WaitAny(Handles);
        // Leaving through the stop event does not call NotifyClosed. Only the paths where the
        // connection closes itself report a reason. A waiting writer is released either way.
        if (Len == 0)
        {
          this.FWriteResult = Errors.WCL_E_CONNECTION_CLOSED;
          this.FWriteComplete.SetEvent();
          break; // Disconnect
        }
        else if (Len == 1)
        {
          // If enumeration fails, the loop handles nothing this time and waits again.
          if (WSAEnumNetworkEvents(this.FSocket, this.FEvent.Handle, ref Events) == 0)
          {
            if (((Events.lNetworkEvents & FD_READ) != 0) && (Events.iErrorCode[FD_READ_BIT] == 0))
            {
              // Buffer and BufferLen are passed by ref and kept across iterations; the FreeHGlobal
              // after the loop releases whatever buffer is held at exit.
              Res = this.AllocateReadBuffer(ref Buffer, ref BufferLen);
              if (Res != 0) // can not allocate buffer, has no sense to continue
                Closed = true;
              else
              {
                // A negative return, such as a would-block, is ignored and the loop waits for the
                // next FD_READ.
                int Ret = recv(this.FSocket, Buffer, (int)BufferLen, 0);
                if (Ret == 0) // connection closed
                {
                  Res = Errors.WCL_E_CONNECTION_CLOSED;
                  Closed = true; // should be closed because of error
                  this.FWriteResult = wclIrDAErrors.WCL_E_IRDA_DISCONNECTED_BY_REMOTE_DEVICE;
                  this.FWriteComplete.SetEvent();
                }
                else if (Ret > 0)
                {
                  // Exactly Ret bytes are copied into a new managed array, which leaves the
                  // unmanaged buffer free for the next recv.
                  byte[] Buf = new Byte[Ret];
                  Marshal.Copy(Buffer, Buf, 0, Ret);
                  this.NotifyDataReceived(Buf);
                }
              }
            }

            // FD_WRITE means send may succeed again; HalWrite is woken with 0, or with the decoded
            // error from the FD_WRITE slot.
            if ((Events.lNetworkEvents & FD_WRITE) != 0)
            {
              if (Events.iErrorCode[FD_WRITE_BIT] == 0)
                this.FWriteResult = 0;
              else
                this.FWriteResult = IrDA.IrDADecodeWSAError(Events.iErrorCode[FD_WRITE_BIT]);

              this.FWriteComplete.SetEvent();
            }

            // The close check is skipped when a read already closed the loop, so the earlier
            // reason code WCL_E_CONNECTION_CLOSED is kept.
            if (!Closed)
            {
              Closed = ((Events.lNetworkEvents & FD_CLOSE) != 0);
              if (Closed)
              {
                this.FWriteResult = wclIrDAErrors.WCL_E_IRDA_DISCONNECTED_BY_REMOTE_DEVICE;
                this.FWriteComplete.SetEvent();
                Res = wclIrDAErrors.WCL_E_IRDA_DISCONNECTED_BY_REMOTE_DEVICE;
              }
            }

            // Reached at most once, because Closed ends the loop; Res holds the reason from the
            // read path or from FD_CLOSE.
            if (Closed)
              this.NotifyClosed(Res);
          }
        }        
      } // while (!Closed)

      if (Buffer != IntPtr.Zero)
        Marshal.FreeHGlobal(Buffer);

      return 0;  
    }

    /// <summary>
    /// The do/while(false) works as a block that break can leave; every step after WSAStartup
    /// records its error in Res, and the code after the block undoes only what was created.
    /// </summary>
    protected override int HalConnect(wclEvent Event)
    {
      WSADATA d = new WSADATA();

      int Res;

      // On failure it returns at once with no WSACleanup, because startup did not succeed.
      Res = IrDA.IrDADecodeWSAError(WSAStartup(WSA_VERSION, ref d));
      if (Res != 0)
        return Res;

      IntPtr Par = IntPtr.Zero;
      IntPtr Addr = IntPtr.Zero;
      int ParSize;
      int Ret;
      bool Selected = false;
      WSANETWORKEVENTS Events = new WSANETWORKEVENTS();
      wclWaitableSyncObject[] Handles = new wclWaitableSyncObject[2];

      do
      {
        this.FSocket = socket(AF_IRDA, SOCK_STREAM, 0);
        if (this.FSocket == INVALID_SOCKET)
        {
          Res = wclIrDAErrors.WCL_E_IRDA_UNABLE_CREATE_SOCKET;
          break;
        }

        // A four-byte int set to 1 that serves as the option value for SO_REUSEADDR and for the
        // mode option.
        Par = wclHelpers.AllocHGlobal(4);
        if (Par == IntPtr.Zero)
        {
          Res = Errors.WCL_E_OUT_OF_MEMORY;
          break;
        }

        Marshal.WriteInt32(Par, 1);
        setsockopt(this.FSocket, SOL_SOCKET, SO_REUSEADDR, Par, 4);
        Ret = 0;
        // Only cmIrComm9Wire and cmIrLpt set an IRLMP option; any other mode leaves Ret at 0 and
        // the socket in its default mode.
        switch (this.FMode)
        {
          case wclIrDAConnectionMode.cmIrComm9Wire:
            Ret = setsockopt(this.FSocket, IPPROTO_IRLMP, IRLMP_IRCOMM, Par, 4);
            break;
          case wclIrDAConnectionMode.cmIrLpt:
            Ret = setsockopt(this.FSocket, IPPROTO_IRLMP, IRLMP_IRLPT_MODE, Par, 4);
            break;
        }
        if (Ret == SOCKET_ERROR)
        {
          Res = wclIrDAErrors.WCL_E_IRDA_UNABLE_SET_MODE;
          break;
        }

        this.FEvent = wclManualResetEvent.Create();
        if (this.FEvent == null)
        {
          Res = wclIrDAErrors.WCL_E_IRDA_UNABLE_CREATE_EVENT;
          break;
        }

        // WSAEventSelect also makes the socket non-blocking, which is why connect here and send in
        // HalWrite can return WSAEWOULDBLOCK; Selected records the call so cleanup can undo it.
        Ret = WSAEventSelect(this.FSocket, this.FEvent.Handle, FD_READ | FD_WRITE | FD_CONNECT | FD_CLOSE);
        if (Ret == SOCKET_ERROR)
        {
          Res = wclIrDAErrors.WCL_E_IRDA_UNABLE_SET_EVENT;
          break;
        }
        Selected = true;

        // Auto-reset, so each SetEvent from HalCommunicate releases one WaitOne in HalWrite.
        this.FWriteComplete = wclAutoResetEvent.Create();
        if (this.FWriteComplete == null)
        {
          Res = wclIrDAErrors.WCL_E_IRDA_UNABLE_TO_CREATE_WRITE_EVENT;
          break;
        }

        ParSize = Marshal.SizeOf(typeof(SOCKADDR_IRDA));

        SOCKADDR_IRDA addr = new SOCKADDR_IRDA();
        addr.irdaAddressFamily = AF_IRDA;
        addr.irdaServiceName = this.FService;
        addr.irdaDeviceID = BitConverter.GetBytes(this.FAddress);
     
        Addr = wclHelpers.AllocHGlobal(ParSize);
        if (Addr == IntPtr.Zero)
        {
          Res = Errors.WCL_E_OUT_OF_MEMORY;
          break;
        }

        Marshal.StructureToPtr(addr, Addr, false);

        Handles[0] = Event;
        Handles[1] = this.FEvent;

        Res = 0;
        // WSAEWOULDBLOCK means the connect is pending, so Res stays 0 and the wait below decides;
        // any other error is decoded and the wait is skipped.
        Ret = connect(this.FSocket, Addr, ParSize);
        if (Ret == SOCKET_ERROR)
        {
          Ret = Marshal.GetLastWin32Error();
          if (Ret != WSAEWOULDBLOCK)
            Res = IrDA.IrDADecodeWSAError(Ret);
        }
        if (Res == 0)
        {
          // A result of 0 is the stop event and 1 is the socket event, where a zero FD_CONNECT
          // error leaves Res at 0 and the connection counts as established; WAIT_TIMEOUT means the
          // connect did not finish in time.
          uint Len = wclWaitableSyncObject.WaitAny(Handles, this.Timeout);
          switch (Len)
          {
            case 0:
              Res = Errors.WCL_E_CONNECTION_CLOSED;
              break;
            case 1:
              Ret = WSAEnumNetworkEvents(this.FSocket, this.FEvent.Handle, ref Events);
              if (Ret == SOCKET_ERROR)
                Res = IrDA.IrDADecodeWSAError(Marshal.GetLastWin32Error());
              else if (Events.iErrorCode[FD_CONNECT_BIT] != 0)
                Res = IrDA.IrDADecodeWSAError(Events.iErrorCode[FD_CONNECT_BIT]);
              break;
            case WAIT_TIMEOUT:
              Res = wclIrDAErrors.WCL_E_IRDA_TIMEOUT;
              break;
            default:
              Res = wclIrDAErrors.WCL_E_IRDA_UNEXPECTED;
              break;
          }
        }
      } while (false);

      // Addr is released on every path, but the events are released only on failure, because after
      // a successful connect HalCommunicate and HalWrite still need them.
      if (Addr != IntPtr.Zero)
        Marshal.FreeHGlobal(Addr);

      if (Res != 0)
      {
        if (this.FWriteComplete != null)
        {
          this.FWriteComplete.Dispose();
          this.FWriteComplete = null;
        }

        // The event selection is removed before FEvent is disposed, so the socket is no longer
        // tied to the handle when it closes.
        if (Selected)
          WSAEventSelect(this.FSocket, this.FEvent.Handle, 0);

        if (this.FEvent != null)
        {
          this.FEvent.Dispose();
          this.FEvent = null;
        }
      }

      if (Par != IntPtr.Zero)
        Marshal.FreeHGlobal(Par);

      // On failure the socket is closed and WSACleanup balances the earlier WSAStartup; on success
      // both stay until HalDisconnect.
      if (Res != 0)
      {
        if (this.FSocket != INVALID_SOCKET)
        {
          closesocket(this.FSocket);
          this.FSocket = INVALID_SOCKET;
        }

        WSACleanup();
      }

      return Res;
    }

    /// <summary>
    /// Releases in this order: the write event, the event selection, the event, then the socket;
    /// WSACleanup runs even if no socket is open.
    /// </summary>
    protected override int HalDisconnect()
    {
      if (this.FSocket != INVALID_SOCKET)
      {
        this.FWriteComplete.Dispose();
        this.FWriteComplete = null;

        if (this.FEvent != null)
        {
          WSAEventSelect(this.FSocket, this.FEvent.Handle, 0);
          this.FEvent.Dispose();
          this.FEvent = null;
        }

        closesocket(this.FSocket);
        this.FSocket = INVALID_SOCKET;
      }

      WSACleanup();
      return 0;  
    }

    /// <summary>
    /// Reads SO_RCVBUF through a four-byte unmanaged buffer; Size stays 0 when allocation or
    /// getsockopt fails.
    /// </summary>
    protected override int HalGetReadBufferSize(out uint Size)
    {
      Size = 0;

      IntPtr Par = wclHelpers.AllocHGlobal(4);
      if (Par == IntPtr.Zero)
        return Errors.WCL_E_OUT_OF_MEMORY;

      int Res = 0;

      int Len = 4;
      if (getsockopt(this.FSocket, SOL_SOCKET, SO_RCVBUF, Par, ref Len) == SOCKET_ERROR)
        Res = wclIrDAErrors.WCL_E_IRDA_UNABLE_GET_READ_BUFFER;        
      else
        Size = (uint)Marshal.ReadInt32(Par);

      Marshal.FreeHGlobal(Par);
      return Res;  
    }

    /// <summary>
    /// Same as HalGetReadBufferSize, but for SO_SNDBUF.
    /// </summary>
    protected override int HalGetWriteBufferSize(out uint Size)
    {
      Size = 0;

      IntPtr Par = wclHelpers.AllocHGlobal(4);
      if (Par == IntPtr.Zero)
        return Errors.WCL_E_OUT_OF_MEMORY;

      int Res = 0;

      int Len = 4;
      if (getsockopt(this.FSocket, SOL_SOCKET, SO_SNDBUF, Par, ref Len) == SOCKET_ERROR)
        Res = wclIrDAErrors.WCL_E_IRDA_UNABLE_GET_WRITE_BUFFER;
      else
        Size = (uint)Marshal.ReadInt32(Par);

      Marshal.FreeHGlobal(Par);
      return Res;  
    }

    protected override int HalSetReadBufferSize(uint Size)
    {
      IntPtr Par = wclHelpers.AllocHGlobal(4);
      if (Par == IntPtr.Zero)
        return Errors.WCL_E_OUT_OF_MEMORY;

      int Res = 0;

      // The uint is cast to Int32, so 0x80000000 is written as -2147483648.
      Marshal.WriteInt32(Par, (Int32)Size);
      if (setsockopt(this.FSocket, SOL_SOCKET, SO_RCVBUF, Par, 4) == SOCKET_ERROR)
        Res = wclIrDAErrors.WCL_E_IRDA_UNABLE_SET_READ_BUFFER;

      Marshal.FreeHGlobal(Par);
      return Res;    
    }

    protected override int HalSetWriteBufferSize(uint Size)
    {
      IntPtr Par = wclHelpers.AllocHGlobal(4);
      if (Par == IntPtr.Zero)
        return Errors.WCL_E_OUT_OF_MEMORY;

      int Res = 0;

      Marshal.WriteInt32(Par, (Int32)Size);
      if (setsockopt(this.FSocket, SOL_SOCKET, SO_SNDBUF, Par, 4) == SOCKET_ERROR)
        Res = wclIrDAErrors.WCL_E_IRDA_UNABLE_SET_WRITE_BUFFER;

      Marshal.FreeHGlobal(Par);
      return Res; 
    }

    /// <summary>
    /// Retries send after each would-block, once FD_WRITE reports success. It returns an error when
    /// FD_WRITE carries one, the peer closed (WCL_E_IRDA_DISCONNECTED_BY_REMOTE_DEVICE) or the
    /// connection was disconnected (WCL_E_CONNECTION_CLOSED). Written may be smaller than Data.Length.
    /// </summary>
    protected override int HalWrite(byte[] Data, out uint Written)
    {
      Written = 0;
      if ((Data == null) || (Data.Length == 0))
        return Errors.WCL_E_INVALID_ARGUMENT;

      int Ret; 

      while (true)
      {
        // Each attempt sends the whole Data array from its start; a count smaller than Data.Length
        // still ends the loop and is reported through Written.
        Ret = send(this.FSocket, Data, Data.Length, 0);
        if (Ret != SOCKET_ERROR)
        {
          Written = (uint)Ret;
          break;
        }

        Ret = Marshal.GetLastWin32Error();
        if (Ret != WSAEWOULDBLOCK)
          return IrDA.IrDADecodeWSAError(Ret);

        // Waits with no timeout; it returns only when HalCommunicate sets FWriteComplete on
        // FD_WRITE, on a close, or on the stop event.
        this.FWriteComplete.WaitOne();

        if (this.FWriteResult != 0)
          return this.FWriteResult;
      }

      return 0;
    }

    /// <summary>
    /// Defaults to the IrCOMM service with no open socket; Connect overwrites address, mode and
    /// service.
    /// </summary>
    public ClientConnection()
    {
      this.FAddress = 0;
      this.FMode = wclIrDAConnectionMode.cmIrComm9Wire;
      this.FService = "IrDA:IrCOMM";
      this.FEvent = null;
      this.FSocket = INVALID_SOCKET;
      this.FWriteResult = 0;
      this.FWriteComplete = null;
    }

    /// <summary>
    /// Allowed only while disconnected; Address 0, an empty Service or one longer than 24
    /// characters returns WCL_E_INVALID_ARGUMENT before anything is stored.
    /// </summary>
    public int Connect(wclMessageProcessingMethod MessageProcessing, uint Address, 
      wclIrDAConnectionMode Mode, string Service, uint Timeout)
    {
      if (this.State != wclClientState.csDisconnected)
        return Errors.WCL_E_CONNECTION_ACTIVE;

      if ((Address == 0) || (Service == "") || (Service.Length > IrDA_MAX_SERVICE_LEN))
        return Errors.WCL_E_INVALID_ARGUMENT;          

      this.FAddress = Address;
      this.FMode = Mode;
      this.FService = Service;

      return base.Connect(MessageProcessing, Timeout);
    }

    /// <summary>
    /// These report the values from the last accepted Connect call, or the constructor defaults.
    /// </summary>
    public uint Address
    {
      get { return this.FAddress; }
    }

    public wclIrDAConnectionMode Mode
    {
      get { return this.FMode; }
    }

    public string Service
    {
      get { return this.FService; }
    }
  } // class ClientConnection
}
