using System;

namespace wclIrDA
{
	/// <summary>
	/// Holds IrDA attribute type.
	/// </summary>
	public enum wclIrDAAttributeType : int
	{
		/// <summary>
		/// No explicit values are given, so the members are numbered 0, 1 and 2 in declaration
		/// order.
		/// </summary>
		atInteger,  //!< Integer value.
		atSequence, //!< Array of by values.
		atString//!< String value.
	}
	/// <summary>
	/// Holds IrDA attribute value charset.
	/// </summary>
	public enum wclIrDACharSet : int
	{
		csAscii = 0, //!< The default code page for US English operating systems is 1252.
		csIso8859_1 = 1, //!< Latin 1 ISO.
		csIso8859_2 = 2, //!< Latin II ISO.
		csIso8859_3 = 3, //!< Latin 3 ISO.
		csIso8859_4 = 4, //!< Baltic ISO.
		csIso8859_5 = 5, //!< Cyrillic ISO.
		csIso8859_6 = 6, //!< Arabic ISO.
		csIso8859_7 = 7, //!< Greek ISO.
		csIso8859_8 = 8, //!< Hebrew ISO.
		csIso8859_9 = 9, //!< Turkish ISO.
		/// <summary>
		/// csUnicode is 10 here, while the native charset value is 0xFF, so converting between them
		/// needs an explicit mapping rather than a cast.
		/// </summary>
		csUnicode = 10, //!< Unicode.
	}
	/// <summary>
	/// Holds IR attribute structure.
	/// </summary>
	public struct wclIrDAAttribute
	{
		public wclIrDAAttributeType ValueType; //!< Value type.
		public int IntegerValue; //!< The value if Type is atInteger.
		public byte[] SequenceValue; //!< The value if Type is atSequence.
		public string StringValue; //!< The value if Type is atString.
		/// <summary>
		/// CharSet is relevant only when ValueType is atString.
		/// </summary>
		public wclIrDACharSet CharSet; //!< Value charset if Type is atString.
	}
}
