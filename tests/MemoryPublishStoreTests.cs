/*
 * Tests of MemoryPublishStore. Each test stores JSON publish messages on topic "orders", reads
 * them back through replay, and discards persisted ones with discardUpTo. Sequence numbers are
 * expected to start at 1 and rise by one per stored message.
 */
using System.Collections.Generic;
using System.Linq;
using AMPS.Client.Exceptions;
using Xunit;

namespace AMPS.Client
{
	public class MemoryPublishStoreTests
	{
		/// <summary>
		/// Returns the sequence number the store assigned to the message.
		/// </summary>
		private static ulong publish(Store store, string data)
		{
			Message message = new JSONProtocol().allocateMessage();
			message.setCommand(Message.Commands.Publish);
			message.setTopic("orders");
			message.setData(data);
			return store.store(message);
		}
		private static List<string> replay(Store store)
		{
			List<string> messages = new List<string>();
			store.replay(new ActionMessageHandler(m =>
				messages.Add(m._Sequence + " " + m.getCommand() + " " + m.getTopic() + " " + m.getData())));
			return messages;
		}

		[Fact]
		public void StoresReplaysAndDiscards()
		{
			MemoryPublishStore store = new MemoryPublishStore(4096);
			Assert.Equal(new ulong[] { 1, 2, 3 }, new[] { "a", "b", "c" }.Select(d => publish(store, d)));
			Assert.Equal(new[] { "1 Publish orders a", "2 Publish orders b", "3 Publish orders c" }, replay(store));

			store.discardUpTo(2);
			Assert.Equal(1, store.unpersistedCount());
			Assert.Equal(2UL, store.getLastPersisted());
			Assert.Equal(new[] { "3 Publish orders c" }, replay(store));
		}

		[Fact]
		public void KeepsMessagesLargerThanABlockAndMoreThanTheInitialCapacity()
		{
			// Data grows by 100 characters per message, up to 1000, so, as the test name says,
			// single messages outgrow a block and their count outgrows the initial capacity.
			MemoryPublishStore store = new MemoryPublishStore(256, false, 128);
			List<string> expected = new List<string>();
			for (int i = 1; i <= 10; i++) {
				string data = new string((char) ('a' + i), 100 * i);
				publish(store, data);
				expected.Add(i + " Publish orders " + data);
			}
			// Discarding 1 to 3 before storing again checks that numbering goes on at 11 and that
			// replay gives only 4 to 11.
			store.discardUpTo(3);
			publish(store, "last");
			expected.Add("11 Publish orders last");
			Assert.Equal(expected.Skip(3), replay(store));
		}

		[Fact]
		public void GapErrorsOnlyAfterTheFirstDiscard()
		{
			// The true argument is expected not to enable gap errors until the first discard sets
			// a last persisted number.
			MemoryPublishStore store = new MemoryPublishStore(4096, true);
			publish(store, "a");
			publish(store, "b");
			publish(store, "c");
			Assert.False(store.getErrorOnPublishGap());
			store.discardUpTo(2);
			Assert.True(store.getErrorOnPublishGap());
			// Discarding up to 0, below the last persisted 2, is expected to throw and leave
			// message 3 stored.
			Assert.Throws<StoreException>(() => store.discardUpTo(0));
			Assert.Equal(1, store.unpersistedCount());
		}
	}
}
