namespace AMPS.Client
{
	/// <summary>
	/// Called on each thread a transport starts, before the thread does its work.
	/// </summary>
	public interface ThreadCreatedHandler
	{
		void invoke();
	}
}
