namespace AMPS.Client
{
	/// <summary>
	/// A cursor over received bytes; the reader thread points Buffer at each frame it reads.
	/// </summary>
	public class SimpleReadBuffer
	{
		public byte[] Buffer { get; set; }
		public int Position { get; set; }

		public byte ReadByte()
		{
			return Buffer[Position++];
		}
		public byte PeekByte(int index)
		{
			return Buffer[index];
		}
		public void put(int index, byte value)
		{
			Buffer[index] = value;
		}
	}
}
