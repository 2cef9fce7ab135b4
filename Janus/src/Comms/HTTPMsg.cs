/*
 * Plain holder for an HTTP URL, method, headers and string data, with constants for the method
 * names. Its only constructor is marked obsolete in favour of HTTPReq.
 */
using System;
using System.Collections.Generic;

namespace Janus.Comms
{
	internal class HTTPMsg
	{
		public string Url { get; set; }
		public string Method { get; set; }
		public Dictionary<string,string> Headers { get; set; }
		public string Data { get; set; }
		public const string GET = "GET";
		public const string POST = "POST";
		public const string PUT = "PUT";
		public const string DELETE = "DELETE";
	    
    	[Obsolete("Please use HTTPReq and MessageHandlerHTTP instead")]
		public HTTPMsg()
		{
		}

	}
}
