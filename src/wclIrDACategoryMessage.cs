using wclCommon;

namespace wclIrDA
{
	/// <summary>
	/// Base of the messages that the IrDA components post to their message receivers.
	/// </summary>
	internal class wclIrDACategoryMessage : wclMessage
	{
		/// <summary>
		/// Class's constructor.
		/// </summary>
		/// <param name="Id">The message's identifier within the IrDA category.</param>
		public wclIrDACategoryMessage(byte Id)
			: base(Id, wclMessageCategory.IrDA)
		{
		}
	}
}
