using System.Collections.Generic;
using System.IO;
using System.Text;
using AMPS.Client.Fields;

namespace AMPS.Client
{
	/// <summary>
	/// A message: one field per header, each pointing into the bytes it was read from or set
	/// with, and the body in _Data. Text headers use the text encoding, the body the data encoding.
	/// </summary>
	public abstract class Message
	{
		/// <summary>
		/// Commands; on the wire each is its name in lower case. Unknown stands for a command that
		/// is absent or not one of these.
		/// </summary>
		public enum Commands
		{
			Unknown,
			Publish,
			Subscribe,
			SOW,
			OOF
		}

		public enum SerializationResult
		{
			Ok,
			BufferTooSmall
		}

		public Field _AckType = new Field();
		public Field _BatchSize = new Field();
		public BookmarkField _Bookmark = new BookmarkField();
		public Field _ClientName = new Field();
		public Field _Command = new Field();
		public Field _CommandId = new Field();
		public Field _CorrelationId = new Field();
		public Field _Expiration = new Field();
		public Field _Filter = new Field();
		public Field _GroupSeqNo = new Field();
		public Field _Matches = new Field();
		public IntField _Length = new IntField();
		public Field _Options = new Field();
		public Field _LeasePeriod = new Field();
		public Field _Password = new Field();
		public Field _QueryId = new Field();
		public Field _Reason = new Field();
		public Field _RecordsInserted = new Field();
		public Field _RecordsUpdated = new Field();
		public Field _RecordsReturned = new Field();
		public Field _RecordsDeleted = new Field();
		public Field _Sequence = new Field();
		public Field _SubIds = new Field();
		public Field _SowKey = new Field();
		public Field _SowKeys = new Field();
		public Field _Status = new Field();
		public Field _SubId = new Field();
		public Field _Timestamp = new Field();
		public Field _Topic = new Field();
		public Field _TopicMatches = new Field();
		public Field _TopN = new Field();
		public Field _UserId = new Field();
		public Field _Version = new Field();
		public Field _Data = new Field();

		private static readonly Dictionary<string, Commands> _commandNames = new Dictionary<string, Commands>();
		private readonly Field[] _fields;
		protected readonly Encoding _textEncoding;
		protected readonly Encoding _dataEncoding;
		private int _rawBufferOffset;
		private int _rawBufferLength;

		static Message()
		{
			foreach (Commands c in System.Enum.GetValues<Commands>()) {
				_commandNames[c.ToString().ToLowerInvariant()] = c;
			}
		}

		protected Message(Encoding textEncoding, Encoding dataEncoding)
		{
			_textEncoding = textEncoding;
			_dataEncoding = dataEncoding;
			_fields = new Field[] { _AckType, _BatchSize, _Bookmark, _ClientName, _Command, _CommandId,
				_CorrelationId, _Expiration, _Filter, _GroupSeqNo, _Matches, _Length, _Options, _LeasePeriod,
				_Password, _QueryId, _Reason, _RecordsInserted, _RecordsUpdated, _RecordsReturned,
				_RecordsDeleted, _Sequence, _SubIds, _SowKey, _SowKeys, _Status, _SubId, _Timestamp, _Topic,
				_TopicMatches, _TopN, _UserId, _Version, _Data };
		}

		public Commands getCommand()
		{
			Commands c;
			return _commandNames.TryGetValue(getText(_Command, _textEncoding), out c) ? c : Commands.Unknown;
		}
		public void setCommand(Commands command)
		{
			setText(_Command, command.ToString().ToLowerInvariant(), _textEncoding);
		}
		public string getTopic()
		{
			return getText(_Topic, _textEncoding);
		}
		public void setTopic(string topic)
		{
			setText(_Topic, topic, _textEncoding);
		}
		public string getData()
		{
			return getText(_Data, _dataEncoding);
		}
		public void setData(string data)
		{
			setText(_Data, data, _dataEncoding);
		}

		/// <summary>
		/// Empties every field.
		/// </summary>
		public void reset()
		{
			foreach (Field f in _fields) {
				f.set(null, 0, 0);
			}
		}

		public void setRawBufferOffset(int offset)
		{
			_rawBufferOffset = offset;
		}
		public int getRawBufferOffset()
		{
			return _rawBufferOffset;
		}
		public void setRawBufferLength(int length)
		{
			_rawBufferLength = length;
		}

		/// <summary>
		/// Writes the message at the stream's position; writes nothing and returns BufferTooSmall
		/// when the stream's capacity from its position cannot hold it.
		/// </summary>
		public abstract SerializationResult serialize(MemoryStream stream);

		private static string getText(Field f, Encoding encoding)
		{
			return f.length == 0 ? "" : encoding.GetString(f.buffer, f.position, f.length);
		}
		private static void setText(Field f, string text, Encoding encoding)
		{
			byte[] bytes = encoding.GetBytes(text);
			f.set(bytes, 0, bytes.Length);
		}
	}
}
