namespace AMPS.Client
{
	/// <summary>
	/// Receives each message that a parser or store hands on.
	/// </summary>
	public interface MessageHandler
	{
		void invoke(Message message);
	}
}
