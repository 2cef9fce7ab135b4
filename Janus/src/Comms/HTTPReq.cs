using System;
using System.Collections.Generic;

namespace Janus.Comms
{
	public class HTTPReq
	{
		public string Url { get; set; }
		public string Method { get; set; }
		public Dictionary<string, string> Headers { get; set; }
		public byte[] Bytes { get; set; }
		public string Body { get; set; }

		public const string GET = "GET";
		public const string POST = "POST";
		public const string PUT = "PUT";
		public const string DELETE = "DELETE";

		public HTTPReq()
		{
		}

		public HTTPReq(string method, String url) : this(method, url, null) {}
		public HTTPReq(string method, String url, Dictionary<string, string> headers)
		{
			Url = url;
			Method = method;
			Headers = headers;
		}

		public HTTPReq Copy() {
			// Fields are either copied by value for primitive values, or by reference to immutable value types
			// So a shallow copy is appropriate. Except for the Headers
			HTTPReq result = (HTTPReq) MemberwiseClone();
			if (Headers == null) {
				result.Headers = new Dictionary<string, string>();
			} else {
				result.Headers = new Dictionary<string, string>(Headers);
			}
			return result;
		}
	}
}
