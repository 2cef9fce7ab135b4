using System;
namespace Janus.Utils
{
	internal class Int
	{
		public static Nullable<int> ParseOrNull(string value){
			Nullable<long> lvalue = Long.ParseOrNull(value);
			if(!lvalue.HasValue){
				return null;
			}
			return (int)lvalue;
		}
	
	}
}
