namespace AMPS.Client
{
	/// <summary>
	/// Asked by a bookmark log before it grows.
	/// </summary>
	public interface BookmarkStoreResizeHandler
	{
	}
}
