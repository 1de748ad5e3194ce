using System;

namespace AMPS.Client.Exceptions
{
	/// <summary>
	/// A publish store cannot do what was asked.
	/// </summary>
	public class StoreException : Exception
	{
		public StoreException(string message) : base(message)
		{
		}
	}
}
