namespace wclIrDA
{
	/// <summary>
	/// Called when data received from client.
	/// </summary>
	/// <param name="Sender">The object that raised event.</param>
	/// <param name="Client">wclIrDAServerClientConnection object that corresponds to IrDA connection with client.</param>
	/// <param name="Data">Received data from client.</param>
	public delegate void wclIrDAServerDataEvent(object Sender, wclIrDAServerClientConnection Client, byte[] Data);
}
