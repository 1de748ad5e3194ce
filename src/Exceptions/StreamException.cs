using System;

namespace AMPS.Client.Exceptions
{
	/// <summary>
	/// The bytes read do not form a valid frame.
	/// </summary>
	public class StreamException : Exception
	{
		public StreamException(string message) : base(message)
		{
		}
	}
}
