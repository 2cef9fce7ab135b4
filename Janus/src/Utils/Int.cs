/*
 * Parses through Long.ParseOrNull and returns an int only when a value results within int's range,
 * otherwise null.
 */
using System;
namespace Janus.Utils
{
	internal class Int
	{
		public static Nullable<int> ParseOrNull(string value){
			Nullable<long> lvalue = Long.ParseOrNull(value);
			if(!lvalue.HasValue || lvalue < int.MinValue || lvalue > int.MaxValue){
				return null;
			}
			return (int)lvalue;
		}
	
	}
}
