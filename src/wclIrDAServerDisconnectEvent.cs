namespace wclIrDA
{
	/// <summary>
	/// Called when server close client connection.
	/// </summary>
	/// <param name="Sender">The object that raised event.</param>
	/// <param name="Client">wclIrDAServerClientConnection object that corresponds to IrDA connection with client.</param>
	/// <param name="Reason">Specifies reason why connection was closed.</param>
	public delegate void wclIrDAServerDisconnectEvent(object Sender, wclIrDAServerClientConnection Client, int Reason);
}
