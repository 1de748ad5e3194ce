/*
 * Tests of BookmarkRangeField. A range is built either by copying a BookmarkField made from UTF-8
 * text, or by parsing in place from a larger buffer through a subclass. The tests check parsed
 * bounds and brackets, rejection of malformed text, replaceStart, copying and hashing. The last
 * test also checks DefaultCRC32 against the standard CRC-32 check value.
 */
using System.Text;
using AMPS.Client.Fields;
using Xunit;

namespace AMPS.Client
{
	public class BookmarkRangeFieldTests
	{
		/// <summary>
		/// Wraps the whole UTF-8 encoding of text as a bookmark, from position 0 to its full
		/// length.
		/// </summary>
		private static BookmarkField bookmark(string text)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			return new BookmarkField(bytes, 0, bytes.Length);
		}
		private static BookmarkRangeField range(string text)
		{
			BookmarkRangeField range = new BookmarkRangeField();
			range.copyFrom(bookmark(text));
			return range;
		}

		// A range parsed where it stands in a larger buffer, at a position other than 0.
		private class RangeInBuffer : BookmarkRangeField
		{
			/// <summary>
			/// Passes the buffer, position and length unchanged to the base constructor.
			/// </summary>
			public RangeInBuffer(byte[] buffer, int position, int length) : base(buffer, position, length)
			{
			}
		}

		[Fact]
		public void ParsesStartEndAndBrackets()
		{
			// The text before the bracket is expected to drop out, so ToString and the bounds see
			// only the bracketed range.
			BookmarkRangeField inclusive = range("text before [1|10|:1|20|]");
			Assert.True(inclusive.isValid());
			Assert.Equal("[1|10|:1|20|]", inclusive.ToString());
			Assert.Equal("1|10|", inclusive.getStart().ToString());
			Assert.Equal(20UL, inclusive.getEnd().getSequenceNumber());
			Assert.True(inclusive.isStartInclusive() && inclusive.isEndInclusive());
			Assert.False(inclusive.isStartExclusive() || inclusive.isEndExclusive());

			byte[] buffer = Encoding.UTF8.GetBytes("ab (1|10|:1|20|)");
			// Position 3 skips the three bytes "ab ", so parsing begins at the parenthesis; round
			// brackets are expected to mark both bounds exclusive.
			BookmarkRangeField exclusive = new RangeInBuffer(buffer, 3, buffer.Length - 3);
			Assert.True(exclusive.isStartExclusive() && exclusive.isEndExclusive());
			Assert.False(exclusive.isEndInclusive());
		}

		[Theory]
		[InlineData("[1|10|]")]
		[InlineData("[1|10|:1|20|]5")]
		[InlineData("[1|10|:1|20|:3]")]
		[InlineData("[1|10|:]")]
		[InlineData("1|10|")]
		public void InvalidRangesAreNotValid(string text)
		{
			// Starts from a valid inclusive range, so the test shows that copyFrom clears validity
			// and both bracket flags, not merely that a fresh object has them unset.
			BookmarkRangeField field = range("[5|1|:5|2|]");
			field.copyFrom(bookmark(text));
			Assert.False(field.isValid());
			Assert.False(field.isStartInclusive() || field.isEndExclusive());
		}

		[Theory]
		[InlineData("[1|10|:1|20|]", "2|5|", "(2|5|:1|20|]")]
		[InlineData("[1|10|:1|20|]   ", "1|100|", "(1|100|:1|20|]")]
		[InlineData("[1|10|:1|20|]", "1|1000|", "(1|1000|:1|20|]")]
		[InlineData("[1|10|:1|20|]", "1|10|", "(1|10|:1|20|]")]
		[InlineData("[1|10|:1|20|]", "1|9|", "[1|10|:1|20|]")]
		public void ReplaceStartMovesALaterStartAndMakesItExclusive(string before, string start, string after)
		{
			// A start later than the current one by either number, or an equal one, replaces the
			// start and turns its bracket into "("; 1|9| is earlier, so the range stays as it was.
			// Trailing spaces after "]" are expected to be ignored.
			BookmarkRangeField field = range(before);
			field.replaceStart(bookmark(start));
			Assert.Equal(after, field.ToString());
			// Cuts the text between the bracket and the colon, e.g. "2|5|" out of "(2|5|:1|20|]".
			Assert.Equal(after.Substring(1, after.IndexOf(':') - 1), field.getStart().ToString());
			Assert.Equal("1|20|", field.getEnd().ToString());
			Assert.True(field.isEndInclusive());
		}

		[Fact]
		public void CopyIsEqualAndSeparateAndHashesEqual()
		{
			BookmarkRangeField field = range("[1|10|:1|20|]");
			BookmarkRangeField copy = field.copy();
			// The copy must own a different buffer, so changing one range cannot alter the other.
			Assert.NotSame(field.buffer, copy.buffer);
			Assert.Equal(field.ToString(), copy.ToString());
			Assert.Equal(field.GetHashCode(), copy.GetHashCode());
			Assert.NotEqual(field.GetHashCode(), range("[1|10|:1|21|]").GetHashCode());

			byte[] check = Encoding.ASCII.GetBytes("123456789");
			Utilities.CRC32 crc = new Utilities.DefaultCRC32();
			// DefaultCRC32 over the ASCII digits 1 to 9, started from init in a single update.
			Assert.Equal(0xCBF43926L, crc.update(crc.init(), check, 0, check.Length));
		}
	}
}
