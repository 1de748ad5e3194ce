namespace AMPS.Client
{
	/// <summary>
	/// A log of the bookmarks of received messages.
	/// </summary>
	public interface BookmarkStore
	{
	}
}
