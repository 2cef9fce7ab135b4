/*
 * Static helpers for capitalising words, formatting second counts as clock-style durations and
 * escaping HTML text.
 */
using System;
using System.Text.RegularExpressions;

using Crestron.SimplSharp;

namespace Janus.Utils {
	internal class JStrings {

		public static string Capitalise( string value )
		{
			// Uppercases the first character and any word character after whitespace, for example
			// "hello world" becomes "Hello World".
			return value == null ? null : Regex.Replace(value, @"(^\w)|(\s\w)", new MatchEvaluator( delegate (Match m) { 
				return m.Value.ToUpper();
			}));
		}

		public static string FormatSecondsAsHMMSS( long seconds ) {
			TimeSpan time = TimeSpan.FromSeconds( seconds );
			string result;

			// 125 seconds gives "2:05". From 3600 on, total hours are used, so 90061 gives
			// "25:01:01".
			if ( seconds < 3600 ) {
				result = string.Format( "{0:D}:{1:D2}", time.Minutes, time.Seconds );
			}
			else {
				result = string.Format( "{0:D}:{1:D2}:{2:D2}", (int)time.TotalHours, time.Minutes, time.Seconds );
			}

			return result;
		}

		public static string EscapeForHTML(string text)
		{
			// & is replaced first so that the & inside &lt; and &gt; is not escaped a second time.
			return text.Replace("&", "&amp;")
					   .Replace("<", "&lt;")
					   .Replace(">", "&gt;");
		}

	}
}
