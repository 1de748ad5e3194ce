using System;

namespace AMPS.Client
{
	/// <summary>
	/// A connection to the server that sends messages and hands those it receives to a handler.
	/// </summary>
	public interface Transport
	{
		void setMessageHandler(MessageHandler handler);
		void connect(Uri uri);
		Message allocateMessage();
		void send(Message message);
		void sendWithoutRetry(Message message, bool batch);
		void setBatchSend(int batchSizeBytes, int timeoutMillis);
		void close();
	}
}
