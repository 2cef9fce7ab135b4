/*
 * Parses through Long.ParseOrNull and returns a ushort only when a value results within 0 to
 * 65535, otherwise null.
 */
using System;
namespace Janus.Utils
{
	internal class UInt16
	{
		public static Nullable<ushort> ParseOrNull(string value){
			Nullable<long> lvalue = Long.ParseOrNull(value);
			if(!lvalue.HasValue || lvalue < ushort.MinValue || lvalue > ushort.MaxValue){
				return null;
			}
			return (ushort)lvalue;
		}
	
	}
}
