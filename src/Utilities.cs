using System;
using System.Buffers.Binary;

namespace AMPS.Client
{
	/// <summary>
	/// Big-endian integer reads and writes at an offset of a byte array, and a CRC-32.
	/// </summary>
	public static class Utilities
	{
		public static void writeInt32(int value, byte[] buffer, long offset)
		{
			BinaryPrimitives.WriteInt32BigEndian(buffer.AsSpan((int) offset), value);
		}
		public static int readInt32(byte[] buffer, long offset)
		{
			return BinaryPrimitives.ReadInt32BigEndian(buffer.AsSpan((int) offset));
		}
		public static void writeLong64(long value, byte[] buffer, long offset)
		{
			BinaryPrimitives.WriteInt64BigEndian(buffer.AsSpan((int) offset), value);
		}
		public static long readLong64(byte[] buffer, long offset)
		{
			return BinaryPrimitives.ReadInt64BigEndian(buffer.AsSpan((int) offset));
		}

		/// <summary>
		/// A checksum that can be computed over several pieces: update takes what the last call
		/// returned, init gives the value to start from.
		/// </summary>
		public interface CRC32
		{
			long init();
			long update(long crc, byte[] buffer, int position, int length);
		}

		/// <summary>
		/// The standard CRC-32 (reflected polynomial 0xEDB88320); each update returns the
		/// finished checksum of everything so far.
		/// </summary>
		public class DefaultCRC32 : CRC32
		{
			public long init()
			{
				return 0;
			}
			public long update(long crc, byte[] buffer, int position, int length)
			{
				uint c = ~(uint) crc;
				for (int i = position; i < position + length; i++) {
					c ^= buffer[i];
					for (int bit = 0; bit < 8; bit++) {
						c = (c & 1) != 0 ? (c >> 1) ^ 0xEDB88320 : c >> 1;
					}
				}
				return ~c;
			}
		}
	}
}
