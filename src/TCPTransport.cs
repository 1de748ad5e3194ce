using System;
using AMPS.Client.Exceptions;
using System.IO;
using System.Threading;

namespace AMPS.Client
{
    /// <summary>
    /// Class TCPTransport.
    /// </summary>
    public class TCPTransport : Transport
    {
        /// <summary>
        /// The impl
        /// </summary>
        protected TCPTransportImpl impl = null;
        /// <summary>
        /// The protocol
        /// </summary>
        protected Protocol protocol = null;

        /// <summary>
        /// The URI
        /// </summary>
        protected Uri uri = null;

        /// <summary>
        /// The send lock
        /// </summary>
        protected object sendLock = new Object();
        /// <summary>
        /// The send buffer
        /// </summary>
        protected MemoryStream sendBuffer = new MemoryStream(4096);

        /// <summary>
        /// The batch send buffer
        /// </summary>
        protected MemoryStream batchSendBuffer = null;
        /// <summary>
        /// The batch send timeout
        /// </summary>
        protected int batchSendTimeout = 0;
        /// <summary>
        /// The batch send thread
        /// </summary>
        protected BatchSendThread batchSendThread = null;
        /// <summary>
        /// The batch last send
        /// </summary>
        protected DateTime batchLastSend = DateTime.MinValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="TCPTransport" /> class.
        /// </summary>
        /// <param name="msgType">Type of the MSG.</param>
        /// <param name="properties">The properties.</param>
        public TCPTransport(Protocol msgType, Properties properties)
        {
            // properties is assigned before createImpl, because the virtual createImpl reads it.
            this.properties = properties;
            this.protocol = msgType;

            createImpl();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TCPTransport" /> class.
        /// </summary>
        /// <param name="msgType">Type of the MSG.</param>
        /// <param name="impl">The impl.</param>
        public TCPTransport(Protocol msgType, TCPTransportImpl impl)
            : this(msgType, new Properties())
        {
            // The impl passed in replaces the one createImpl built from empty properties.
            this.impl = impl;
        }


        /// <summary>
        /// Creates the impl.
        /// </summary>
        protected virtual void createImpl()
        {
            impl = new TCPTransportImpl(protocol, properties);
        }

        /// <summary>
        /// Properties of this transport
        /// </summary>
        protected Properties properties;

        /// <summary>
        /// Creates the transport.
        /// </summary>
        /// <param name="messageType">Type of the message.</param>
        /// <param name="impl">The impl.</param>
        /// <returns>A new TCPTransport with the given settings.</returns>
        public static TCPTransport createTransport(Protocol messageType, TCPTransportImpl impl)
        {
            return new TCPTransport(messageType, impl);
        }

        /// <summary>
        /// The default connect timeout
        /// </summary>
        protected static int _defaultConnectTimeout = 0;
        /// <summary>
        /// Sets the default connect timeout (in milliseconds).
        /// </summary>
        /// <param name="defaultConnectTimeoutMillis_">amount of time, in milliseconds, before giving up on connect.  A value less than or equal to 0 is infinite.</param>
        public static void setDefaultConnectTimeout(int defaultConnectTimeoutMillis_)
        {
            _defaultConnectTimeout = defaultConnectTimeoutMillis_;
        }
        /// <summary>
        /// Gets the default connect timeout.
        /// </summary>
        /// <returns>System.Int32.</returns>
        public static int getDefaultConnectTimeout()
        {
            return _defaultConnectTimeout;
        }

        /// <summary>
        /// Gets the idle action.
        /// </summary>
        /// <returns>Action.</returns>
        public Action getIdleAction()
        {
            return impl.getIdleAction();
        }
        /// <summary>
        /// Sets the idle action.
        /// </summary>
        /// <param name="idleAction">The idle action.</param>
        public void setIdleAction(Action idleAction)
        {
            impl.setIdleAction(idleAction);
        }

        /// <summary>
        /// Sets the message handler.
        /// </summary>
        /// <param name="ml">The ml.</param>
        public void setMessageHandler(MessageHandler ml)
        {
            impl.setMessageHandler(ml);
        }
        /// <summary>
        /// Sets the disconnect handler.
        /// </summary>
        /// <param name="dh">The dh.</param>
        public void setDisconnectHandler(TransportDisconnectHandler dh)
        {
            impl.setDisconnectHandler(dh);
        }
        /// <summary>
        /// Sets the exception listener.
        /// </summary>
        /// <param name="exceptionListener">The exception listener.</param>
        public void setExceptionListener(TCPTransportImpl.ExceptionListener exceptionListener)
        {
            impl.setExceptionListener(exceptionListener);
        }

        /// <summary>
        /// Sets the thread created handler.
        /// </summary>
        /// <param name="handler">The handler.</param>
        public void setThreadCreatedHandler(ThreadCreatedHandler handler)
        {
            impl.setThreadCreatedHandler(handler);
        }

        /// <summary>
        /// Sets the transport filter.
        /// </summary>
        /// <param name="filter_">The filter.</param>
        public void setTransportFilter(TransportFilter filter_)
        {
            if (filter_ == null)
            {
                impl.setTransportFilter(null);
            }
            else
            {
                // A plain TransportFilter is wrapped so the impl always receives the modifiable
                // filter type.
                impl.setTransportFilter(new TransportFilterWrapper(filter_));
            }
        }

        /// <summary>
        /// Sets the transport filter.
        /// </summary>
        /// <param name="filter_">The filter.</param>
        public void setTransportFilter(TransportFilterModifiable filter_)
        {
            impl.setTransportFilter(filter_);
        }

        /// <summary>
        /// Sets the read timeout.
        /// </summary>
        /// <param name="readTimeoutMillis_">The read timeout millis.</param>
        public void setReadTimeout(int readTimeoutMillis_)
        {
            impl.setReadTimeout(readTimeoutMillis_);
        }

        /// <summary>
        /// Connects the specified URI.
        /// </summary>
        /// <param name="uri">The URI.</param>
        public void connect(Uri uri)
        {
            this.uri = uri;
            impl.connect(uri);
        }

        /// <summary>
        /// Closes this instance.
        /// </summary>
        public void close()
        {
            // The batch thread is stopped and joined before disconnecting, so its final flush runs
            // while the connection is still up. batchLastSend is reset so a later batch starts a
            // fresh window.
            if (batchSendThread != null)
            {
                batchSendThread.stop();
                batchSendThread.Join();
                batchSendThread = null;
                batchLastSend = DateTime.MinValue;
            }
            impl.disconnect();
        }

        /// <summary>
        /// Disconnects this instance.
        /// </summary>
        public void disconnect()
        {
            if (batchSendThread != null)
            {
                batchSendThread.stop();
                batchSendThread.Join();
                batchSendThread = null;
                batchLastSend = DateTime.MinValue;
            }
            impl.disconnect();
        }

        /// <summary>
        /// Handles the close event.
        /// </summary>
        /// <param name="failedVersion">The failed version.</param>
        /// <param name="message">The message.</param>
        /// <param name="exception">The exception.</param>
        public void handleCloseEvent(int failedVersion, string message, Exception exception)
        {
            impl.handleCloseEvent(failedVersion, message, exception);
        }

        /// <summary>
        /// Sends the without retry.
        /// </summary>
        /// <param name="message">The message.</param>
        public void sendWithoutRetry(Message message)
        {
            sendWithoutRetry(message, false);
        }

        /// <summary>
        /// Sends the without retry.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="batch">if set to <c>true</c> [batch].</param>
        public void sendWithoutRetry(Message message, bool batch)
        {
            lock (sendLock)
            {
                if (batch)
                {
                    long oldPos = batchSendBuffer.Position;
                    // The first message after an idle period starts the batch clock and wakes the
                    // background sender, which is waiting in lockedSendBatch for batchLastSend to
                    // become set.
                    if (batchLastSend == DateTime.MinValue)
                    {
                        batchLastSend = DateTime.Now;
                        Monitor.Pulse(sendLock);
                    }
                    // Flush the batch first when fewer than 24 bytes of capacity remain, or when
                    // the batch has been open longer than batchSendTimeout milliseconds. After a
                    // flush oldPos is read again, because sendBatch rewinds the buffer to zero on
                    // success.
                    if (oldPos > batchSendBuffer.Capacity - 24
                        || (int)(DateTime.Now - batchLastSend).TotalMilliseconds > batchSendTimeout)
                    {
                        sendBatch();
                        oldPos = batchSendBuffer.Position;
                    }
                    // Reserve a 4-byte length prefix ahead of the message. The buffer grows by
                    // four bytes before serializing so the message bytes land after the prefix;
                    // the prefix is filled in once the serialized size is known.
                    batchSendBuffer.SetLength(batchSendBuffer.Length + 4);
                    batchSendBuffer.Position += 4;
                    Message.SerializationResult r = message.serialize(batchSendBuffer);
                    if (r == Message.SerializationResult.BufferTooSmall)
                    {
                        // The reserved prefix is taken back first. A message that did not fit into
                        // a non-empty batch is retried against an emptied batch. If it did not fit
                        // even into an empty batch, it is sent alone through the non-batch path,
                        // whose buffer grows as needed.
                        batchSendBuffer.SetLength(oldPos);
                        if (oldPos != 0)
                        {
                            sendBatch();
                            sendWithoutRetry(message, true);
                        }
                        else
                        {
                            sendWithoutRetry(message);
                        }
                        return;
                    }
                    // The frame length leaves out the 4-byte prefix. For example, if oldPos is 100
                    // and Position is 164 after serializing, the length written at offset 100 is
                    // 60.
                    int length = (int)(batchSendBuffer.Position - oldPos - 4);
                    Utilities.writeInt32(length, batchSendBuffer.GetBuffer(), oldPos);
                    batchSendBuffer.Position = oldPos + 4 + length;
                }
                else
                {
                    // Any pending batched bytes go out before this message so that the order of
                    // sends is kept on the wire.
                    if (batchSendBuffer != null && batchSendBuffer.Length > 0)
                    {
                        sendBatch();
                    }
                    // Bytes 0..3 are kept free for the length prefix, written after serializing as
                    // Position minus 4.
                    sendBuffer.SetLength(4);
                    sendBuffer.Position = 4;
                    Message.SerializationResult r = message.serialize(sendBuffer);

                    if (r == Message.SerializationResult.BufferTooSmall)
                    {
                        // The buffer doubles in capacity and serializing is retried until the
                        // message fits. For example, 4096 becomes 8192, then 16384. A result that
                        // is neither Ok nor BufferTooSmall sends nothing.
                        sendBuffer = new MemoryStream(2 * sendBuffer.Capacity);
                        sendWithoutRetry(message);
                        return;
                    }
                    else if (r == Message.SerializationResult.Ok)
                    {
                        Utilities.writeInt32((int)sendBuffer.Position - 4, sendBuffer.GetBuffer(), 0);
                        sendBuffer.Position = 0;

                        impl.send(sendBuffer);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the batch send.
        /// </summary>
        /// <param name="batchSizeBytes">The batch size bytes.</param>
        /// <param name="timeoutMillis">The timeout millis.</param>
        public void setBatchSend(int batchSizeBytes, int timeoutMillis)
        {
            lock (sendLock)
            {
                if ((batchSendBuffer != null && batchSendBuffer.Length > 0) || batchSendThread != null)
                {
                    // schedule immediate batch send
                    batchSendThread.stop();
                    // PulseAll wakes the batch thread if it is blocked in Monitor.Wait, so it can
                    // see stopped and exit.
                    Monitor.PulseAll(sendLock);
                    // The lock is released while joining, because the batch thread's final
                    // lockedSendBatch call must acquire sendLock to finish. Holding the lock here
                    // would deadlock the Join.
                    Monitor.Exit(sendLock);
                    batchSendThread.Join();
                    Monitor.Enter(sendLock);
                    batchSendThread = null;
                    // send what remains
                    sendBatch();
                }
                if (batchSizeBytes > 0)
                {
                    batchSendBuffer = new MemoryStream(batchSizeBytes);
                    batchSendBuffer.Position = 0;
                    batchSendBuffer.SetLength(0);
                    // start the background batch sender
                    batchSendThread = new BatchSendThread(this);
                }
                else
                {
                    batchSendBuffer = null;
                    if (batchSendThread != null)
                    {
                        batchSendThread.stop();
                        Monitor.PulseAll(sendLock);
                        // The lock is released around Join for the same reason as above: the
                        // exiting thread takes sendLock once more.
                        Monitor.Exit(sendLock);
                        batchSendThread.Join();
                        Monitor.Enter(sendLock);
                        batchSendThread = null;
                    }
                }
                batchSendTimeout = timeoutMillis;
                batchLastSend = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Locks the send batch.
        /// </summary>
        /// <returns>System.Int32.</returns>
        protected int lockedSendBatch()
        {
            lock (sendLock)
            {
                if (batchLastSend == DateTime.MinValue)
                {
                    // With no batch open, the thread waits up to batchSendTimeout for the first
                    // batched message's Pulse. If one arrived, it returns the time still left on
                    // that batch's window.
                    Monitor.Wait(sendLock, batchSendTimeout);
                    return batchLastSend == DateTime.MinValue
                        ? batchSendTimeout
                        : batchSendTimeout - (int)(DateTime.Now - batchLastSend).TotalMilliseconds;
                }
                else if (batchSendTimeout < (int)(DateTime.Now - batchLastSend).TotalMilliseconds)
                {
                    sendBatch();
                }

                return batchSendTimeout - (int)(DateTime.Now - batchLastSend).TotalMilliseconds;
            }
        }

        /// <summary>
        /// Sends the batch.
        /// </summary>
        protected void sendBatch()
        {
            if (batchSendBuffer == null || batchSendBuffer.Length == 0)
            {
                return;
            }
            // On a disconnect the position is restored so the unsent batch stays in the buffer and
            // can be sent again later. It is cleared only after impl.send succeeds.
            long pos = batchSendBuffer.Position;
            batchSendBuffer.Position = 0;
            try
            {
                impl.send(batchSendBuffer);
                batchSendBuffer.Position = 0;
                batchSendBuffer.SetLength(0);
                batchLastSend = DateTime.Now;
            }
            catch (DisconnectedException de)
            {
                batchSendBuffer.Position = pos;
                try
                {
                    handleCloseEvent(getVersion(), "Disconnected", de);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Sends the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void send(Message message)
        {
            // The lock is held across every retry, so no other send can interleave between a
            // disconnect and the resend.
            lock (sendLock)
            {
                // The message is retried until it is sent. handleCloseEvent is expected to
                // reconnect, or to throw something other than RetryOperationException to end the
                // loop. A RetryOperationException simply loops again.
                while (true)
                {
                    try
                    {
                        sendWithoutRetry(message);
                        return;
                    }
                    catch (DisconnectedException de)
                    {
                        try
                        {
                            handleCloseEvent(getVersion(), "Disconnected", de);
                        }
                        catch (RetryOperationException)
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Allocates the message object.
        /// </summary>
        /// <returns>AMPS.Client.Message.</returns>
        public Message allocateMessage()
        {
            return this.protocol.allocateMessage();
        }

        /// <summary>
        /// Retrieves the number of bytes which are waiting to be written to the transport.
        /// </summary>
        /// <returns>number of bytes waiting to be sent</returns>
        public long writeQueueSize()
        {
            try
            {
                return impl.writeQueueSize();
            }
            catch (NullReferenceException)
            {
                throw new DisconnectedException("not connected");
            }
        }
        /// <summary>
        /// Retrieves the number of bytes which are waiting in the buffer from the transport.
        /// </summary>
        /// <returns>number of bytes read</returns>
        public long readQueueSize()
        {
            try
            {
                return impl.readQueueSize();
            }
            catch (NullReferenceException)
            {
                throw new DisconnectedException("not connected");
            }
        }

        /// <summary>
        /// Waits for all data on the transport to be sent.
        /// </summary>
        /// <returns>the amount of time, in milliseconds, it took to flush</returns>
        public long flush()
        {
            try
            {
                return impl.flush();
            }
            catch (NullReferenceException)
            {
                throw new DisconnectedException("not connected");
            }
        }
        /// <summary>
        /// Waits for all data on the transport to be sent, for at most the given timeout.
        /// </summary>
        /// <param name="timeout">the amount of time to wait for all data to flush</param>
        /// <returns>the amount of time, in milliseconds, it took to flush</returns>
        public long flush(long timeout)
        {
            try
            {
                return impl.flush(timeout);
            }
            catch (NullReferenceException)
            {
                throw new DisconnectedException("not connected");
            }
        }

        /// <summary>
        /// Gets the socket of this instance.
        /// </summary>
        /// <returns>Socket.</returns>
        public System.Net.Sockets.Socket socket()
        {
            try
            {
                return impl.socket();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <returns>System.Int32.</returns>
        public int getVersion()
        {
            return impl._connectionVersion;
        }

        /// <summary>
        /// Inits from client.
        /// </summary>
        /// <param name="client_">The client_.</param>
        public void initFromClient(Client client_)
        {
            impl.initFromClient(client_);
        }

        /// <summary>
        /// Class BatchSendThread.
        /// </summary>
        protected class BatchSendThread
        {
            internal TCPTransport transport;
            internal volatile bool stopped = false;
            private Barrier barrier;
            internal Thread _thread;

            /// <summary>
            /// The last send
            /// </summary>
            internal DateTime lastSend = DateTime.Now;

            /// <summary>
            /// Initializes a new instance of the <see cref="BatchSendThread" /> class.
            /// </summary>
            /// <param name="transport">The transport.</param>
            internal BatchSendThread(TCPTransport transport)
            {
                this.transport = transport;
                stopped = false;
                // The two-party barrier makes the constructor return only after run has started.
                // The thread name is set after that rendezvous unless a ThreadCreatedHandler-style
                // hook already named it.
                barrier = new System.Threading.Barrier(2);
                _thread = new Thread(o => { run(); });
                _thread.IsBackground = true;
                _thread.Start();
                barrier.SignalAndWait();
                if (this._thread.Name == null)
                {
                    this._thread.Name = "AMPS C# Client Background Batch Send Thread";
                }
            }
            /// <summary>
            /// Stops this instance.
            /// </summary>
            public void stop()
            {
                this.stopped = true;
            }
            /// <summary>
            /// Joins this instance.
            /// </summary>
            public void Join()
            {
                _thread.Join();
            }
            /// <summary>
            /// Runs this instance.
            /// </summary>
            internal void run()
            {
                barrier.SignalAndWait();
                while (!stopped)
                {
                    int waitTime = transport.lockedSendBatch();
                    int wait = 0;
                    // Sleeping happens in slices of at most 100 ms so that stop is noticed within
                    // about 100 ms. A non-positive waitTime skips sleeping and checks again
                    // immediately.
                    while (!stopped && wait < waitTime)
                    {
                        int sleepTime = (waitTime > 100) ? 100 : waitTime;
                        System.Threading.Thread.Sleep(sleepTime);
                        wait += sleepTime;
                    }
                }
                // One last lockedSendBatch after stopping gives any pending batch a final chance
                // to be sent once its window is up.
                transport.lockedSendBatch();
            }
        }
    }

    /// <summary>
    /// Class URIProperties.
    /// </summary>
    public class URIProperties : Properties
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="URIProperties" /> class.
        /// </summary>
        /// <param name="uri_">The URI_.</param>
        public URIProperties(Uri uri_)
        {
            parse(uri_);
        }

        /// <summary>
        /// Parses the specified URI_.
        /// </summary>
        /// <param name="uri_">The URI_.</param>
        private void parse(Uri uri_)
        {
            this.Clear();
            // The query is split on '=' and '&' by hand. Keys and values are URI-unescaped. A
            // segment with no '=' is merged into the following key, and a duplicate key is passed
            // to Add again.
            string query = uri_.Query.TrimStart(new Char[] { '?' });

            int start = 0;
            int keylen = 0;
            int nextStart = 0;

            for (int i = 0; i < query.Length; i++)
            {
                // nextStart == 0 means a key is still being scanned. The first '=' ends the key,
                // and later '=' characters become part of the value.
                if (nextStart == 0)
                {
                    if (query[i] == '=')
                    {
                        nextStart = i + 1;
                        keylen = i - start;
                    }
                }
                else
                {
                    if (query[i] == '&')
                    {
                        this.Add(Uri.UnescapeDataString(query.Substring(start, keylen)), Uri.UnescapeDataString(query.Substring(nextStart, i - nextStart)));
                        start = i + 1;
                        nextStart = 0;
                    }
                }
            }
            // The last pair has no trailing '&', so it is added here when a value start was seen.
            // An empty final value gives nextStart == query.Length, which is still greater than
            // start.
            if (nextStart > start)
            {
                this.Add(Uri.UnescapeDataString(query.Substring(start, keylen)), Uri.UnescapeDataString(query.Substring(nextStart)));
            }
        }
    }
}
