using System;

namespace AMPS.Client.Exceptions
{
	/// <summary>
	/// The operation should be tried again.
	/// </summary>
	public class RetryOperationException : Exception
	{
		public RetryOperationException(string message) : base(message)
		{
		}
	}
}
