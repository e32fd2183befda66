/*
 * Public client that wraps a ClientConnection, keeps its connection settings and forwards each
 * call to it. The settings may change only while disconnected and are passed to
 * ClientConnection.Connect when Connect is called. Connection callbacks are turned into this
 * object's events: OnConnect, then OnCreateProcessor on success, OnData for each received block,
 * and on disconnect OnDestroyProcessor, disposal of any remaining processor, then OnDisconnect.
 */
using System;
using System.Net.Sockets;
using wclCommon;
using wclSync;
using wclCommunication;

namespace wclIrDA
{
  public class wclIrDAClient
  {
    private uint FAddress;
    private wclMessageProcessingMethod FMessageProcessing;
    private wclIrDAConnectionMode FMode;
    private string FService;
    private uint FTimeout;
    private wclClientDataConnection FConnection;

    /// <summary>
    /// OnConnect fires first; OnCreateProcessor runs only when Error is 0.
    /// </summary>
    private void ClientConnect(object Sender, int Error)
    {
      DoConnect(Error);
      if (Error == 0)
        DoCreateProcessor(FConnection);
    }

    private void ClientData(object Sender, Byte[] Data)
    {
      DoData(Data);
    }

    /// <summary>
    /// OnDestroyProcessor runs while the processor still exists; a processor that is still attached
    /// afterwards is disposed before OnDisconnect fires.
    /// </summary>
    private void ClientDisconnect(object Sender, int Reason)
    {
      if (this.FConnection.Processor != null)
      {
        DoDestroyProcessor(this.FConnection);
        if (this.FConnection.Processor != null)
          this.FConnection.Processor.Dispose();
      }

      DoDisconnect(Reason);
    }

    protected virtual void DoConnect(int Error)
    {
      if (this.OnConnect != null)
        this.OnConnect(this, Error);
    }

    protected virtual void DoCreateProcessor(wclClientDataConnection Connection)
    {
      if (this.OnCreateProcessor != null)
        this.OnCreateProcessor(this, Connection);
    }

    protected virtual void DoData(Byte[] Data)
    {
      if (this.OnData != null)
        this.OnData(this, Data);
    }

    protected virtual void DoDestroyProcessor(wclClientDataConnection Connection)
    {
      if (this.OnDestroyProcessor != null)
        this.OnDestroyProcessor(this, Connection);
    }

    protected virtual void DoDisconnect(int Reason)
    {
      if (this.OnDisconnect != null)
        this.OnDisconnect(this, Reason);
    }

    /// <summary>
    /// Defaults: Address 0, IrCOMM service and mode, and Timeout 10000; because Address is 0,
    /// Connect returns WCL_E_INVALID_ARGUMENT until Address is set.
    /// </summary>
    public wclIrDAClient()
    {
      this.FAddress = 0;
      this.FMessageProcessing = wclMessageProcessingMethod.mpmPooling;
      this.FService = "IrDA:IrCOMM";
      this.FMode = wclIrDAConnectionMode.cmIrComm9Wire;
      this.FTimeout = 10000;

      this.FConnection = new ClientConnection();

      // These subscriptions route every ClientConnection callback through the private handlers
      // above.
      this.FConnection.OnConnect += new wclClientConnectionConnectEvent(this.ClientConnect);
      this.FConnection.OnData += new wclConnectionDataEvent(this.ClientData);
      this.FConnection.OnDisconnect += new wclClientConnectionDisconnectEvent(this.ClientDisconnect);

      this.OnConnect = null;
      this.OnCreateProcessor = null;
      this.OnData = null;
      this.OnDestroyProcessor = null;
      this.OnDisconnect = null;
    }

    /// <summary>
    /// The finalizer calls Disconnect so that an active connection is shut down when the object is
    /// collected.
    /// </summary>
    ~wclIrDAClient()
    {
      this.Disconnect();
      this.FConnection = null;
    }

    /// <summary>
    /// Validation of Address and Service length happens in ClientConnection.Connect, not in the
    /// property setters.
    /// </summary>
    public int Connect()
    {
      return (this.FConnection as ClientConnection).Connect(this.FMessageProcessing,
        this.FAddress, this.FMode, this.FService, this.FTimeout);
    }

    public int Disconnect()
    {
      return (this.FConnection as ClientConnection).Disconnect();
    }

    public int GetReadBufferSize(out uint Size)
    {
      return (this.FConnection as ClientConnection).GetReadBufferSize(out Size);
    }

    public int GetWriteBufferSize(out uint Size)
    {
      return (this.FConnection as ClientConnection).GetWriteBufferSize(out Size);
    }

    public int SetReadBufferSize(uint Size)
    {
      return (this.FConnection as ClientConnection).SetReadBufferSize(Size);
    }

    public int SetWriteBufferSize(uint Size)
    {
      return (this.FConnection as ClientConnection).SetWriteBufferSize(Size);
    }

    public int Write(Byte[] Data, out uint Written)
    {
      return (this.FConnection as ClientConnection).Write(Data, out Written);
    }

    public wclCustomClientDataProcessor Processor
    {
      get { return this.FConnection.Processor; }
    }

    public wclClientState State
    {
      get { return (this.FConnection as ClientConnection).State; }
    }

    public uint Address
    {
      get { return this.FAddress; }
      // Assigning the current value does nothing even while connected; a different value throws
      // wclEClientActive unless the state is csDisconnected.
      set
      {
        if (value != this.FAddress)
        {
          if (this.State != wclClientState.csDisconnected)
            throw new wclEClientActive("Can not change the Address property because client is connected.");

          this.FAddress = value;
        }
      }
    }

    public wclMessageProcessingMethod MessageProcessing
    {
      get { return this.FMessageProcessing; }
      set
      {
        if (value != this.FMessageProcessing)
        {
          if (this.State != wclClientState.csDisconnected)
            throw new wclEClientActive("Can not change this property because client is connected.");

          this.FMessageProcessing = value;
        }
      }
    }

    public wclIrDAConnectionMode Mode
    {
      get { return this.FMode; }
      set
      {
        if (value != this.FMode)
        {
          if (this.State != wclClientState.csDisconnected)
            throw new wclEClientActive("Can not change the Mode property because client is connected.");

          this.FMode = value;
        }
      }
    }

    public string Service
    {
      get { return this.FService; }
      set
      {
        if (value != this.FService)
        {
          if (this.State != wclClientState.csDisconnected)
            throw new wclEClientActive("Can not change the Service property because client is connected.");

          // Only the empty string is rejected here; a Service longer than 24 characters is
          // accepted now and refused later by Connect.
          if (value == "")
            throw new wclEInvalidArgument("The Service can not be an empty string.");

          this.FService = value;
        }
      }
    }

    public uint Timeout
    {
      get { return this.FTimeout; }
      set
      {
        if (value != this.FTimeout)
        {
          if (this.State != wclClientState.csDisconnected)
            throw new wclEClientActive("Can not change the Timeout property because client is connected.");

          // A Timeout of 0 is rejected; the value is passed to HalConnect's wait for the connect
          // to finish.
          if (value == 0)
            throw new wclEInvalidArgument("The Timeout can not be 0.");

          this.FTimeout = value;
        }
      }
    }

    /// <summary>
    /// Each event is raised through its protected virtual Do method, so a subclass can change or
    /// suppress it by overriding that method.
    /// </summary>
    public event wclClientConnectionConnectEvent OnConnect;
    public event wclClientConnectionProcessorEvent OnCreateProcessor;
    public event wclConnectionDataEvent OnData;
    public event wclClientConnectionProcessorEvent OnDestroyProcessor;
    public event wclClientConnectionDisconnectEvent OnDisconnect;
  } // class wclIrDAClient
}
