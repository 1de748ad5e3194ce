/*
 * Tests of the JSON protocol. A frame is a JSON header followed by the body, and a sow frame holds
 * one header per record, with key "k" and body length "l". parse runs the message stream over one
 * frame and joins each message's fields with "|", so an unset field shows as empty. Serialization,
 * Pool and Long.toString are checked too.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using AMPS.Client.Exceptions;
using Xunit;

namespace AMPS.Client
{
	public class ProtocolTests
	{
		// Parses one frame as the reader thread does and returns, per message, its command,
		// topic, sow key, data and expiration.
		private static List<string> parse(byte[] frame)
		{
			List<string> messages = new List<string>();
			// The whole array is the frame, so frame.Length is the byte count handed to process.
			SimpleReadBuffer buffer = new SimpleReadBuffer { Buffer = frame };
			new JSONProtocol().getMessageStream().process(buffer, frame.Length, new ActionMessageHandler(m =>
				messages.Add(m.getCommand() + "|" + m.getTopic() + "|" + m._SowKey + "|" + m.getData() + "|" + m._Expiration)));
			return messages;
		}
		private static List<string> parse(string frame)
		{
			return parse(Encoding.UTF8.GetBytes(frame));
		}

		[Fact]
		public void PlainFrameGivesOneMessageWithItsBodyAndANegativeNumber()
		{
			// The header's "e" value becomes the expiration, and its minus sign is expected to
			// survive.
			Assert.Equal(new[] { "Publish|orders||hello|-5" }, parse("""{"c":"publish","t":"orders","e":-5}hello"""));
		}

		[Fact]
		public void SowFrameGivesOneMessagePerRecord()
		{
			// Each record's "l" gives its body length, e.g. 5 for "first", which tells the parser
			// where the next record header starts. Each record takes the topic from the frame
			// header.
			Assert.Equal(new[] { "SOW|orders|1|first|", "SOW|orders|2|second|" },
				parse("""{"c":"sow","t":"orders"}{"k":"1","l":5}first{"k":"2","l":6}second"""));
		}

		[Fact]
		public void EscapedTopicIsUnescaped()
		{
			// The raw string holds the JSON escapes \" and \\, which are expected to arrive as a
			// bare quote and backslash.
			Assert.Equal(new[] { "Publish|a\"b\\c||x|" }, parse("""{"c":"publish","t":"a\"b\\c"}x"""));
		}

		[Theory]
		[InlineData("""{"c":xyz}""")]
		[InlineData("""{"c":"sow"}{"k":"1","l":-1}short""")]
		public void CorruptFrameThrowsStreamException(string frame)
		{
			// One case has a header that is not valid JSON; the other has a record length of -1.
			Assert.Throws<StreamException>(() => parse(frame));
		}

		[Fact]
		public void SerializedMessageParsesBackToWhatWasSet()
		{
			Message message = new JSONProtocol().allocateMessage();
			message.setCommand(Message.Commands.Publish);
			message.setTopic("a\"b\\c");
			message.setData("{\"id\":1}");
			MemoryStream stream = new MemoryStream(256);
			Assert.Equal(Message.SerializationResult.Ok, message.serialize(stream));
			Assert.Equal(new[] { "Publish|a\"b\\c||{\"id\":1}|" }, parse(stream.ToArray()));
		}

		[Fact]
		public void SerializeIntoTooSmallStreamWritesNothing()
		{
			Message message = new JSONProtocol().allocateMessage();
			message.setCommand(Message.Commands.Publish);
			message.setData("0123456789");
			// With a capacity of 16, serialize is expected to report BufferTooSmall and leave the
			// stream empty, not partly written.
			MemoryStream stream = new MemoryStream(16);
			Assert.Equal(Message.SerializationResult.BufferTooSmall, message.serialize(stream));
			Assert.Equal(0, stream.Length);
		}

		[Fact]
		public void PoolGrowsWhenEmptyAndReusesReturnedItems()
		{
			// A pool made with one item: the second get finds it empty and must create a new
			// object, and a returned object comes back on the next get.
			Pool<object> pool = new Pool<object>(1);
			object first = pool.get();
			Assert.NotSame(first, pool.get());
			pool.returnToPool(first);
			Assert.Same(first, pool.get());
		}

		[Fact]
		public void LongToStringIsDecimal()
		{
			Assert.Equal("-42", Long.toString(-42));
		}
	}
}
