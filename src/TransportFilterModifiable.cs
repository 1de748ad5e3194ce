namespace AMPS.Client
{
	/// <summary>
	/// Gets the bytes of every frame a transport sends and receives, and may change them or hand
	/// back other bytes in their place.
	/// </summary>
	public interface TransportFilterModifiable
	{
		void outgoing(ref byte[] buffer, ref int offset, ref int length);
		void incoming(ref byte[] buffer, ref int offset, ref int length);
	}
}
