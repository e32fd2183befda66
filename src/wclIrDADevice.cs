using System;

namespace wclIrDA
{
	/// <summary>
	/// Holds IrDA device hints.
	/// </summary>
	[Flags]
	public enum wclIrDAHint : int
	{
		/// <summary>
		/// The low byte matches hint byte 1 and the next byte matches hint byte 2 shifted left by
		/// 8. For example, LM_HB2_OBEX 0x20 &lt;&lt; 8 = 0x1000 = ihObex.
		/// </summary>
		ihPnp = 0x01, //!< The device supports the IrDA Plug and Play or IrDA PnP extensions through the use of the Information Access Service (IAS) database.
		ihPda = 0x02 ,//!< The device is a PDA or palmtop.
		ihComputer = 0x04, //!< The device is some type of computer (inclusive of laptop, PC).
		ihPrinter = 0x08, //!< The device(or some connected part of it) is a printer.
		ihModem = 0x10, //!< The device(or some connected part of it) is a wireline public telephone network(PSTN) access line.
		ihFax = 0x20, //!< The device(or some connected part of it) is a facsimile machine.
		ihLan = 0x40, //!< The device(or some connected part of it) is a wireline LAN access point.
		/// <summary>
		/// Telephony is bit 0 of hint byte 2, 0x01 &lt;&lt; 8 = 0x100, yet this member is 0x80,
		/// which lines up with LM_HB_Extension in hint byte 1 instead.
		/// </summary>
		ihTelephony = 0x80, //!< The device(or some connected part of it) is a telephone.
		ihFileServer = 0x100, //!< The device(or some connected part of it) is a filesystem.
		ihComm = 0x200, //!< The device(or some connected part of it) supports the IrCOMM protocol.
		ihMessage = 0x400, //!< The device(or some connected part of it) supports Message exchange per the IrMC specification.
		ihHttp = 0x800, //!< The device(or some connected part of it) is an HTTP server.
		ihObex = 0x1000 //!< The device supports object exchange(OBEX) services for push model operations.
	}
	/// <summary>
	/// Holds IrDA device data.
	/// </summary>
	public struct wclIrDADevice
	{
		/// <summary>
		/// Address uses the same 4-byte device ID encoding as the connection's Address property.
		/// </summary>
		public uint Address; //!< Device address.
		public string Name; //!< Device name.
		public wclIrDAHint Hints; //!< Device hints.
		public wclIrDACharSet CharSet; //!< Device name charset.
	}
}
