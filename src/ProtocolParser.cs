namespace AMPS.Client
{
	/// <summary>
	/// Turns the bytes of one frame into messages and hands each to the listener.
	/// </summary>
	public interface ProtocolParser
	{
		void process(SimpleReadBuffer buffer, int remainingBytes, MessageHandler listener);
	}
}
