using System;

namespace AMPS.Client
{
	/// <summary>
	/// Called when a transport loses its connection; it may connect again.
	/// </summary>
	public interface TransportDisconnectHandler
	{
		void invoke(Exception exception);
	}
}
