namespace AMPS.Client
{
	/// <summary>
	/// A named client; a transport takes its name for the threads it starts.
	/// </summary>
	public class Client
	{
		private string _name;

		public Client(string name)
		{
			_name = name;
		}
		public string getName()
		{
			return _name;
		}
	}
}
