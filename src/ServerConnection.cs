/*
 * Runs an IrDA listening server on Winsock by filling in the Hal hooks of wclServerDataConnection.
 * HalPrepare starts Winsock, creates the socket, sets IrCOMM mode, binds to the service name,
 * signals FD_ACCEPT through a manual-reset event and starts listening. HalListen then waits on the
 * stop event or that accept event, accepts each pending socket and hands it to
 * CreateNewClientConnection. HalClose undoes the setup. While listening, the AddIasRecord
 * overloads add integer, octet-sequence or string attributes to the IAS database through the
 * IRLMP_IAS_SET socket option.
 */
using System;
using System.Runtime.InteropServices;
using wclSync;
using wclCommunication;
using wclCommon;
using wclIrDA.Api;
using static wclCommon.Api.Win.Socket;
using static wclIrDA.Api.IrDA;

namespace wclIrDA
{
  internal sealed class ServerConnection : wclServerDataConnection
  {
    private const ushort WSA_VERSION = 0x0101;
    private const int AF_IRDA = 26;
    private const int SOCK_STREAM = 1;
    private const int SOL_SOCKET = 0xFFFF;
    private const int SO_REUSEADDR = 0x0004;
    private const int IPPROTO_IRLMP = 0xFF;
    private const int IRLMP_IAS_SET = 0x11;
    private const int IRLMP_IRCOMM = 0x16;
    private const int FD_ACCEPT = 0x08;
    private const int SOCKET_ERROR = -1;
    private const int IrDA_MAX_SERVICE_LEN = 24;
    /// <summary>
    /// Limits for IAS input: names must be shorter than 64 or 256 characters, octet sequences hold
    /// at most 1023 bytes copied into a 1024-byte field, and user strings hold at most 255 bytes.
    /// </summary>
    private const int IAS_MAX_CLASSNAME = 64;
    private const int IAS_MAX_ATTRIBNAME = 256;
    private const int IAS_MAX_OCTET_SEQ = 1023;
    private const int IAS_MAX_WIN2000_OCTET_SEQ = 1024;
    private const int IAS_MAX_USER_STRING = 255;
    private const uint IAS_ATTRIB_INT = 1;
    private const uint IAS_ATTRIB_OCTETSEQ = 2;
    private const uint IAS_ATTRIB_STR = 3;

    private wclIrDAConnectionMode FMode;
    private string FService;
    private wclManualResetEvent FEvent;
    private IntPtr FSocket;

    /// <summary>
    /// Names must be non-empty and strictly shorter than their limit, so a 63-character class name
    /// passes and a 64-character one fails; the Listening state ensures FSocket is open for
    /// setsockopt.
    /// </summary>
    private int CheckIasSetParams(string ClassName, string AttribName)
    {
      if ((ClassName == "") || (ClassName.Length >= IAS_MAX_CLASSNAME))
        return Errors.WCL_E_INVALID_ARGUMENT;
      if ((AttribName == "") || (AttribName.Length >= IAS_MAX_ATTRIBNAME))
        return Errors.WCL_E_INVALID_ARGUMENT;
      if (this.State != wclServerState.ssListening)
        return Errors.WCL_E_CONNECTION_NOT_ACTIVE;

      return 0;  
    }

    /// <summary>
    /// Index 0 of the handles is the stop event and index 1 is the accept event; the loop ends only
    /// on the stop event and always returns 0.
    /// </summary>
    protected override int HalListen(wclEvent Event)
    {
      WSANETWORKEVENTS Events = new WSANETWORKEVENTS();

      wclWaitableSyncObject[] Handles = new wclWaitableSyncObject[2];
      uint Len;

      IntPtr Conn;

      while (true)
      {
        Handles[0] = Event;
        Handles[1] = this.FEvent;

        Len = wclWaitableSyncObject.WaitAny(Handles);
        if (Len == 0) // Close
          break;

        if (Len == 1) // WaitEvent
        {
          // WSAEnumNetworkEvents also clears FEvent; if it fails, this pass accepts nothing.
          if (WSAEnumNetworkEvents(this.FSocket, this.FEvent.Handle, ref Events) == 0)
          {
            if ((Events.lNetworkEvents & FD_ACCEPT) != 0)
            {
              // The peer address is not requested; only a socket that CreateNewClientConnection
              // rejects is closed here.
              Conn = accept(this.FSocket, IntPtr.Zero, IntPtr.Zero);
              if (Conn != INVALID_SOCKET)
              {
                if (this.CreateNewClientConnection(Conn) != 0)
                  closesocket(Conn); 
              }                  
            }
          }
        }
      }

      return 0; 
    }

    /// <summary>
    /// Removes the event selection before disposing the event, closes the socket, and always calls
    /// WSACleanup to balance HalPrepare.
    /// </summary>
    protected override int HalClose()
    {
      if (this.FSocket != INVALID_SOCKET)
      {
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

    protected override wclServerClientConnection HalCreateClient()
    {
      return new wclIrDAServerClientConnection();
    }

    protected override int HalPrepare()
    {
      // IrLPT is rejected before WSAStartup, so this early return needs no cleanup.
      if (this.FMode == wclIrDAConnectionMode.cmIrLpt)
        return wclIrDAErrors.WCL_E_IRDA_WRONG_CONNECTION_MODE;

      WSADATA d = new WSADATA();

      int Res;
      
      Res = IrDA.IrDADecodeWSAError(WSAStartup(WSA_VERSION, ref d));
      if (Res != 0)
        return Res;

      IntPtr Par;
      int ParSize;
      int Ret;

      do
      {
        this.FSocket = socket(AF_IRDA, SOCK_STREAM, 0);
        if (this.FSocket ==  INVALID_SOCKET)
        {
          Res = wclIrDAErrors.WCL_E_IRDA_UNABLE_CREATE_SOCKET;
          break;
        }

        Ret = 0;

        // If allocation fails, Ret becomes -1, equal to SOCKET_ERROR, so the failure is reported
        // as WCL_E_IRDA_UNABLE_SET_MODE.
        Par = wclHelpers.AllocHGlobal(4);
        if (Par == IntPtr.Zero)
          Ret = -1;
        else
        {
          // disable waring CS0162    
          #pragma warning disable 0162

          Marshal.WriteInt32(Par, 1);

          setsockopt(this.FSocket, SOL_SOCKET, SO_REUSEADDR, Par, 4);
          // cmIrLpt also yields -1; any other mode leaves Ret at 0 and sets no IRLMP option.
          switch (this.FMode)
          {
            case wclIrDAConnectionMode.cmIrComm9Wire:
              Ret = setsockopt(this.FSocket, IPPROTO_IRLMP, IRLMP_IRCOMM, Par, 4);
              break;
            case wclIrDAConnectionMode.cmIrLpt:
              Ret = -1;
              break;
          }

          #pragma warning restore 0162

          // free parameters for options
          Marshal.FreeHGlobal(Par);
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

        ParSize = Marshal.SizeOf(typeof(SOCKADDR_IRDA));

        // Only the family and service name are set, so the bind publishes the service name on the
        // local stack.
        SOCKADDR_IRDA addr = new SOCKADDR_IRDA();
        addr.irdaAddressFamily = AF_IRDA;
        addr.irdaServiceName = this.FService;

        // Par is reused for the address structure; the option buffer above was already freed.
        Par = wclHelpers.AllocHGlobal(ParSize);
        if (Par == IntPtr.Zero)
        {
          Res = Errors.WCL_E_OUT_OF_MEMORY;
          break;
        }

        Marshal.StructureToPtr(addr, Par, false);

        // Bind 
        Ret = bind(this.FSocket, Par, ParSize);
        if (Ret == SOCKET_ERROR)
          Res = IrDA.IrDADecodeWSAError(Marshal.GetLastWin32Error());
        else
        {
          addr = (SOCKADDR_IRDA)(Marshal.PtrToStructure(Par, typeof(SOCKADDR_IRDA)));

          // Configure socket in Event mode
          Ret = WSAEventSelect(this.FSocket, this.FEvent.Handle, FD_ACCEPT);
          if (Ret == SOCKET_ERROR)
            Res = wclIrDAErrors.WCL_E_IRDA_UNABLE_SET_EVENT;
          else
          {
            // Listen socket
            Ret = listen(this.FSocket, 0);
            if (Ret == SOCKET_ERROR)
            {
              Res = IrDA.IrDADecodeWSAError(Marshal.GetLastWin32Error());
            }
            else
            {
              Res = 0;
            }

            // If listen fails, the event selection is removed before the failure cleanup disposes
            // FEvent.
            if (Res != 0)
              WSAEventSelect(this.FSocket, this.FEvent.Handle, 0);
          }
        }

        // Reached after the bind attempt whatever its result; earlier breaks leave no buffer held.
        Marshal.FreeHGlobal(Par);
      } while (false);

      // On any failure the event and socket are released and WSACleanup balances the earlier
      // WSAStartup.
      if (Res != 0)
      {
        if (this.FEvent != null)
        {
          this.FEvent.Dispose();
          this.FEvent = null;
        }

        if (this.FSocket != INVALID_SOCKET)
        {
          closesocket(this.FSocket);
          this.FSocket = INVALID_SOCKET;
        }

        WSACleanup();
      }

      return Res;  
    }

    public ServerConnection()
    {
      this.FMode = wclIrDAConnectionMode.cmIrComm9Wire;
      this.FService = "IrDA:IrCOMM";
      this.FEvent = null;
      this.FSocket = INVALID_SOCKET;
    }

    public int AddIasRecord(string ClassName, string AttribName, int Value)
    {
      int R = this.CheckIasSetParams(ClassName, AttribName);
      if (R == 0)
      {
        IAS_SET_INT r = new IAS_SET_INT();
        r.irdaClassName = ClassName;
        r.irdaAttribName = AttribName;
        r.irdaAttribType = IAS_ATTRIB_INT;
        r.Value = Value;
        r.Dummy = new Byte[1022];

        // The record is marshalled into an unmanaged buffer of its full marshalled size and passed
        // with that size as the option length.
        int Len = Marshal.SizeOf(typeof(IAS_SET_INT));
        IntPtr Buffer = wclHelpers.AllocHGlobal(Len);
        if (Buffer == IntPtr.Zero)
          R = Errors.WCL_E_OUT_OF_MEMORY;
        else
        {
          Marshal.StructureToPtr(r, Buffer, false);
          if (setsockopt(this.FSocket, IPPROTO_IRLMP, IRLMP_IAS_SET, Buffer, Len) == SOCKET_ERROR)
            R = IrDA.IrDADecodeWSAError(Marshal.GetLastWin32Error());

          Marshal.FreeHGlobal(Buffer);
        }
      }

      return R;
    }

    public int AddIasRecord(string ClassName, string AttribName, Byte[] Value)
    {
      int R = this.CheckIasSetParams(ClassName, AttribName);
      if (R == 0)
      {
        // Null or more than 1023 bytes is rejected; an empty array passes and gives Len 0.
        if ((Value == null) || (Value.Length > IAS_MAX_OCTET_SEQ))
          R = Errors.WCL_E_INVALID_ARGUMENT;
        else
        {
          IAS_SET_SEQUENCE r = new IAS_SET_SEQUENCE();
          r.irdaClassName = ClassName;
          r.irdaAttribName = AttribName;
          r.irdaAttribType = IAS_ATTRIB_OCTETSEQ;
          // The length fits UInt16 because it is at most 1023; the bytes go into the front of a
          // 1024-byte field and the rest stays zero.
          r.Len = (UInt16)Value.Length;
          r.OctetSeq = new Byte[IAS_MAX_WIN2000_OCTET_SEQ];
          
          for (UInt16 i = 0; i < Value.Length; i++)
            r.OctetSeq[i] = Value[i];

          int Len = Marshal.SizeOf(typeof(IAS_SET_SEQUENCE));
          IntPtr Buffer = wclHelpers.AllocHGlobal(Len);
          if (Buffer == IntPtr.Zero)
            R = Errors.WCL_E_OUT_OF_MEMORY;
          else
          {
            Marshal.StructureToPtr(r, Buffer, false);
            if (setsockopt(this.FSocket, IPPROTO_IRLMP, IRLMP_IAS_SET, Buffer, Len) == SOCKET_ERROR)
              R = IrDA.IrDADecodeWSAError(Marshal.GetLastWin32Error());

            Marshal.FreeHGlobal(Buffer);
          }
        }
      }

      return R;
    }

    public int AddIasRecord(string ClassName, string AttribName, wclIrDACharSet CharSet, Byte[] Value)
    {
      int R = this.CheckIasSetParams(ClassName, AttribName);
      if (R == 0)
      {
        // At most 255 bytes are allowed, which fits the Byte length field and the Byte loop index.
        // The bytes are passed unchanged, and CharSet is written into the record (csUnicode as
        // LmCharSetUNICODE).
        if ((Value == null) || (Value.Length > IAS_MAX_USER_STRING))
          R = Errors.WCL_E_INVALID_ARGUMENT;
        else
        {
          IAS_SET_STRING r = new IAS_SET_STRING();
          r.irdaClassName = ClassName;
          r.irdaAttribName = AttribName;
          r.irdaAttribType = IAS_ATTRIB_STR;
          r.Len = (Byte)Value.Length;
          r.charSet = (CharSet == wclIrDACharSet.csUnicode) ? LmCharSetUNICODE : (Byte)CharSet;
          // The string field holds 256 bytes, one more than the accepted maximum of 255.
          r.UsrStr = new Byte[IAS_MAX_USER_STRING + 1];

          for (Byte i = 0; i < Value.Length; i++)
            r.UsrStr[i] = Value[i];

          r.Dummy = new Byte[768];

          int Len = Marshal.SizeOf(typeof(IAS_SET_STRING));
          IntPtr Buffer = wclHelpers.AllocHGlobal(Len);
          if (Buffer == IntPtr.Zero)
            R = Errors.WCL_E_OUT_OF_MEMORY;
          else
          {
            Marshal.StructureToPtr(r, Buffer, false);
            if (setsockopt(this.FSocket, IPPROTO_IRLMP, IRLMP_IAS_SET, Buffer, Len) == SOCKET_ERROR)
              R = IrDA.IrDADecodeWSAError(Marshal.GetLastWin32Error());

            Marshal.FreeHGlobal(Buffer);
          }
        }
      }

      return R;
    }

    public int Listen(wclMessageProcessingMethod MessageProcessing, 
      wclIrDAConnectionMode Mode, string Service)
    {
      // Allowed only while stopped; an empty or over-24-character Service and IrLPT mode are
      // rejected before anything is stored.
      if (this.State != wclServerState.ssStopped)
        return Errors.WCL_E_CONNECTION_ACTIVE;

      if ((Service == "") || (Service.Length > IrDA_MAX_SERVICE_LEN))
        return Errors.WCL_E_INVALID_ARGUMENT;

      if (Mode == wclIrDAConnectionMode.cmIrLpt)
        return wclIrDAErrors.WCL_E_IRDA_WRONG_CONNECTION_MODE;
         
      this.FMode = Mode;
      this.FService = Service;

      return base.Listen(MessageProcessing);
    }

    public wclIrDAConnectionMode Mode
    {
      get { return this.FMode; }
    }

    public string Service
    {
      get { return this.FService; }
    }
  } // class ServerConnection
}
