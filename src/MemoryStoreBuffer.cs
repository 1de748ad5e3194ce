/*
 * Backs a block publish store with a growable in-memory byte array and a single cursor. The
 * sequential put and get methods work at _position and advance it by the size of the value, while
 * the overloads that take a position leave the cursor alone. Multi-byte values are encoded by the
 * Utilities helpers, and getBytes hands out views into the array rather than copies.
 */
using AMPS.Client;
using AMPS.Client.Fields;

namespace AMPS.Client
{
	public class MemoryStoreBuffer : BlockPublishStore.Buffer
	{
		protected byte[] _buffer;
		public long _position;
		protected Store _store;

		internal MemoryStoreBuffer() : base() {
			
		}

		
		public MemoryStoreBuffer(int initialSize, int blockSize_) {
			// The buffer starts at initialSize blocks of blockSize_ bytes each, e.g. 4 blocks of
			// 256 bytes give 1024 bytes.
			setSize(initialSize * blockSize_);
		}
		public long getSize() {
			return _buffer == null ? 0 : _buffer.Length;
		}
		/// <summary>
		/// The buffer only grows: a smaller size is ignored, and a larger one copies the existing
		/// bytes into the new array, so earlier offsets stay valid.
		/// </summary>
		public void setSize(long newSize_) {
			if (_buffer == null) {
				_buffer = new byte[newSize_];
			} else if (newSize_ > _buffer.Length) {
				byte[] newBuffer = new byte[newSize_];
				System.Array.Copy(_buffer, newBuffer, _buffer.Length);
				_buffer = newBuffer;
			}
		}

		public long getPosition() {
			// Reports 0 before any array exists, whatever value _position holds.
			return _buffer == null ? 0 : _position;
		}
		public void setPosition(long position_) {
			this._position = position_;
		}
		public void putByte(byte b) {
			_buffer[_position++] = b;
		}
		public byte getByte() {
			return _buffer[_position++];
		}
		public void putInt(int i) {
			Utilities.writeInt32(i, _buffer, _position);
			_position += 4;
		}
		
		public void putInt(long position, int intValue)
		{
			Utilities.writeInt32(intValue, this._buffer, position);
		}

		public int getInt() {
			// The cursor moves first and the read uses the old position, so the net effect matches
			// reading and then advancing.
			_position += 4;
			return Utilities.readInt32(_buffer, _position - 4);
		}
		public int getInt(long position) {
			return Utilities.readInt32(_buffer, position);
		}
		public void putLong(long l) {
			Utilities.writeLong64(l, _buffer, _position);
			_position += 8;
		}
		
		
		public void putLong(long position, long longValue)
		{
			Utilities.writeLong64(longValue, this._buffer, position);
		}

		public long getLong() {
			_position += 8;
			return Utilities.readLong64(_buffer, _position - 8);
		}
		public void putUlong(ulong l) {
			Utilities.writeLong64((long) l, _buffer, _position);
			_position += 8;
		}
		
		public void putUlong(long position, ulong ulongValue)
		{
			Utilities.writeLong64((long) ulongValue, this._buffer, position);
		}

		public ulong getUlong() {
			_position += 8;
			return (ulong) Utilities.readLong64(_buffer, _position - 8);
		}
		public void putBytes(BlockPublishStore.ByteSequence bytes) {
			System.Array.Copy(bytes.array, bytes.offset, _buffer, _position, bytes.len);
			_position += bytes.len;
		}
		public void getBytes(BlockPublishStore.ByteSequence outBytes) {
			// outBytes.len must already be set. The sequence is pointed at the internal array, so
			// later writes to the array show through it.
			outBytes.array = _buffer;
			outBytes.offset = _position;
			_position += outBytes.len;
		}
		public void putBytes(byte[] buffer, int position, int length) {
			System.Array.Copy(buffer, position, _buffer, _position, length);
			_position += length;
		}
		public void getBytes(Field outField, int length) {
			outField.length = length;
			// With a zero or negative length, the field's buffer and position stay as they were
			// and the cursor does not move.
			if (outField.length > 0) {
				// setting the buffer after the length
				// because set() implementors might check the length in determining
				// the buffer security
				outField.buffer = _buffer;
				outField.position = (int) _position;
				_position += outField.length;
			}
		}
		public void zero(long offset, int length)
		{
			// Clears length bytes starting at offset without moving the cursor.
			for (long i = 0; i < length; i++){
				_buffer[offset + i] = 0;
			}
		}
	}
}
