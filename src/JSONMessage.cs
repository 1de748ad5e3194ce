/*
 * Writes a message as one JSON header object followed by the raw body bytes. The constructor pairs
 * each header field with its encoded key prefix once. Serialize walks those pairs in that fixed
 * order and skips empty fields. It builds the header in a reused stream and copies header and body
 * to the caller's stream only after checking the room left.
 */
using System.IO;
using System.Text;
using AMPS.Client.Fields;

namespace AMPS.Client
{
	/// <summary>
	/// A message written as one compact JSON header object, with the shortest key the parser
	/// knows for each field and every value quoted, followed by the body bytes.
	/// </summary>
	public class JSONMessage : Message
	{
		// each field with its key as written: "key":"
		private readonly (byte[] key, Field field)[] _headers;
		/// <summary>
		/// Cleared at the start of each serialize call and reused, so building a header needs no
		/// new stream.
		/// </summary>
		private readonly MemoryStream _header = new MemoryStream();

		public JSONMessage(Encoding textEncoding, Encoding dataEncoding) : base(textEncoding, dataEncoding)
		{
			_headers = System.Array.ConvertAll(new (string key, Field field)[] { ("a", _AckType), ("bs", _BatchSize), ("bm", _Bookmark),
				("client_name", _ClientName), ("c", _Command), ("cid", _CommandId), ("x", _CorrelationId),
				("e", _Expiration), ("filter", _Filter), ("gseq", _GroupSeqNo), ("matches", _Matches),
				("l", _Length), ("o", _Options), ("lp", _LeasePeriod), ("pw", _Password), ("query_id", _QueryId),
				("reason", _Reason), ("records_inserted", _RecordsInserted), ("records_updated", _RecordsUpdated),
				("records_returned", _RecordsReturned), ("records_deleted", _RecordsDeleted), ("s", _Sequence),
				("subs", _SubIds), ("k", _SowKey), ("sow_keys", _SowKeys), ("status", _Status), ("sub_id", _SubId),
				("ts", _Timestamp), ("t", _Topic), ("topic_matches", _TopicMatches), ("top_n", _TopN),
				("user_id", _UserId), ("v", _Version) },
				h => (Encoding.ASCII.GetBytes("\"" + h.key + "\":\""), h.field));
		}

		public override SerializationResult serialize(MemoryStream stream)
		{
			_header.SetLength(0);
			_header.WriteByte((byte) '{');
			foreach ((byte[] key, Field field) in _headers) {
				if (field.length == 0) {
					continue;
				}
				// A length above 1 means a field already follows the '{', so a comma goes first;
				// command and topic give {"c":"publish","t":"orders"}.
				if (_header.Length > 1) {
					_header.WriteByte((byte) ',');
				}
				_header.Write(key);
				for (int i = field.position; i < field.position + field.length; i++) {
					// Only quotes and backslashes get a backslash before them; every other byte is
					// copied unchanged.
					if (field.buffer[i] == (byte) '"' || field.buffer[i] == (byte) '\\') {
						_header.WriteByte((byte) '\\');
					}
					_header.WriteByte(field.buffer[i]);
				}
				_header.WriteByte((byte) '"');
			}
			_header.WriteByte((byte) '}');
			// Compares against Capacity rather than Length, so the stream is not grown; when
			// header plus body do not fit, nothing is written.
			if (stream.Capacity - stream.Position < _header.Length + _Data.length) {
				return SerializationResult.BufferTooSmall;
			}
			_header.WriteTo(stream);
			if (_Data.length > 0) {
				stream.Write(_Data.buffer, _Data.position, _Data.length);
			}
			return SerializationResult.Ok;
		}
	}
}
