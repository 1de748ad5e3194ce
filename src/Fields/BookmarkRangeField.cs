using System.Text;

namespace AMPS.Client.Fields
{
	/// <summary>
	/// A bookmark range such as "[start:end]" or "(start:end)": '[' or ']' marks an inclusive end,
	/// '(' or ')' an exclusive one. Start and end point into this field's own buffer, so editing
	/// the buffer moves them too.
	/// </summary>
	public class BookmarkRangeField : BookmarkField
	{
		// bytes the buffer can hold
		private int _capacity;
		/// <summary>
		/// Offset of the open bracket in the buffer; -1 marks an invalid range.
		/// </summary>
		private int _open = -1;

		// first bookmark in range
		private BookmarkField _start;

		// last bookmark in range
		private BookmarkField _end;
		private Utilities.CRC32 _crcObject = new Utilities.DefaultCRC32();
		
		public BookmarkRangeField() : base() {
		}

		protected BookmarkRangeField(byte[] buffer, int position, int length) : base(buffer, position, length)
		{
			_capacity = length;
			parse();
		}
		
		override public void copyFrom(Field f) {
			if (f == null || f.length == 0)
			{
				this.length = 0;
				this.position = 0;
				notValid();
				return;
			}
			// The buffer is reused when big enough; text before the first bracket is dropped, so
			// the copied range always starts at offset 0.
			if (this.buffer == null || f.length > _capacity) {
				this.buffer = new byte[f.length];
				_capacity = f.length;
			}
			int i = 0;
			for (; i < f.length && f.buffer[f.position + i] != (byte) '[' && f.buffer[f.position + i] != (byte) '('; i++) {
			}
			// With no bracket present nothing is copied and the range is left empty and invalid.
			if (i < f.length) {
				length = f.length - i;
				System.Array.Copy(f.buffer, f.position + i, this.buffer, 0, length);
				this.position = 0;
				parse();
			} else {
				this.length = 0;
				this.position = 0;
				notValid();
			}
		}
		public bool isValid()
		{
			return _open >= 0;
		}
		public BookmarkField getStart()
		{
			return this._start;
		}
		public BookmarkField getEnd()
		{
			return _end;
		}
		public bool isStartInclusive()
		{
			if (!this.isValid())
			{
				return false;
			}
			return this.buffer[_open] == (byte) '[';
		}
		public bool isEndInclusive()
		{
			if (!this.isValid())
			{
				return false;
			}
			return buffer[position + length - 1] == (byte) ']';
		}
		public bool isStartExclusive()
		{
			if (!this.isValid()) {
				return false;
			}
			return this.buffer[_open] == (byte) '(';
		}
		public bool isEndExclusive()
		{
			if (!this.isValid()) {
				return false;
			}
			return buffer[position + length - 1] == (byte) ')';
		}

		/// <summary>
		/// Moves the range start forward to start_, leaving the end as is. A start from the same
		/// publisher that is not later than the current one is ignored, apart from making the
		/// bracket exclusive on an equal sequence.
		/// </summary>
		public void replaceStart(BookmarkField start_, bool makeExclusive = true)
		{
			if (!isValid()) {
				return;
			}
			// same publisher and old start is numerically before this end, just return
			if (start_.getPublisherId() == _start.getPublisherId() 
			    && start_.getSequenceNumber() <= _start.getSequenceNumber()) {
				// replace the bracket with a bracket if we've changed a single root
				if(makeExclusive && start_.getSequenceNumber() == _start.getSequenceNumber()) {
					this.buffer[this.position + this._open] = (byte) '(';
				}
				return;
			}
			// Open bracket, colon and close bracket add 3 bytes; e.g. a 10-byte start and 12-byte
			// end need 25.
			int needed = start_.length + _end.length + 3;
			if (_capacity >= needed) {
				// preserve our bracket overall, make ours exclusive
				if (makeExclusive) {
					this.buffer[this.position + this._open] = (byte) '(';
				}
				// move the open bracket so we're in a start-index of zero if necessary
				if(_open > 0) {
					this.buffer[this.position] = this.buffer[this.position + _open];
					_open = 0;
				}
				int mpos, spos;
				// When the new start is longer, the end must shift right, so bytes are copied from
				// the right end backwards to avoid overwriting what is still unread.
				if(_end.position < start_.length + 2) {
					// right hand side ahead of us - start from counting from the right
					mpos = needed - 1;
					spos = (this.length - 1);
					while(spos > (this._start.length)) {
						// consume spaces
						while(this.buffer[this.position + spos] == (byte) ' ') {
							spos--;
						}
						// move close bracket
						this.buffer[this.position + mpos] = this.buffer[this.position + spos];
						// write bookmark if we've hit a close bracket, otherwise continue
						if(this.buffer[this.position + spos] == (byte) ':') {
							_end.set(this.buffer, start_.length + 2, _end.length);
							break;
						}
						mpos--;
						spos--;
					}
				} else if(_end.position > start_.length + 2) {
					// left hand side ahead of us, count from the left
					spos = start_.length + 2;
					mpos = _end.position;
					while(mpos < (this.length)) {
						// consume spaces
						while(this.buffer[this.position + mpos] == (byte) ' ') {
							mpos++;
						}
						// move close bracket
						this.buffer[this.position + spos] = this.buffer[this.position + mpos];
						// write bookmark if we've hit a close bracket, otherwise continue
						if(this.buffer[this.position + mpos] == (byte) ')' || this.buffer[this.position + mpos] == (byte) ']') {
							// write end bookmark and colon
							_end.set(this.buffer, this.position + start_.length + 2, _end.length);
							this.buffer[this.position + start_.length + 1] = (byte) ':';
							break;
						}
						spos++;
						mpos++;
					}
				}
				this.length = needed;
				System.Array.Copy(start_.buffer, start_.position, this.buffer, this.position + 1, start_.length);
				_start.set(this.buffer, this.position + 1, start_.length);
			} else {
				// Grows to at least 174 bytes so later replacements usually fit in place.
				_capacity = System.Math.Max(174, start_.length + _end.length + 3);
				byte[] newBuf = new byte[_capacity];
				if (makeExclusive) {
					newBuf[0] = (byte) '(';
				} else {
					newBuf[0] = this.buffer[_open];
				}
				_open = 0;
				System.Array.Copy(start_.buffer, start_.position, newBuf, 1, start_.length);
				_start.set(newBuf, 1, start_.length);
				newBuf[start_.length + 1] = (byte) ':';
				System.Array.Copy(_end.buffer, _end.position, newBuf, start_.length + 2, _end.length);
				_end.set(newBuf, start_.length + 2, _end.length);
				// Keeps the original closing bracket, so the end's inclusivity is unchanged.
				newBuf[needed - 1] = this.buffer[this.length - 1];
				this.set(newBuf, 0, needed);
			}
		}

		
		public override string ToString() {
			return Encoding.UTF8.GetString(this.buffer, this.position, this.length);
		}

		public object clone()
		{
			byte[] newBuf = null;
			if (this.buffer != null) {
				newBuf = new byte[length];
				System.Array.Copy(buffer, position, newBuf, 0, length);
			}
			BookmarkRangeField ret = new BookmarkRangeField(newBuf, 0, length);
			ret.parse();
			return ret;
		}
		public BookmarkRangeField copy()
		{
			return (BookmarkRangeField) clone();
		}
		public override int GetHashCode()
		{
			long crc = _crcObject.init();
			crc = _crcObject.update(crc, this.buffer, this.position, this.length);
			return (int) crc;
		}
		private void notValid()
		{
			_start = null;
			_end = null;
			_open = -1;
		}
		/// <summary>
		/// Validates the text and sets start, end and bracket offsets. Only digits, ',', 'T', 'Z',
		/// '.', '|', spaces, one colon and the brackets are accepted; anything else, or anything
		/// after the closing bracket, makes the range invalid.
		/// </summary>
		private void parse()
		{
			notValid();
			bool started = false;
			bool endStarted = false;
			for (int i = this.position, n = this.position + this.length; i < n; i++)
			{
				switch (buffer[i])
				{
				case (byte) '(':
				case (byte) '[':
					// invalid if we are already running
					if (started || _open > -1) {
						notValid();
						return;
					}
					_open = i;
					break;
				case (byte) ',':
				case (byte) '0':
				case (byte) '1':
				case (byte) '2':
				case (byte) '3':
				case (byte) '4':
				case (byte) '5':
				case (byte) '6':
				case (byte) '7':
				case (byte) '8':
				case (byte) '9':
				case (byte) 'T':
				case (byte) 'Z':
				case (byte) '.':
				case (byte) '|':
					if(started || _open < 0) {
						notValid();
						return;
					}
					if (endStarted) {
						// Only the first byte of each bookmark records its start; its length is
						// later cut at a space, colon or closing bracket.
						if (_end == null) {
							_end = new BookmarkField();
							_end.set(buffer, i, n-i);
						}
					} else {
						if(_start == null) {
							_start = new BookmarkField();
							_start.set(buffer, i, n-i);
						}
					}
					break;
				case (byte) ':':
					// the colon ends the start bookmark; invalid without a start or after a colon
					if (started || _open < 0 || _start == null || endStarted) {
						notValid();
						return;
					}
					endStarted = true;
					if (i - _start.position < _start.length) {
						_start.length = i - _start.position;
					}
					break;
				case (byte) ' ':
					// cases where we have more than one space after a bookmark value - make sure we end the bm
					if(_end != null && i - _end.position < _end.length) {
						this._end.length = i - _end.position;
					} else if(_start != null && i - this._start.position < _start.length) {
						_start.length = i - _start.position;
					}
					break;
				case (byte) ']':
				case (byte) ')':
					// invalid if we have nothing started or any start bracket
					if (started || _open < 0 || _end == null)
					{
						notValid();
						return;
					}
					started = true;
					// length is the end of the string (plus the close bracket, which doesn't hurt to include)
					length = i - this.position + 1;
					if(_end != null && i - _end.position < _end.length) {
						_end.length = i - _end.position;
					}
					break;
				default:
					notValid();
					return;
				}
			}
			// shortcut when we've got an invalid bookmark range
			// ensure we have each component (start and end bookmarks, the colon, and the open and close brackets)
			if(_end == null || _start == null || !endStarted || !started || _open < 0) {
				notValid();
			}
		}
	}
}
