using System;
using System.Runtime.InteropServices;

namespace wclCommon
{
	/// <summary>
	/// Helper routines.
	/// </summary>
	public static class wclHelpers
	{
		/// <summary>
		/// Allocates unmanaged memory.
		/// </summary>
		/// <param name="Size">The size in bytes.</param>
		/// <returns>The memory, or IntPtr.Zero when none can be had.</returns>
		public static IntPtr AllocHGlobal(int Size)
		{
			try
			{
				return Marshal.AllocHGlobal(Size);
			}
			catch (OutOfMemoryException)
			{
				return IntPtr.Zero;
			}
		}
	}

	/// <summary>
	/// Tells the operating system's edition.
	/// </summary>
	public static class wclOsVersion
	{
		/// <summary>
		/// True on Windows IoT. The framework runs on desktop and server systems, where it is false.
		/// </summary>
		public static bool IsWinIot
		{
			get { return false; }
		}
	}
}
