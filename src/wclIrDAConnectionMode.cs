namespace wclIrDA
{
	/// <summary>
	/// Holds IrDA connection mode.
	/// </summary>
	public enum wclIrDAConnectionMode : int
	{
		cmIrComm3Wire = 0, //!< IrCOMM 3-wire mode.
		/// <summary>
		/// Only this mode makes HalAccept set a socket option.
		/// </summary>
		cmIrComm9Wire = 1, //!< IrCOMM 9-wire mode.
		cmIrLpt = 2 //!< IrLPT mode.
	}
}
