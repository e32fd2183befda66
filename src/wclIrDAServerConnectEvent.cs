namespace wclIrDA
{
	/// <summary>
	/// Called when client connects to server.
	/// </summary>
	/// <param name="Sender">The object that raised event.</param>
	/// <param name="Client">wclIrDAServerClientConnection object that corresponds to IrDA connection with client.</param>
	/// <param name="Error">Error code. If server successfully accept new connection Error is wclCommon.Errors.WCL_E_SUCCESS.</param>
	public delegate void wclIrDAServerConnectEvent(object Sender, wclIrDAServerClientConnection Client, int Error);
}
