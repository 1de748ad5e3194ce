/*
 * Provides a static helper that turns a long into its string form through Convert.ToString.
 */
using System;

namespace AMPS.Client
{
	public static class Long
	{
		public static string toString(long i)
		{
			return Convert.ToString(i);
		}
	}
}
