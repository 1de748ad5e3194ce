using AMPS.Client.Exceptions;

namespace AMPS.Client
{
    /// <summary>
    /// <para>This is a <see cref="BlockPublishStore"/> that stores messages in memory.</para>
    /// <para>The maximum size of the store is set when it is created through the
    /// <see cref="MemoryPublishStore(int, bool, int)"/> constructor.</para>
    /// <para>The contents of this store <b>are lost</b> when the application stops.</para>
    /// </summary>
    public class MemoryPublishStore : BlockPublishStore
    {
        /// <summary>
        /// Starts false and only discardUpTo sets it; it is never reset, so once set, gap checking
        /// follows the constructor setting for the life of the store.
        /// </summary>
        private bool _firstGapCheckDone;

        /// <summary>
        /// Constructs a new, empty <c>MemoryPublishStore</c> with the specified initial capacity.
        /// </summary>
        /// <param name="initialCapacity">
        /// The capacity of the store in bytes.
        ///  </param>
        /// <param name="errorOnPublishGap">When <c>true</c>, indicates that the client should
        /// throw an exception if the next published message will create a gap in the sequence
        /// numbers. This can pick up cases in which a published message was lost (typically
        /// by overrunning a store).  <c>false</c> disables gap checking. </param>
        /// <param name="blockSize_">the size, in bytes, to use for blocks that describe the layout of the persistence
        /// medium.</param>
        public MemoryPublishStore(int initialCapacity, bool errorOnPublishGap = false, int blockSize_ = 2048)
            : base(new MemoryStoreBuffer(), initialCapacity, errorOnPublishGap, blockSize_)
        {
            // A StoreException here only means nothing was recovered from a persisted state, so
            // construction still succeeds with an empty store.
            try
            {
                // With no used list yet, the free list is filled first so that recovery has blocks
                // to work with.
                if (_usedList == null)
                {
                    growFreeListIfEmpty();
                }

                recover();
                getLastPersisted();

                _firstGapCheckDone = false;
            }
            catch (StoreException)
            {
                // do nothing; exception is for telling the user that the
                // store is not recovered from a persisted state.
            }
        }

        /// <summary>Discard all messages up to and including the message at the specified sequence number.</summary>
        /// <remarks>After the first discard, gap checking follows the setting given at construction.</remarks>
        /// <param name="sequence">The sequence number up to which messages should be discarded.</param>
        /// <since>5.0.0.0</since>
        public override void discardUpTo(ulong sequence)
        {
            // The base discard runs before the flag is set, so if it throws, gap checking stays
            // held back.
            base.discardUpTo(sequence);
            if (!_firstGapCheckDone)
            {
                _firstGapCheckDone = true;
            }
        }

        /// <summary>Determines whether the client should throw an exception
        ///   if it publishes a message with a sequence number that will 
        ///   create an out-of-order gap in the published sequence.</summary>
        /// <returns><c>true</c> if the client will check for a gap in the sequence numbers;
        ///   <c>false</c> otherwise.</returns>
        public override bool getErrorOnPublishGap()
        {
            // Until the first discard this reports false whatever was set at construction, so gap
            // errors are held back while no acknowledgement has yet been received.
            if (!_firstGapCheckDone)
            {
                return false;
            }

            return base.getErrorOnPublishGap();
        }

        /// <summary>
        /// Left empty because the contents live only in memory and are simply lost when the
        /// application stops.
        /// </summary>
        public override void Dispose()
        {
        }
    }
}
