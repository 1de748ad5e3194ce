namespace AMPS.Client
{
	/// <summary>
	/// Sees the bytes of every frame a transport sends and receives.
	/// </summary>
	public interface TransportFilter
	{
		void outgoing(byte[] buffer, int offset, int length);
		void incoming(byte[] buffer, int offset, int length);
	}
}
