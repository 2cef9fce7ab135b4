/*
 * Parses an optional minus sign and digits into a long, giving null for null input, text that
 * fails the pattern, or a conversion that throws, which goes to Debug.LogException.
 */
using System;
using System.Text.RegularExpressions;

namespace Janus.Utils
{
	class Long
	{
		public static long? ParseOrNull(string value)
		{
			if (value != null)
			{
				Regex regex = new Regex(@"^-?\d+$");
				MatchCollection matches = regex.Matches(value);
				if (matches.Count == 1)
				{
					try
					{
						return Convert.ToInt64(value);
					}
					catch (Exception ex)
					{
						Debug.Debug.LogException(ex);
					}
				}
			}
			return null;
		}

	}
}
