using System.Text;

namespace AMPS.Client.Fields
{
	/// <summary>
	/// A view of length bytes at position in buffer; set keeps a reference to the bytes, it does
	/// not copy them.
	/// </summary>
	public class Field
	{
		public byte[] buffer;
		public int position;
		public int length;

		public void set(byte[] buffer, int position, int length)
		{
			this.buffer = buffer;
			this.position = position;
			this.length = length;
		}
		/// <summary>
		/// Takes a copy of f's bytes, so that later changes to f's buffer do not show here.
		/// </summary>
		public virtual void copyFrom(Field f)
		{
			byte[] copy = new byte[f.length];
			if (f.length > 0) {
				System.Array.Copy(f.buffer, f.position, copy, 0, f.length);
			}
			set(copy, 0, f.length);
		}
		public override string ToString()
		{
			return length == 0 ? "" : Encoding.UTF8.GetString(buffer, position, length);
		}
	}
}
