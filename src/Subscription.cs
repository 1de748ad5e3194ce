using System.Collections.Concurrent;
using AMPS.Client;
using AMPS.Client.Exceptions;
using AMPS.Client.Fields;

namespace AMPS.Client
{
	// Abstraction for subscription bookmark logs
	internal abstract class Subscription
	{

		/**
		 * Logs a message based upon the bookmark field. This call will synchronize
		 * on the order of calls to log when using a non-null interprocess synchronizaton mechanism for th elog.
		 * 
		 * @return the sequence number for the given bookmark field
		 */
		public abstract long log(BookmarkField bookmark);
		/**
		 * Discard a message from the log, setting the given record to invalid
		 * 
		 * @param index The index of the message to discard
		 */
		public abstract void discard(long index);
		/**
		 * Determine if the given message has been discarded
		 */
		public abstract bool isDiscarded(BookmarkField bookmark);
		/**
		 * Determine the bookmark of the last message placed into the bookmark list
		 */
		public abstract Field getMostRecent();
		/**
		 * Determine the bookmark of the last message placed into the bookmark list
		 * Or the subscription's bookmark list
		 */
		public abstract Field getMostRecentList(bool useList);
	
		/// <summary>
		/// Records the last bookmark the server confirmed persisted, by sequence number or by
		/// bookmark value.
		/// </summary>
		public abstract void setLastPersisted(long bookmark);
		public abstract void setLastPersisted(BookmarkField bookmark);
		// Determine the oldest valid sequence in the bookmark log
		// Set to the last persisted bookmark
		public abstract long getOldestBookmarkSeq();

		/// <summary>
		/// Lets the log ask the given handler before it grows; the store is passed back to that
		/// handler.
		/// </summary>
		public abstract void setResizeHandler(BookmarkStoreResizeHandler handler, BookmarkStore store);

	}
}
