namespace wclCommon
{
	/// <summary>
	/// The framework's error codes.
	/// </summary>
	public static class Errors
	{
		/// <summary>
		/// Success is zero, so every caller tests a result against zero.
		/// </summary>
		public const int WCL_E_SUCCESS = 0x00000000; //!< Success.
		public const int WCL_E_INVALID_ARGUMENT = 0x00010000; //!< An argument is invalid.
		public const int WCL_E_OUT_OF_MEMORY = 0x00010001; //!< Not enough memory or system resources.
		public const int WCL_E_CONNECTION_ACTIVE = 0x00030000; //!< The connection is already active.
		public const int WCL_E_CONNECTION_CLOSED = 0x00030006; //!< The connection was closed.
		public const int WCL_E_CONNECTION_NOT_ACTIVE = 0x00030008; //!< The connection is not active.
	}
}
