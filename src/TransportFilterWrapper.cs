namespace AMPS.Client
{
	/// <summary>
	/// Lets a TransportFilter stand where a TransportFilterModifiable is taken.
	/// </summary>
	public class TransportFilterWrapper : TransportFilterModifiable
	{
		private TransportFilter _filter;

		public TransportFilterWrapper(TransportFilter filter)
		{
			_filter = filter;
		}
		public void outgoing(ref byte[] buffer, ref int offset, ref int length)
		{
			_filter.outgoing(buffer, offset, length);
		}
		public void incoming(ref byte[] buffer, ref int offset, ref int length)
		{
			_filter.incoming(buffer, offset, length);
		}
	}
}
