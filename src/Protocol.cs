namespace AMPS.Client
{
	/// <summary>
	/// A message format: allocates its messages and the parser that reads its frames.
	/// </summary>
	public interface Protocol
	{
		Message allocateMessage();
		ProtocolParser getMessageStream();
	}
}
