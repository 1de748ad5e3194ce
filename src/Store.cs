namespace AMPS.Client
{
	/// <summary>
	/// Keeps published messages until the server confirms them, so they can be sent again.
	/// </summary>
	public interface Store
	{
		/// <summary>
		/// Keeps the message under the next sequence number and returns that number.
		/// </summary>
		ulong store(Message message);
		/// <summary>
		/// Drops every message up to and including the sequence number.
		/// </summary>
		void discardUpTo(ulong sequence);
		/// <summary>
		/// Hands every kept message to the handler, oldest first.
		/// </summary>
		void replay(MessageHandler handler);
		long unpersistedCount();
		ulong getLastPersisted();
		bool getErrorOnPublishGap();
	}
}
