/*
 * Tests of TCPTransport against a StandInServer on a free port. xUnit makes a new instance per
 * test, and Dispose closes every transport the test made, then stops the server. The transport's
 * message handler turns each message into a "command topic data" string in a blocking collection,
 * and next waits up to 5 seconds for each one, so order can be checked. The server forwards a
 * publish only to connections subscribed to its topic, so tests subscribe before publishing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;
using AMPS.Client.Exceptions;
using Xunit;

namespace AMPS.Client
{
	public class TCPTransportTests : IDisposable
	{
		/// <summary>
		/// Port 0 lets the operating system pick a free port; getPort reads it back.
		/// </summary>
		private StandInServer _server = new StandInServer(0);
		private List<TCPTransport> _transports = new List<TCPTransport>();
		private BlockingCollection<string> _received = new BlockingCollection<string>();

		// The handlers a test sets, each running the action given to it.
		private class Hooks : TransportDisconnectHandler, ThreadCreatedHandler, TransportFilter
		{
			/// <summary>
			/// The defaults do nothing, so a test replaces only the hooks it needs.
			/// </summary>
			public Action<Exception> disconnected = e => { };
			public Action threadCreated = () => { };
			public List<string> seen = new List<string>();
			public void invoke(Exception exception) { disconnected(exception); }
			public void invoke() { threadCreated(); }
			public void outgoing(byte[] buffer, int offset, int length) { see("out ", buffer, offset, length); }
			public void incoming(byte[] buffer, int offset, int length) { see("in ", buffer, offset, length); }
			private void see(string direction, byte[] buffer, int offset, int length)
			{
				lock (seen) {
					seen.Add(direction + Encoding.UTF8.GetString(buffer, offset, length));
				}
			}
		}

		private Uri uri(StandInServer server, string query = "")
		{
			// Anything after "/" is the query that carries transport options, as
			// SocketOptionsComeFromTheUri uses.
			return new Uri("tcp://127.0.0.1:" + server.getPort() + "/" + query);
		}
		private TCPTransport transport(string query = "")
		{
			TCPTransport transport = new TCPTransport(new JSONProtocol(), new URIProperties(uri(_server, query)));
			transport.setMessageHandler(new ActionMessageHandler(m =>
				_received.Add(m.getCommand() + " " + m.getTopic() + " " + m.getData())));
			_transports.Add(transport);
			return transport;
		}
		private static Message message(Transport transport, Message.Commands command, string data = null)
		{
			Message message = transport.allocateMessage();
			message.setCommand(command);
			message.setTopic("orders");
			if (data != null) {
				message.setData(data);
			}
			return message;
		}
		private string next()
		{
			string message;
			// The 5000 ms limit fails the test with a message instead of hanging when nothing
			// arrives.
			Assert.True(_received.TryTake(out message, 5000), "no message within 5 s");
			return message;
		}

		public void Dispose()
		{
			foreach (TCPTransport transport in _transports) {
				transport.close();
			}
			_server.stop();
		}

		[Fact]
		public void PublishedMessageComesBackToTheSubscriberAndSowGivesTheKeptRecords()
		{
			TCPTransport transport = this.transport();
			transport.connect(uri(_server));
			// Subscribing first makes the server echo each publish back to this connection. The
			// sow request then gets both kept bodies as separate records.
			transport.send(message(transport, Message.Commands.Subscribe));
			transport.send(message(transport, Message.Commands.Publish, "first"));
			Assert.Equal("Publish orders first", next());
			transport.send(message(transport, Message.Commands.Publish, "second"));
			Assert.Equal("Publish orders second", next());

			transport.send(message(transport, Message.Commands.SOW));
			Assert.Equal("SOW orders first", next());
			Assert.Equal("SOW orders second", next());
		}

		[Fact]
		public void BatchedSendsArriveWholeAndInOrder()
		{
			TCPTransport transport = this.transport();
			transport.connect(uri(_server));
			transport.send(message(transport, Message.Commands.Subscribe));
			// Batches of 64 bytes with a 20 ms timeout; the five publishes must each arrive whole
			// and in send order, however the batches split them.
			transport.setBatchSend(64, 20);
			for (int i = 0; i < 5; i++) {
				transport.sendWithoutRetry(message(transport, Message.Commands.Publish, "message " + i), true);
			}
			for (int i = 0; i < 5; i++) {
				Assert.Equal("Publish orders message " + i, next());
			}
		}

		[Fact]
		public void BatchedMessageTooLargeForTheBatchGoesOutWithNoEmptyFrame()
		{
			TCPTransport transport = this.transport();
			Hooks hooks = new Hooks();
			transport.setTransportFilter(hooks);
			transport.connect(uri(_server));
			transport.send(message(transport, Message.Commands.Subscribe));
			// A 128-byte batch with a 1000 ms timeout that the 200-character publish cannot fit.
			// An empty frame would show in the filter as exactly "out " with nothing after it, so
			// the test asserts no such entry.
			transport.setBatchSend(128, 1000);
			string large = new string('x', 200);
			transport.sendWithoutRetry(message(transport, Message.Commands.Publish, "small"), true);
			transport.sendWithoutRetry(message(transport, Message.Commands.Publish, large), true);
			Assert.Equal("Publish orders small", next());
			Assert.Equal("Publish orders " + large, next());
			Assert.DoesNotContain("out ", hooks.seen);
		}

		// Reads the thread of the transport's batch sender.
		private class BatchingTransport : TCPTransport
		{
			public BatchingTransport() : base(new JSONProtocol(), new Properties()) { }
			public Thread batchThread()
			{
				// Uses reflection to read the private _thread field of the BatchSendThread held in
				// batchSendThread.
				return (Thread) typeof(BatchSendThread).GetField("_thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(batchSendThread);
			}
		}

		[Fact]
		public void SettingBatchSendAgainStopsTheEarlierBatchThread()
		{
			BatchingTransport transport = new BatchingTransport();
			_transports.Add(transport);
			transport.setBatchSend(64, 20);
			Thread first = transport.batchThread();
			// The second setBatchSend is expected to have ended the first thread by the time it
			// returns.
			transport.setBatchSend(64, 20);
			Assert.False(first.IsAlive);
			transport.setBatchSend(0, 0);
		}

		[Fact]
		public void SocketOptionsComeFromTheUri()
		{
			// The query asks for TCP_NODELAY and a 4096-byte receive buffer.
			TCPTransport transport = this.transport("?tcp_nodelay=true&tcp_rcvbuf=4096");
			transport.connect(uri(_server));
			Assert.True(transport.socket().NoDelay);
			// Linux doubles the size asked for; both are far below the default
			Assert.InRange(transport.socket().ReceiveBufferSize, 4096, 8192);
		}

		[Fact]
		public void DisconnectHandlerIsCalledWhenTheServerDropsAndItsReconnectCarriesTheNextSend()
		{
			StandInServer other = new StandInServer(0);
			try {
				TCPTransport transport = this.transport();
				Hooks hooks = new Hooks();
				ManualResetEventSlim called = new ManualResetEventSlim();
				// The handler reconnects to the other server from inside the disconnect callback
				// and then signals. The sends that follow must go over the new connection, and the
				// subscribe is repeated because the other server has no subscription for it.
				hooks.disconnected = e => { transport.connect(uri(other)); called.Set(); };
				transport.setDisconnectHandler(hooks);
				transport.connect(uri(_server));
				// Stopping the server closes its end of the connection, which the transport is
				// expected to see as a disconnect.
				_server.stop();
				Assert.True(called.Wait(5000));
				transport.send(message(transport, Message.Commands.Subscribe));
				transport.send(message(transport, Message.Commands.Publish, "after"));
				Assert.Equal("Publish orders after", next());
			} finally {
				other.stop();
			}
		}

		[Fact]
		public void WithoutConnectionOrDisconnectHandlerSendAndQueueSizesThrow()
		{
			TCPTransport transport = this.transport();
			// With no connection and no disconnect handler, each of these three calls is expected
			// to throw DisconnectedException.
			Assert.Throws<DisconnectedException>(() => transport.send(message(transport, Message.Commands.Publish, "x")));
			Assert.Throws<DisconnectedException>(() => transport.writeQueueSize());
			Assert.Throws<DisconnectedException>(() => transport.readQueueSize());
		}

		[Fact]
		public void ReadQueueSizeCountsBytesNotYetHandedOn()
		{
			TCPTransport transport = this.transport();
			ManualResetEventSlim release = new ManualResetEventSlim();
			// The handler blocks until released, so the second publish stays queued as unread
			// bytes and readQueueSize turns positive. The Set at the end lets the handler finish
			// before Dispose.
			transport.setMessageHandler(new ActionMessageHandler(m => release.Wait(5000)));
			transport.connect(uri(_server));
			transport.send(message(transport, Message.Commands.Subscribe));
			transport.send(message(transport, Message.Commands.Publish, "held by the handler"));
			transport.send(message(transport, Message.Commands.Publish, "waiting behind it"));
			Assert.True(SpinWait.SpinUntil(() => transport.readQueueSize() > 0, 5000));
			// Everything written has already gone out, so the write queue is expected to be empty.
			Assert.Equal(0, transport.writeQueueSize());
			release.Set();
		}

		[Fact]
		public void IdleActionRunsWhenReadsTimeOut()
		{
			TCPTransport transport = this.transport();
			// Waiting for two signals proves the action runs more than once. The guard stops
			// Signal from throwing once the count reaches zero.
			CountdownEvent idle = new CountdownEvent(2);
			transport.setIdleAction(() => { if (idle.CurrentCount > 0) idle.Signal(); });
			// Nothing is sent, so the server stays silent and every 50 ms read times out.
			transport.setReadTimeout(50);
			transport.connect(uri(_server));
			Assert.True(idle.Wait(5000));
		}

		[Fact]
		public void ThreadCreatedHandlerRunsOnTheReaderThreadNamedForTheClient()
		{
			TCPTransport transport = this.transport();
			Hooks hooks = new Hooks();
			BlockingCollection<string> names = new BlockingCollection<string>();
			hooks.threadCreated = () => names.Add(Thread.CurrentThread.Name);
			transport.setThreadCreatedHandler(hooks);
			// The client's name is expected to appear in the reader thread's name, which the hook
			// reads on that thread.
			transport.initFromClient(new Client("order-entry"));
			transport.connect(uri(_server));
			string name;
			Assert.True(names.TryTake(out name, 5000));
			Assert.Contains("order-entry", name);
		}

		[Fact]
		public void FilterSeesTheBytesGoingOutAndComingIn()
		{
			TCPTransport transport = this.transport();
			Hooks hooks = new Hooks();
			transport.setTransportFilter(hooks);
			transport.connect(uri(_server));
			transport.send(message(transport, Message.Commands.Subscribe));
			transport.send(message(transport, Message.Commands.Publish, "seen"));
			Assert.Equal("Publish orders seen", next());
			// The filter sees each frame without its 4-byte length prefix. Only the publish comes
			// back in, because the server sends no reply to a subscribe.
			Assert.Equal(new[] { "out {\"c\":\"subscribe\",\"t\":\"orders\"}", "out {\"c\":\"publish\",\"t\":\"orders\"}seen",
				"in {\"c\":\"publish\",\"t\":\"orders\"}seen" }, hooks.seen);
		}
	}
}
