namespace wclIrDA
{
	/// <summary>
	/// Called when any IrDA device found during discovering process.
	/// </summary>
	/// <param name="Sender">The object that raised event.</param>
	/// <param name="Device">Holds information about found device.</param>
	public delegate void wclIrDADevicesFoundEvent(object Sender, wclIrDADevice Device);
}
