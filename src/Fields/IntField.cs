namespace AMPS.Client.Fields
{
	/// <summary>
	/// A field that holds a decimal integer, such as a body length.
	/// </summary>
	public class IntField : Field
	{
		/// <summary>
		/// The value of an optional '-' and the digits that follow it; 0 when the field is empty.
		/// </summary>
		public int getValue()
		{
			int i = position, end = position + length, sign = 1, value = 0;
			if (i < end && buffer[i] == (byte) '-') {
				sign = -1;
				i++;
			}
			for (; i < end && buffer[i] >= (byte) '0' && buffer[i] <= (byte) '9'; i++) {
				value = value * 10 + (buffer[i] - (byte) '0');
			}
			return sign * value;
		}
	}
}
