using System;
namespace Janus.Utils
{
	internal class UInt16
	{
		public static Nullable<ushort> ParseOrNull(string value){
			Nullable<long> lvalue = Long.ParseOrNull(value);
			if(!lvalue.HasValue){
				return null;
			}
			return (ushort)lvalue;
		}
	
	}
}
