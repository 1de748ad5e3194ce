using System.Collections.Generic;

namespace AMPS.Client
{
	/// <summary>
	/// Named string settings, such as the options of a connection URI.
	/// </summary>
	public class Properties : Dictionary<string, string>
	{
	}
}
