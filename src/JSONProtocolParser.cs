/*
 * Parses a frame of JSON-encoded messages from a SimpleReadBuffer into one reused JSONMessage and
 * calls the listener once for each message. process sets up the cursor and byte count. read then
 * repeatedly finds an opening brace, reads each key through extractHeaderField and its value
 * through findValueEnd, stores the value's byte range in the matching message field, and finally
 * takes the body that follows the closing brace. A SOW command in the first header switches the
 * parser into in_sow state, after which each record is a header plus a body whose size comes from
 * the length field. Every consumed byte goes through getByte, which keeps remainingBytes and the
 * in_quote flag that scan relies on in step.
 */
using System;
using AMPS.Client;
using AMPS.Client.Exceptions;

namespace AMPS.Client
{
public class JSONProtocolParser : ProtocolParser
{
	/// <summary>
	/// Keys that a header can carry. Any key that extractHeaderField cannot match maps to UNKNOWN,
	/// whose value is still parsed and then ignored.
	/// </summary>
	private enum HeaderField
	{
		AckTyp,
		BkMrk,
		BtchSz,
		ClntName,
		Cmd,
		CmdId,
		Expn,
		Fltr,
		GrpSqNum,
		Hrtbt,
		Matches,
		MsgLn,
		Options,
		Password,
		QId,
		Reason,
		RecordsDeleted,
		RecordsReturned,
		RecordsUpdated,
		RecordsInserted,
		Seq,
		SubIds,
		SowKey,
		SowKeys,
		Status,
		SubId,
		TxmTm,
		Tpc,
		TopicMatches,
		TopN,
		UsrId,
		Version,
		CrlId,
		LeasePeriod,
		UNKNOWN
	}

	/// <summary>
	/// State is start until a SOW header pair has been read, then in_sow for the records that
	/// follow; process resets it to start for each frame.
	/// </summary>
	private enum StreamState
	{
		start,
		in_sow,
		end
	}

	/*
	 * Consume a quotedString supplying a JSONField Handle
	 */
	private HeaderField extractHeaderField()
	{
		// precondition: pointer is on the first character of the string
		assertByte(QUOTE);

		// Four bytes is the shortest complete key, a one-character name in quotes plus its colon,
		// e.g. "c":.
		if (this.remainingBytes < 4)
		{
			throw new AMPS.Client.Exceptions.StreamException("stream corruption: premature end of header");
		}
		// Consuming the quote through getByte sets in_quote, so the following scan stops only at
		// the closing quote and not at braces or colons inside the name.
		getByte();	// consume the quote
		int last;
		int first = buffer.Position;
		// The tag begins here
		scan_or_throw();
		assertByte(QUOTE);
		last = buffer.Position;
		int count = last - first;
		// The closing quote and the colon must both still be in the frame.
		if (this.remainingBytes < 2)
		{
			throw new AMPS.Client.Exceptions.StreamException("stream corruption: premature end of header");
		}
		// Consuming the closing quote toggles in_quote back off before the value is examined.
		getByte();	 // consume the quote
		assertByte(COLON);
		getByte();	// consume the colon

		byte[] b = this.buffer.Buffer;

		// Keys are matched only by length and one distinguishing byte, not compared in full, so
		// any key that shares both is read as that field. For example, a two-byte key with 's' as
		// its second byte gives BtchSz when its first byte is 'b' and TxmTm otherwise.
		switch (count)
		{
		case 1:
			switch (b[first]) {
			case (byte) 'c':
				return JSONProtocolParser.HeaderField.Cmd;
			case (byte) 't':
				return JSONProtocolParser.HeaderField.Tpc;
			case (byte) 's':
				return JSONProtocolParser.HeaderField.Seq;
			case (byte) 'a':
				return JSONProtocolParser.HeaderField.AckTyp;
			case (byte) 'e':
				return JSONProtocolParser.HeaderField.Expn;
			case (byte) 'o':
				return JSONProtocolParser.HeaderField.Options;
			case (byte) 'l':
				return JSONProtocolParser.HeaderField.MsgLn;
			case (byte) 'k':
				return JSONProtocolParser.HeaderField.SowKey;
			case (byte) 'v':
				return JSONProtocolParser.HeaderField.Version;
			case (byte) 'x':
				return JSONProtocolParser.HeaderField.CrlId;
			default:
				break;
			}
			break;
		case 2:
			switch (b[first + 1]) {
			case (byte) 'w':
				return JSONProtocolParser.HeaderField.Password;
			case (byte) 's':
				if (b[first] == (byte) 'b') {
					return JSONProtocolParser.HeaderField.BtchSz;	// "bs",
				} else {
					return JSONProtocolParser.HeaderField.TxmTm;	// "ts",
				}
			case (byte) 'm':
				return JSONProtocolParser.HeaderField.BkMrk;	// "bm",
			case (byte) 'p':
				return JSONProtocolParser.HeaderField.LeasePeriod;	// "lp",
			default:
				break;
			}
			break;
		case 3:
			switch (b[first + 1]) {
			case (byte) 'm':
				return JSONProtocolParser.HeaderField.Cmd;	// "cmd",
			case (byte) 'i':
				return JSONProtocolParser.HeaderField.CmdId;	// "cid",
			case (byte) 'c':
				return JSONProtocolParser.HeaderField.AckTyp;	// "ack",
			case (byte) 'e':
				return JSONProtocolParser.HeaderField.Seq;	// "seq",
			default:
				break;
			}
			break;
		case 4:
			switch (b[first]) {
			case (byte) 'o':
				return JSONProtocolParser.HeaderField.Options;	// "opts",
			case (byte) 's':
				return JSONProtocolParser.HeaderField.SubIds;	// "subs",
			case (byte) 'g':
				return JSONProtocolParser.HeaderField.GrpSqNum;	// "gseq",
			default:
				break;
			}
			break;
		case 5:
			switch (b[first + 3]) {
			case (byte) '_':
				return JSONProtocolParser.HeaderField.TopN;	// "top_n",
			case (byte) 'i':
				return JSONProtocolParser.HeaderField.Tpc;	// "topic",
			default:
				break;
			}
			break;
		case 6:
			switch (b[first+1]) {
			case (byte) 'm':
				return JSONProtocolParser.HeaderField.CmdId;
			case (byte) 'i':
				return JSONProtocolParser.HeaderField.Fltr;	// "filter",
			case (byte) 't':
				return JSONProtocolParser.HeaderField.Status;	// "status",
			case (byte) 'e':
				return JSONProtocolParser.HeaderField.Reason;	// "reason",
			case (byte) 'u':
				return JSONProtocolParser.HeaderField.SubId;
			default:
				break;
			}
			break;
		case 7:
			switch (b[first]) {
			case (byte) 'm':
				return JSONProtocolParser.HeaderField.Matches;	// "matches",
			case (byte) 'u':
				return JSONProtocolParser.HeaderField.UsrId;
			case (byte) 's':
				return JSONProtocolParser.HeaderField.SubIds;
			case (byte) 'v':
				return JSONProtocolParser.HeaderField.Version;
			default:
				break;
			}
			break;
		case 8:
			switch (b[first + 6]) {
			case (byte) 'p':
				return JSONProtocolParser.HeaderField.AckTyp;
			case (byte) 'e':
				return JSONProtocolParser.HeaderField.Password;
			case (byte) 'r':
				return JSONProtocolParser.HeaderField.BkMrk;	// "bookmark",
			case (byte) 'i':
				return JSONProtocolParser.HeaderField.QId;
			case (byte) 'y':
				return JSONProtocolParser.HeaderField.SowKeys;
			default:
				break;
			}
			break;
		case 9:
			if (b[first] == (byte) 'h') {
				return JSONProtocolParser.HeaderField.Hrtbt;	// "heartbeat"
			}
			break;
		case 10:
			switch (b[first]) {
			case (byte) 'b':
				return JSONProtocolParser.HeaderField.BtchSz;	// "batch_size",
			case (byte) 'e':
				return JSONProtocolParser.HeaderField.Expn;	// "expiration",
			default:
				break;
			}
			break;
		case 11:
			if (b[first] == (byte) 'c') {
				return JSONProtocolParser.HeaderField.ClntName;	// "client_name"
			}
			break;
		case 13:
			switch (b[first]) {
			case (byte) 'g':
				return JSONProtocolParser.HeaderField.GrpSqNum;	// "groupSequence"
			case (byte) 't':
				return JSONProtocolParser.HeaderField.TopicMatches;
			default:
				break;
			}
			break;
		case 15:
			switch (b[first + 8]) {
			case (byte) 'd':
				return JSONProtocolParser.HeaderField.RecordsDeleted;
			case (byte) 'u':
				return JSONProtocolParser.HeaderField.RecordsUpdated;
			default:
				break;
			}
			break;

		case 16:
			switch (b[first + 8]) {
			case (byte) 'i':
				return JSONProtocolParser.HeaderField.RecordsInserted;
			case (byte) 'r':
				return JSONProtocolParser.HeaderField.RecordsReturned;
			default:
				break;
			}
			break;
		}
		// Lengths or bytes that match no case fall through to UNKNOWN; the caller still consumes
		// the value.
		return JSONProtocolParser.HeaderField.UNKNOWN;
	}

	/// <summary>
	/// Delimiter bytes that scan, assertByte and the value readers compare against.
	/// </summary>
	private static byte OPEN_BRACE = Convert.ToByte('{');
	private static byte CLOSE_BRACE = Convert.ToByte('}');
	private static byte QUOTE = Convert.ToByte('"');
	private static byte BACKSLASH = Convert.ToByte('\\');
	private static byte COLON = Convert.ToByte(':');

	private byte getUnescapedChar()
	{
		switch (peekByte()) {
		case (byte) '\"':
			return (byte) '\"';
		case (byte) '\\':
			return (byte) '\\';
		case (byte) '/':
			return (byte) '/';
		case (byte) 'b':
			return (byte) '\b';
		case (byte) 'f':
			return (byte) '\f';
		case (byte) 'n':
			return (byte) '\n';
		case (byte) 'r':
			return (byte) '\r';
		case (byte) 't':
			return (byte) '\t';
		}
		// invalid control char after backslash
		// return 0
		return 0;
	}
	/*
	 * Escape characters and unquotes the current field, destructively
	 * modifying the message
	 */
	private int unescapeField()
	{
		int rPosition = buffer.Position;
		// The write position never passes the read position, because each escape reads two bytes
		// but writes one, so decoding in place never overwrites unread input. For a\"b followed by
		// the closing quote, the bytes become a, ", b and the returned end is three past the
		// start.
		int wPosition = rPosition;
		while (this.remainingBytes > 0 && peekByte() != QUOTE) {
			if (peekByte() ==  BACKSLASH) {
				// read a char
				getByte();
				byte theChar = getUnescapedChar();
				// adjust pointers based upon new string size
				remainingBytes--;
				// The escaped byte is consumed with ReadByte instead of getByte so that an escaped
				// quote does not toggle in_quote.
				buffer.ReadByte();
				// write into buffer
				buffer.put(wPosition++, theChar);
			} else {
				buffer.put(wPosition++, getByte());
			}
		}
		// Returns the end of the decoded text. The bytes between it and the closing quote keep
		// their old contents and lie outside the value.
		return wPosition;
	}

	/// <summary>
	/// Consumes one JSON value and returns the buffer offset just past its content. For a quoted
	/// string this is the closing quote's position (or the decoded end when unescaping), taken
	/// before that quote is consumed. For numbers and literals it is the position after the last
	/// byte.
	/// </summary>
	private int findValueEnd(bool needsUnescape)
	{
		int last;
		switch (peekByte()) {
			case (byte) '\"':
			{
				getByte();
				if (needsUnescape)
				{
					last = unescapeField();
				}
				else
				{
					// Without unescaping, the raw bytes up to the next quote are the value, since
					// in_quote is set and scan stops only at a quote.
					scan_or_throw();
					last = buffer.Position;
				}
				assertByte(QUOTE);
				// set position
				if (remainingBytes <= 0) {
					throw new AMPS.Client.Exceptions.StreamException("stream corruption: premature end of header");
				}
				 // consume the quote
				getByte();
				break;
			}
			case (byte) '-'  :
			case (byte) '0'  :
			case (byte) '1'  :
			case (byte) '2'  :
			case (byte) '3'  :
			case (byte) '4'  :
			case (byte) '5'  :
			case (byte) '6'  :
			case (byte) '7'  :
			case (byte) '8'  :
			case (byte) '9'  :
			{
				if (peekByte() == (byte) '-') {
					getByte();
				}
				// Only an optional minus and digits are consumed. A fraction or exponent stays in
				// the buffer and is skipped by the trailing loop in extractFieldValue, so 1.5 is
				// stored as 1.
				while ((remainingBytes > 0) && peekByte() >= '0' && peekByte() <= '9')  {
					//get a char
					getByte();
				}
				last = buffer.Position;
				break;
			}
			case (byte) 't'  :
			{
				// The remaining count is checked once up front so the literal's assertions cannot
				// peek past the frame; false needs five bytes.
				if (remainingBytes < 4) {
					throw new AMPS.Client.Exceptions.StreamException("stream corruption: premature end of header");
				}
				getByte();
				assertByte((byte) 'r');
				getByte();
				assertByte((byte) 'u');
				getByte();
				assertByte((byte) 'e');
				getByte();
				last = buffer.Position;
				break;
			}
			case (byte) 'f'  :
			{
				if (remainingBytes < 5) {
					throw new AMPS.Client.Exceptions.StreamException("stream corruption: premature end of header");
				}
				getByte();
				assertByte((byte) 'a');
				getByte();
				assertByte((byte) 'l');
				getByte();
				assertByte((byte) 's');
				getByte();
				assertByte((byte) 'e');
				getByte();
				last = buffer.Position;
				break;
			}
			case (byte) 'n'  :
			{
				if (remainingBytes < 4) {
					throw new AMPS.Client.Exceptions.StreamException("stream corruption: premature end of header");
				}
				getByte();
				assertByte((byte) 'u');
				getByte();
				assertByte((byte) 'l');
				getByte();
				assertByte((byte) 'l');
				getByte();
				last = buffer.Position;
				break;
			}
			default:
			{	// this isn't valid JSON input
				// Any other first byte, such as the start of an object or array, is rejected.
				throw new AMPS.Client.Exceptions.StreamException("stream corruption: premature end of header");
			}
		}
		return last;
	}

	/// <summary>
	/// Reads one key/value pair and records the value's byte range in the message field chosen by
	/// the key.
	/// </summary>
	private void extractFieldValue(JSONMessage message)
	{
		JSONProtocolParser.HeaderField header = extractHeaderField();

		// Only these string fields are unescaped in place; other quoted values keep any escape
		// sequences as raw bytes.
		bool needsUnescape = (header == JSONProtocolParser.HeaderField.Tpc || header == JSONProtocolParser.HeaderField.UsrId || header == JSONProtocolParser.HeaderField.Password || header == JSONProtocolParser.HeaderField.ClntName
				|| header == JSONProtocolParser.HeaderField.CmdId || header == JSONProtocolParser.HeaderField.QId || header == JSONProtocolParser.HeaderField.SubId || header == JSONProtocolParser.HeaderField.SubIds);
		// first is fixed before findValueEnd moves the cursor: a quoted value starts after its
		// opening quote, anything else at the current byte. For "t":"abc", first points at a and
		// last at the closing quote, giving a length of 3.
		int first = peekByte() == QUOTE ? buffer.Position + 1 : buffer.Position;
		int last = findValueEnd(needsUnescape);
		int actual_len = last - first;
		switch (header) {
		case HeaderField.AckTyp:
			message._AckType.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.BtchSz:
			message._BatchSize.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.BkMrk:
			message._Bookmark.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.ClntName:
			message._ClientName.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.Cmd:
			message._Command.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.CmdId:
			message._CommandId.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.CrlId:
			message._CorrelationId.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.Expn:
			message._Expiration.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.Fltr:
			message._Filter.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.GrpSqNum:
			message._GroupSeqNo.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.Matches:
			message._Matches.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.MsgLn:
			message._Length.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.Options:
			message._Options.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.LeasePeriod:
			message._LeasePeriod.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.Password:
			message._Password.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.QId:
			message._QueryId.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.Reason:
			message._Reason.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.RecordsInserted:
			message._RecordsInserted.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.RecordsUpdated:
			message._RecordsUpdated.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.RecordsReturned:
			message._RecordsReturned.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.RecordsDeleted:
			message._RecordsDeleted.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.Seq:
			message._Sequence.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.SubIds:
			message._SubIds.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.SowKey:
			message._SowKey.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.SowKeys:
			message._SowKeys.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.Status:
			message._Status.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.SubId:
			message._SubId.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.TxmTm:
			message._Timestamp.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.Tpc:
			message._Topic.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.TopicMatches:
			message._TopicMatches.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.TopN:
			message._TopN.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.UsrId:
			message._UserId.set(buffer.Buffer, first, actual_len);
			break;
		case HeaderField.Version:
			message._Version.set(buffer.Buffer, first, actual_len);
			break;
		default:
			{
				break;
			}
		}

		// scan for the comma
		while (this.remainingBytes > 0 && peekByte() != QUOTE && peekByte() != CLOSE_BRACE) {
			// Skips the comma, whitespace and any unconsumed number fraction, so the loop in read
			// next sees either the following key's quote or the closing brace.
			getByte();
		}
	}
	public JSONProtocolParser(JSONProtocol messageType) : base()
	{
		// The one message instance is allocated from the protocol and reused for every message
		// this parser produces.
		message = (JSONMessage) messageType.allocateMessage();
	}
	/// <summary>
	/// Hands each message of one frame to the listener; the message is reset once per frame, so
	/// the records of a query result keep the fields of its first header.
	/// </summary>
	public void process(SimpleReadBuffer buffer, int remainingBytes, MessageHandler listener)
	{
		this.buffer = buffer;
		this.remainingBytes = remainingBytes;
		this.state = JSONProtocolParser.StreamState.start;
		// Quote tracking restarts with each frame, so an unbalanced quote in one frame does not
		// carry over into the next.
		this.in_quote = false;
		message.reset();
		while (read(message)) {
			listener.invoke(message);
		}
	}
	private bool read(JSONMessage m)
	{
		if (this.remainingBytes <= 0)
		{
			// Returning false ends the loop in process once the frame is used up.
			return false;
		}
		if (this.state != JSONProtocolParser.StreamState.in_sow)
		{
			// In in_sow state the offset is not moved, so the raw range of every record reaches
			// back to where the frame's headers began.
			m.setRawBufferOffset(this.buffer.Position);
		}

		// JSON messages start with an opening brace
		scan();
		// Bytes before the next brace are skipped, so trailing padding after the last message ends
		// the frame without an error.
		if (this.remainingBytes <= 0)
		{
			return false;
		}
		assertByte(OPEN_BRACE);
		getByte();	// consume an opening brace

		// read until close-brace
		while (this.remainingBytes > 0 && peekByte() != CLOSE_BRACE) {
			extractFieldValue(m);
		}
		assertByte(CLOSE_BRACE);
		getByte();	// consume a closing brace
		int length;
		Message.Commands command = m.getCommand();
		// A SOW header in start state is followed by a second brace-enclosed header whose fields
		// are written into the same message; the command read before it decides the branch below.
		if (this.state == JSONProtocolParser.StreamState.start && command == Message.Commands.SOW) {
			scan();
			if (remainingBytes <= 0) {
				return false;
			}
			assertByte(OPEN_BRACE);
			getByte();
			while (remainingBytes > 0 && peekByte() != CLOSE_BRACE) {
				extractFieldValue(m);
			}
			assertByte(CLOSE_BRACE);
			getByte(); // consume a closing brace
			switch (command) {
			case Message.Commands.Publish:
			case Message.Commands.OOF: /* OOF messages don't have SOW-lengths */
				length = remainingBytes;
				break;
			default:
				// From here on, each read expects a record header and takes the body length from
				// that header's length field.
				this.state = JSONProtocolParser.StreamState.in_sow;
				length = m._Length.getValue();
				break;
			}
		} else if (this.state == JSONProtocolParser.StreamState.in_sow) {
			// Data has to have begun
			length = m._Length.getValue();
		} else {		// we're in start state and this is not a SOW
			// this is just a small message body, read it and move on
			length = this.remainingBytes;
		}
		// A length of 100 with only 40 bytes left in the frame throws here instead of reading past
		// the frame.
		if (length < 0 || length > this.remainingBytes)
		{
			throw new AMPS.Client.Exceptions.StreamException("stream corruption: invalid message length");
		}
		// the buffer should be in the right position - translate the raw message content
		m._Data.set(this.buffer.Buffer, this.buffer.Position, length);
		// remove the body from the buffer and update the state
		this.remainingBytes -= length;
		// Advancing past the body leaves the cursor at the next record's header or at the end of
		// the frame.
		this.buffer.Position += length;
		// The raw length spans from the recorded offset through the end of this body.
		m.setRawBufferLength(this.buffer.Position - m.getRawBufferOffset());
		return true;
	}

	/********************************************************************************/
	/**
	 * Common string helpers, since java.lang.String is the wrong abstraction for us
	 */
	private void assertByte(byte b)
	{
		// Only peeks; the caller consumes the byte separately.
		if (peekByte() != b) {
			throw new AMPS.Client.Exceptions.StreamException("stream corruption: expected '"+(char)b+"'");
		}
	}
	private byte getByte()
	{
		// read a char
		remainingBytes--;
		// Every consumed quote flips in_quote, which lets scan tell string contents from
		// structure.
		byte b = buffer.ReadByte();
		if (b == QUOTE) {
			in_quote = !in_quote;
		}
		return b;
	}
	private byte peekByte()
	{
		// Reads at the cursor without checking remainingBytes.
		return buffer.PeekByte(buffer.Position);
	}
	/// <summary>
	/// Outside a string it stops at a quote, brace or colon; inside one it stops only at a quote.
	/// Returns false when the frame runs out first.
	/// </summary>
	private bool scan()
	{
		// skip over any spaces
		while (this.remainingBytes > 0
				&& (( in_quote && (peekByte() != QUOTE))
						|| ((!in_quote)
								&& (peekByte() != QUOTE)
								&& (peekByte()!= OPEN_BRACE)
								&& (peekByte()!= COLON)
								&& (peekByte()!= CLOSE_BRACE)))) {
			// get a char
			getByte();
		}
		return remainingBytes > 0;
	}
	private void scan_or_throw()
	{
		if (!scan()) {
			throw new StreamException("stream corruption: premature end of header");
		}
	}

	/// <summary>
	/// The single message passed to the listener on every call; its contents change with each read.
	/// </summary>
	private JSONMessage message;
	private SimpleReadBuffer buffer;
	/// <summary>
	/// Bytes of the current frame not yet consumed; every consuming step decrements it.
	/// </summary>
	private int remainingBytes;
	private JSONProtocolParser.StreamState state;
	private bool in_quote;
}
}
