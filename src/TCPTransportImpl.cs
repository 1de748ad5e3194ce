using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using AMPS.Client.Exceptions;

namespace AMPS.Client
{
	/// <summary>
	/// The socket under a TCPTransport. Frames are a 4-byte big-endian length and that many bytes;
	/// a background thread reads them and hands each, through the filter, to the protocol's
	/// parser and so to the message handler. _connectionVersion counts connections, so that a
	/// close event of an older connection is ignored.
	/// </summary>
	public class TCPTransportImpl
	{
		/// <summary>
		/// Gets what the message handler throws; reading goes on.
		/// </summary>
		public interface ExceptionListener
		{
			void exceptionThrown(Exception exception);
		}

		public int _connectionVersion;
		private Protocol _protocol;
		private Properties _properties;
		private Socket _socket;
		private object _lock = new object();
		private object _sendLock = new object();
		// the bytes of the send under way
		private int _writing;
		private int _readTimeout;
		private string _clientName;
		private Action _idleAction;
		private MessageHandler _messageHandler;
		private TransportDisconnectHandler _disconnectHandler;
		private ExceptionListener _exceptionListener;
		private ThreadCreatedHandler _threadCreatedHandler;
		private TransportFilterModifiable _filter;

		public TCPTransportImpl(Protocol protocol, Properties properties)
		{
			_protocol = protocol;
			_properties = properties;
		}

		public Action getIdleAction()
		{
			return _idleAction;
		}
		/// <summary>
		/// Runs on the reader thread each time a read times out.
		/// </summary>
		public void setIdleAction(Action idleAction)
		{
			_idleAction = idleAction;
		}
		public void setMessageHandler(MessageHandler handler)
		{
			_messageHandler = handler;
		}
		public void setDisconnectHandler(TransportDisconnectHandler handler)
		{
			_disconnectHandler = handler;
		}
		public void setExceptionListener(ExceptionListener listener)
		{
			_exceptionListener = listener;
		}
		public void setThreadCreatedHandler(ThreadCreatedHandler handler)
		{
			_threadCreatedHandler = handler;
		}
		public void setTransportFilter(TransportFilterModifiable filter)
		{
			_filter = filter;
		}
		/// <summary>
		/// The socket's receive timeout in milliseconds; 0 waits for ever.
		/// </summary>
		public void setReadTimeout(int readTimeoutMillis)
		{
			_readTimeout = readTimeoutMillis;
			Socket s = _socket;
			if (s != null) {
				s.ReceiveTimeout = readTimeoutMillis;
			}
		}
		/// <summary>
		/// Takes the client's name for the reader threads started from now on.
		/// </summary>
		public void initFromClient(Client client)
		{
			_clientName = client.getName();
		}

		/// <summary>
		/// Connects to the URI's host and port within TCPTransport.getDefaultConnectTimeout()
		/// milliseconds (none when 0 or less), with the tcp_ socket options of the properties, and
		/// starts the reader thread of the new connection.
		/// </summary>
		public void connect(Uri uri)
		{
			lock (_lock) {
				Socket s = new Socket(SocketType.Stream, ProtocolType.Tcp);
				foreach ((string name, string value) in _properties) {
					switch (name) {
					case "tcp_nodelay":
						s.NoDelay = bool.Parse(value);
						break;
					case "tcp_keepalive":
						s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, bool.Parse(value));
						break;
					case "tcp_sndbuf":
						s.SendBufferSize = int.Parse(value);
						break;
					case "tcp_rcvbuf":
						s.ReceiveBufferSize = int.Parse(value);
						break;
					}
				}
				s.ReceiveTimeout = _readTimeout;
				int timeout = TCPTransport.getDefaultConnectTimeout();
				try {
					if (timeout <= 0) {
						s.Connect(uri.Host, uri.Port);
					} else if (!s.ConnectAsync(uri.Host, uri.Port).Wait(timeout)) {
						throw new TimeoutException("no connection within " + timeout + " ms");
					}
				} catch (Exception e) {
					s.Close();
					throw new DisconnectedException("could not connect to " + uri, e);
				}
				Socket old = _socket;
				_socket = s;
				old?.Close();
				int version = ++_connectionVersion;
				Thread reader = new Thread(() => read(s, version));
				reader.IsBackground = true;
				reader.Name = "TCP reader " + _clientName;
				reader.Start();
			}
		}

		/// <summary>
		/// Closes the connection; its reader thread ends without a close event.
		/// </summary>
		public void disconnect()
		{
			lock (_lock) {
				Socket s = _socket;
				_socket = null;
				s?.Close();
			}
		}

		/// <summary>
		/// Closes the connection of failedVersion, if it is the current one, and calls the
		/// disconnect handler, or, with none, throws DisconnectedException.
		/// </summary>
		public void handleCloseEvent(int failedVersion, string message, Exception exception)
		{
			lock (_lock) {
				if (failedVersion != _connectionVersion) {
					return;
				}
				disconnect();
				if (_disconnectHandler == null) {
					throw new DisconnectedException(message, exception);
				}
				_disconnectHandler.invoke(exception);
			}
		}

		/// <summary>
		/// Writes the frames of the stream, from its position to its length, before it returns;
		/// with a filter, each frame's bytes pass through its outgoing call first.
		/// </summary>
		public void send(MemoryStream stream)
		{
			Socket s = _socket;
			if (s == null) {
				throw new DisconnectedException("not connected");
			}
			byte[] data = stream.GetBuffer();
			int offset = (int) stream.Position, length = (int) (stream.Length - stream.Position);
			lock (_sendLock) {
				_writing = length;
				try {
					if (_filter == null) {
						s.Send(data, offset, length, SocketFlags.None);
					} else {
						for (int pos = offset, size; pos < offset + length; pos += 4 + size) {
							size = Utilities.readInt32(data, pos);
							byte[] frame = data;
							int frameOffset = pos + 4, frameLength = size;
							_filter.outgoing(ref frame, ref frameOffset, ref frameLength);
							byte[] prefix = new byte[4];
							Utilities.writeInt32(frameLength, prefix, 0);
							s.Send(new ArraySegment<byte>[] { prefix, new ArraySegment<byte>(frame, frameOffset, frameLength) });
						}
					}
				} catch (Exception e) when (e is SocketException || e is ObjectDisposedException) {
					throw new DisconnectedException("send failed", e);
				} finally {
					_writing = 0;
				}
			}
		}

		/// <summary>
		/// The bytes of a send under way; sends write all before they return.
		/// </summary>
		public long writeQueueSize()
		{
			return _socket.Connected ? _writing : 0;
		}
		/// <summary>
		/// The bytes received on the socket that the reader thread has not yet taken.
		/// </summary>
		public long readQueueSize()
		{
			return _socket.Available;
		}
		/// <summary>
		/// Waits for a send under way; returns the milliseconds it took.
		/// </summary>
		public long flush()
		{
			return flush(Timeout.Infinite);
		}
		public long flush(long timeout)
		{
			long start = Environment.TickCount64;
			if (_socket.Connected && Monitor.TryEnter(_sendLock, (int) timeout)) {
				Monitor.Exit(_sendLock);
			}
			return Environment.TickCount64 - start;
		}
		public Socket socket()
		{
			return _socket;
		}

		/// <summary>
		/// The reader thread of one connection. End of stream, a socket error or a corrupt frame
		/// closes that connection, unless it was closed or replaced already.
		/// </summary>
		private void read(Socket s, int version)
		{
			ProtocolParser parser = _protocol.getMessageStream();
			SimpleReadBuffer readBuffer = new SimpleReadBuffer();
			byte[] frame = new byte[4096];
			try {
				_threadCreatedHandler?.invoke();
				while (true) {
					receive(s, frame, 4);
					int length = Utilities.readInt32(frame, 0);
					if (frame.Length < length) {
						frame = new byte[length];
					}
					receive(s, frame, length);
					byte[] data = frame;
					int offset = 0;
					_filter?.incoming(ref data, ref offset, ref length);
					readBuffer.Buffer = data;
					readBuffer.Position = offset;
					try {
						parser.process(readBuffer, length, _messageHandler);
					} catch (Exception e) when (!(e is StreamException)) {
						_exceptionListener?.exceptionThrown(e);
					}
				}
			} catch (Exception e) {
				if (_socket == s) {
					try {
						handleCloseEvent(version, "connection lost", e);
					} catch (Exception) {
					}
				}
			}
		}

		/// <summary>
		/// Reads count bytes into buffer, running the idle action each time the read times out.
		/// </summary>
		private void receive(Socket s, byte[] buffer, int count)
		{
			for (int got = 0; got < count; ) {
				try {
					int n = s.Receive(buffer, got, count - got, SocketFlags.None);
					if (n == 0) {
						throw new DisconnectedException("connection closed by the server");
					}
					got += n;
				} catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut) {
					_idleAction?.Invoke();
				}
			}
		}
	}
}
