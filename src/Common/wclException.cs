using System;

namespace wclCommon
{
	/// <summary>
	/// Base of the framework's exceptions.
	/// </summary>
	public class wclException : Exception
	{
		/// <summary>
		/// Class's constructor.
		/// </summary>
		public wclException(String message) : base(message) { }
	}
	/// <summary>
	/// Raised when an argument is invalid.
	/// </summary>
	public class wclEInvalidArgument : wclException
	{
		/// <summary>
		/// Class's constructor.
		/// </summary>
		public wclEInvalidArgument(String message) : base(message) { }
	}
	/// <summary>
	/// Raised when a client can not do something because it is connected.
	/// </summary>
	public class wclEClientActive : wclException
	{
		/// <summary>
		/// Class's constructor.
		/// </summary>
		public wclEClientActive(String message) : base(message) { }
	}
	/// <summary>
	/// Raised when a server can not do something because it is listening.
	/// </summary>
	public class wclEServerActive : wclException
	{
		/// <summary>
		/// Class's constructor.
		/// </summary>
		public wclEServerActive(String message) : base(message) { }
	}
}
