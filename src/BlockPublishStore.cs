using System;
using System.Collections.Generic;
using System.Text;
using AMPS.Client.Exceptions;
using AMPS.Client.Fields;

namespace AMPS.Client
{
	/// <summary>
	/// A publish store that keeps each message in a chain of fixed-size blocks of a Buffer. Every
	/// block starts with a header: the next block of the chain (its index plus one, 0 at the end)
	/// and, in the first block only, the sequence number, command, topic length and data length.
	/// The topic and then the data follow the header, across as many blocks as they need. A block
	/// with sequence 0 that no chain reaches is free.
	/// </summary>
	public abstract class BlockPublishStore : Store, IDisposable
	{
		/// <summary>
		/// The bytes a store keeps its blocks in.
		/// </summary>
		public interface Buffer
		{
			long getSize();
			void setSize(long newSize);
			long getPosition();
			void setPosition(long position);
			void putByte(byte b);
			byte getByte();
			void putInt(int i);
			void putInt(long position, int intValue);
			int getInt();
			int getInt(long position);
			void putLong(long l);
			void putLong(long position, long longValue);
			long getLong();
			void putUlong(ulong l);
			void putUlong(long position, ulong ulongValue);
			ulong getUlong();
			void putBytes(ByteSequence bytes);
			void getBytes(ByteSequence outBytes);
			void putBytes(byte[] buffer, int position, int length);
			void getBytes(Field outField, int length);
			void zero(long offset, int length);
		}

		/// <summary>
		/// len bytes of array from offset.
		/// </summary>
		public class ByteSequence
		{
			public byte[] array;
			public long offset;
			public int len;
		}

		// next block, sequence, command, topic length, data length
		private const int HeaderSize = 4 + 8 + 4 + 4 + 4;

		private Buffer _buffer;
		private int _blockSize;
		private long _capacityBlocks;
		private bool _errorOnPublishGap;
		// the first blocks of the kept messages, oldest first
		protected List<long> _usedList;
		private Queue<long> _freeList = new Queue<long>();
		private ulong _lastSequence;
		private ulong _lastPersisted;

		protected BlockPublishStore(Buffer buffer, int initialCapacity, bool errorOnPublishGap, int blockSize)
		{
			_buffer = buffer;
			_blockSize = blockSize;
			_capacityBlocks = Math.Max(1, (initialCapacity + blockSize - 1) / blockSize);
			_errorOnPublishGap = errorOnPublishGap;
		}

		/// <summary>
		/// Grows the buffer by the initial capacity and frees the new blocks, when no block is free.
		/// </summary>
		protected void growFreeListIfEmpty()
		{
			if (_freeList.Count > 0) {
				return;
			}
			long blocks = _buffer.getSize() / _blockSize;
			_buffer.setSize((blocks + _capacityBlocks) * _blockSize);
			for (long b = blocks; b < blocks + _capacityBlocks; b++) {
				_freeList.Enqueue(b);
			}
		}

		/// <summary>
		/// Rebuilds the used and free lists and the last sequence number from the blocks in the
		/// buffer.
		/// </summary>
		protected void recover()
		{
			long blocks = _buffer.getSize() / _blockSize;
			bool[] used = new bool[blocks];
			SortedList<ulong, long> firsts = new SortedList<ulong, long>();
			for (long b = 0; b < blocks; b++) {
				ulong sequence = sequenceOf(b);
				if (sequence != 0) {
					firsts.Add(sequence, b);
					for (long next = b; next >= 0; next = nextOf(next)) {
						used[next] = true;
					}
					_lastSequence = Math.Max(_lastSequence, sequence);
				}
			}
			_usedList = new List<long>(firsts.Values);
			_freeList.Clear();
			for (long b = 0; b < blocks; b++) {
				if (!used[b]) {
					_freeList.Enqueue(b);
				}
			}
		}

		public ulong store(Message message)
		{
			ulong sequence = ++_lastSequence;
			byte[] text = Encoding.UTF8.GetBytes(sequence.ToString());
			message._Sequence.set(text, 0, text.Length);
			Field topic = message._Topic, data = message._Data;
			byte[] payload = new byte[topic.length + data.length];
			topic.buffer.AsSpan(topic.position, topic.length).CopyTo(payload);
			data.buffer.AsSpan(data.position, data.length).CopyTo(payload.AsSpan(topic.length));

			int room = _blockSize - HeaderSize;
			int count = Math.Max(1, (payload.Length + room - 1) / room);
			long[] chain = new long[count];
			for (int i = 0; i < count; i++) {
				growFreeListIfEmpty();
				chain[i] = _freeList.Dequeue();
			}
			for (int i = 0; i < count; i++) {
				_buffer.setPosition(chain[i] * _blockSize);
				_buffer.putInt(i + 1 < count ? (int) chain[i + 1] + 1 : 0);
				if (i == 0) {
					_buffer.putUlong(sequence);
					_buffer.putInt((int) message.getCommand());
					_buffer.putInt(topic.length);
					_buffer.putInt(data.length);
				}
				_buffer.setPosition(chain[i] * _blockSize + HeaderSize);
				_buffer.putBytes(payload, i * room, Math.Min(room, payload.Length - i * room));
			}
			_usedList.Add(chain[0]);
			return sequence;
		}

		/// <summary>
		/// Hands each kept message, oldest first, to the handler as one reused JSONMessage.
		/// </summary>
		public void replay(MessageHandler handler)
		{
			Message message = new JSONMessage(Encoding.UTF8, Encoding.UTF8);
			ByteSequence chunk = new ByteSequence();
			foreach (long first in _usedList) {
				_buffer.setPosition(first * _blockSize + 4);
				ulong sequence = _buffer.getUlong();
				Message.Commands command = (Message.Commands) _buffer.getInt();
				int topicLength = _buffer.getInt();
				byte[] payload = new byte[topicLength + _buffer.getInt()];
				int done = 0;
				for (long b = first; b >= 0; b = nextOf(b)) {
					_buffer.setPosition(b * _blockSize + HeaderSize);
					chunk.len = Math.Min(_blockSize - HeaderSize, payload.Length - done);
					_buffer.getBytes(chunk);
					Array.Copy(chunk.array, chunk.offset, payload, done, chunk.len);
					done += chunk.len;
				}
				message.reset();
				message.setCommand(command);
				message._Topic.set(payload, 0, topicLength);
				message._Data.set(payload, topicLength, payload.Length - topicLength);
				byte[] text = Encoding.UTF8.GetBytes(sequence.ToString());
				message._Sequence.set(text, 0, text.Length);
				handler.invoke(message);
			}
		}

		/// <summary>
		/// Zeroes and frees the blocks of every message up to sequence. When gap errors are on and
		/// the oldest message kept is more than one past sequence, throws StoreException instead.
		/// </summary>
		public virtual void discardUpTo(ulong sequence)
		{
			if (getErrorOnPublishGap() && _usedList.Count > 0 && sequenceOf(_usedList[0]) > sequence + 1) {
				throw new StoreException("discarding up to " + sequence + " leaves a gap before "
					+ sequenceOf(_usedList[0]));
			}
			while (_usedList.Count > 0 && sequenceOf(_usedList[0]) <= sequence) {
				for (long b = _usedList[0], next; b >= 0; b = next) {
					next = nextOf(b);
					_buffer.zero(b * _blockSize, _blockSize);
					_freeList.Enqueue(b);
				}
				_usedList.RemoveAt(0);
			}
			_lastPersisted = sequence;
		}

		public long unpersistedCount()
		{
			return _usedList.Count;
		}
		public ulong getLastPersisted()
		{
			return _lastPersisted;
		}
		public virtual bool getErrorOnPublishGap()
		{
			return _errorOnPublishGap;
		}
		public virtual void Dispose()
		{
		}

		private ulong sequenceOf(long block)
		{
			_buffer.setPosition(block * _blockSize + 4);
			return _buffer.getUlong();
		}
		/// <summary>
		/// The next block of the chain, or -1 at its end.
		/// </summary>
		private long nextOf(long block)
		{
			return _buffer.getInt(block * _blockSize) - 1;
		}
	}
}
