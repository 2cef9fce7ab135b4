namespace Janus.Utils
{
    using System;
    using System.Text.RegularExpressions;
    using Janus.Debug;

    internal class Boolean
    {
        /// <summary>
        /// Parse a boolean value from a string OR return null.
        /// </summary>
        /// <param name="value"> The string to parse </param>
        /// <returns> The boolean value, or null if the string isn't "true" or "false" </returns>
        public static bool? ParseOrNull(string value)
        {
            if (value != null)
            {
                Regex r = new Regex(@"^(false|true)$"); 
                MatchCollection m = r.Matches(value.ToLower());
                
                if (m.Count == 1)
                {
                    try
                    {
                        return bool.Parse(value);
                    }
                    catch (Exception e)
                    {
                        Janus.Debug.Debug.LogException(e);
                    }
                }
            }

            return null;
        }
    }
}
