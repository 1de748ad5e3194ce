// A stand-in for the message server, for the example and the tests: a small server on
// 127.0.0.1 that reads the client's frames (a 4-byte big-endian length, then the bytes) and
// knows three commands. subscribe remembers the topic for the connection; publish keeps the body
// under its topic and forwards the frame to every connection subscribed to that topic; sow
// answers with the bodies kept under the topic.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace AMPS.Client
{
	public class StandInServer
	{
		private TcpListener _listener;
		private object _lock = new object();
		// the topics each connection subscribed to
		private Dictionary<Socket, HashSet<string>> _subscriptions = new Dictionary<Socket, HashSet<string>>();
		private Dictionary<string, List<byte[]>> _kept = new Dictionary<string, List<byte[]>>();

		/// <summary>
		/// Serves on 127.0.0.1 and the port given as the first argument until stopped.
		/// </summary>
		public static void Main(string[] args)
		{
			StandInServer server = new StandInServer(int.Parse(args[0]));
			Console.WriteLine("stand-in server listening on 127.0.0.1:" + server.getPort());
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>
		/// Starts serving on the port; 0 takes a free one.
		/// </summary>
		public StandInServer(int port)
		{
			_listener = new TcpListener(IPAddress.Loopback, port);
			_listener.Start();
			new Thread(accept) { IsBackground = true }.Start();
		}

		public int getPort()
		{
			return ((IPEndPoint) _listener.LocalEndpoint).Port;
		}

		/// <summary>
		/// Stops listening and drops every connection.
		/// </summary>
		public void stop()
		{
			_listener.Stop();
			lock (_lock) {
				foreach (Socket connection in _subscriptions.Keys) {
					connection.Close();
				}
			}
		}

		private void accept()
		{
			try {
				while (true) {
					Socket connection = _listener.AcceptSocket();
					lock (_lock) {
						_subscriptions[connection] = new HashSet<string>();
					}
					new Thread(() => serve(connection)) { IsBackground = true }.Start();
				}
			} catch (Exception) {
				// the listener was stopped
			}
		}

		private void serve(Socket connection)
		{
			byte[] prefix = new byte[4];
			try {
				while (receive(connection, prefix)) {
					byte[] frame = new byte[BinaryPrimitives.ReadInt32BigEndian(prefix)];
					if (!receive(connection, frame)) {
						break;
					}
					if (frame.Length > 0) {
						handle(connection, frame);
					}
				}
			} catch (Exception) {
				// a dropped connection or a frame that is not a JSON header
			}
			lock (_lock) {
				_subscriptions.Remove(connection);
			}
			connection.Close();
		}

		private void handle(Socket connection, byte[] frame)
		{
			Utf8JsonReader reader = new Utf8JsonReader(frame);
			using JsonDocument header = JsonDocument.ParseValue(ref reader);
			byte[] body = frame[(int) reader.BytesConsumed..];
			JsonElement topicElement;
			string topic = header.RootElement.TryGetProperty("t", out topicElement) ? topicElement.GetString() : "";
			lock (_lock) {
				switch (header.RootElement.GetProperty("c").GetString()) {
				case "subscribe":
					_subscriptions[connection].Add(topic);
					break;
				case "publish":
					if (!_kept.ContainsKey(topic)) {
						_kept[topic] = new List<byte[]>();
					}
					_kept[topic].Add(body);
					foreach (KeyValuePair<Socket, HashSet<string>> subscriber in _subscriptions) {
						if (subscriber.Value.Contains(topic)) {
							send(subscriber.Key, frame);
						}
					}
					break;
				case "sow":
					MemoryStream reply = new MemoryStream();
					reply.Write(Encoding.UTF8.GetBytes("{\"c\":\"sow\",\"t\":" + JsonSerializer.Serialize(topic) + "}"));
					List<byte[]> bodies = _kept.GetValueOrDefault(topic, new List<byte[]>());
					for (int i = 0; i < bodies.Count; i++) {
						reply.Write(Encoding.UTF8.GetBytes("{\"k\":\"" + (i + 1) + "\",\"l\":" + bodies[i].Length + "}"));
						reply.Write(bodies[i]);
					}
					send(connection, reply.ToArray());
					break;
				}
			}
		}

		private static void send(Socket connection, byte[] frame)
		{
			byte[] prefix = new byte[4];
			BinaryPrimitives.WriteInt32BigEndian(prefix, frame.Length);
			try {
				connection.Send(new ArraySegment<byte>[] { prefix, frame });
			} catch (Exception) {
				// that connection is gone; its own thread drops it
			}
		}

		/// <summary>
		/// Fills buffer from the connection; false at the end of the stream.
		/// </summary>
		private static bool receive(Socket connection, byte[] buffer)
		{
			for (int got = 0, n; got < buffer.Length; got += n) {
				n = connection.Receive(buffer, got, buffer.Length - got, SocketFlags.None);
				if (n == 0) {
					return false;
				}
			}
			return true;
		}
	}
}
