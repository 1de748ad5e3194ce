using System;

namespace AMPS.Client.Exceptions
{
	/// <summary>
	/// The transport has no connection, or lost it.
	/// </summary>
	public class DisconnectedException : Exception
	{
		public DisconnectedException(string message) : base(message)
		{
		}
		public DisconnectedException(string message, Exception inner) : base(message, inner)
		{
		}
	}
}
