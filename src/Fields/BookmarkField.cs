namespace AMPS.Client.Fields
{
	/// <summary>
	/// A bookmark "publisherId|sequence|"; a bookmark without '|', such as a timestamp, has
	/// publisher and sequence 0.
	/// </summary>
	public class BookmarkField : Field
	{
		public BookmarkField()
		{
		}

		public BookmarkField(byte[] buffer, int position, int length)
		{
			set(buffer, position, length);
		}

		public ulong getPublisherId()
		{
			return firstBar() < 0 ? 0 : numberAt(position);
		}
		public ulong getSequenceNumber()
		{
			int bar = firstBar();
			return bar < 0 ? 0 : numberAt(bar + 1);
		}

		/// <summary>
		/// The offset of the first '|', or -1 when there is none.
		/// </summary>
		private int firstBar()
		{
			for (int i = position; i < position + length; i++) {
				if (buffer[i] == (byte) '|') {
					return i;
				}
			}
			return -1;
		}
		/// <summary>
		/// The value of the digits that start at offset i.
		/// </summary>
		private ulong numberAt(int i)
		{
			ulong value = 0;
			for (; i < position + length && buffer[i] >= (byte) '0' && buffer[i] <= (byte) '9'; i++) {
				value = value * 10 + (ulong) (buffer[i] - (byte) '0');
			}
			return value;
		}
	}
}
