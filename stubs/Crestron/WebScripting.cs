// Stand-in for Crestron's SIMPL# SDK (Crestron.SimplSharp.WebScripting): the Crestron Web
// Scripting server, here an HttpListener on 127.0.0.1 at the port of the setting CRESTRON_CWS_PORT
// (8080 when it is not set).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;

namespace Crestron.SimplSharp.WebScripting
{
	public interface IHttpCwsHandler
	{
		void ProcessRequest(HttpCwsContext context);
	}

	/// <summary>A route of a server: the requests whose path below the server's is Url or lies under it.</summary>
	public class HttpCwsRoute
	{
		public HttpCwsRoute(string url) { Url = url.Trim('/'); }
		public string Url { get; private set; }
		public IHttpCwsHandler RouteHandler { get; set; }
	}

	public class HttpCwsServer : IDisposable
	{
		private readonly string _path;
		private HttpListener _listener;

		public HttpCwsServer(string path) { _path = "/" + path.Trim('/'); }

		public List<HttpCwsRoute> Routes { get; } = new List<HttpCwsRoute>();

		public static int Port
		{
			get
			{
				int port;
				return int.TryParse(Environment.GetEnvironmentVariable("CRESTRON_CWS_PORT"), out port) ? port : 8080;
			}
		}

		public bool Register()
		{
			if (_listener != null) return true;
			_listener = new HttpListener();
			_listener.Prefixes.Add("http://127.0.0.1:" + Port + _path + "/");
			_listener.Start();
			Crestron.SimplSharp.Net.Http.HttpServer.Listen(_listener, Handle);
			return true;
		}

		public bool Unregister()
		{
			if (_listener != null) _listener.Close();
			_listener = null;
			return true;
		}

		public void Dispose() { Unregister(); }

		private void Handle(HttpListenerContext listenerContext)
		{
			var context = new HttpCwsContext(listenerContext);
			string below = context.Request.Path.Length > _path.Length ? context.Request.Path.Substring(_path.Length).Trim('/') : "";
			// Routes match here only as a literal path or a path prefix. Crestron's routes can
			// also hold parameters in braces, read back through RouteData, and this stub has
			// neither.
			HttpCwsRoute route = Routes.Find(r => below == r.Url || below.StartsWith(r.Url + "/"));
			if (route == null || route.RouteHandler == null)
			{
				context.Response.StatusCode = 404;
			}
			else
			{
				route.RouteHandler.ProcessRequest(context);
			}
			context.Response.End();
		}
	}

	public class HttpCwsContext
	{
		internal HttpCwsContext(HttpListenerContext context)
		{
			Request = new HttpCwsRequest(context.Request);
			Response = new HttpCwsResponse(context.Response);
		}

		public HttpCwsRequest Request { get; private set; }
		public HttpCwsResponse Response { get; private set; }
	}

	public class HttpCwsRequest
	{
		internal HttpCwsRequest(HttpListenerRequest request)
		{
			HttpMethod = request.HttpMethod;
			Path = request.RawUrl.Split('?')[0]; // as the client sent it, dot segments included
			Url = request.Url;
			QueryString = request.QueryString;
			Headers = request.Headers;
			ContentLength = (int)request.ContentLength64;
			var body = new MemoryStream();
			request.InputStream.CopyTo(body);
			body.Position = 0;
			InputStream = body;
		}

		public string HttpMethod { get; private set; }
		public string Path { get; private set; }
		public Uri Url { get; private set; }
		public NameValueCollection QueryString { get; private set; }
		public NameValueCollection Headers { get; private set; }
		/// <summary>The length of the body, -1 when the request gives none.</summary>
		public int ContentLength { get; private set; }
		public Stream InputStream { get; private set; }
	}

	/// <summary>Holds what a handler writes, and sends it when the handler ends the response or returns.</summary>
	public class HttpCwsResponse
	{
		private readonly HttpListenerResponse _response;
		private readonly MemoryStream _body = new MemoryStream();
		private bool _ended;

		internal HttpCwsResponse(HttpListenerResponse response) { _response = response; }

		public int StatusCode { get; set; } = 200;
		public string ContentType { get; set; }
		public WebHeaderCollection Headers { get; } = new WebHeaderCollection();

		public void Write(string text, bool endResponse)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			_body.Write(bytes, 0, bytes.Length);
			if (endResponse) End();
		}

		public void WriteFile(string path, bool endResponse)
		{
			byte[] bytes = File.ReadAllBytes(path);
			_body.Write(bytes, 0, bytes.Length);
			if (endResponse) End();
		}

		public void Redirect(string url)
		{
			Headers.Set("Location", url);
			End();
		}

		internal void End()
		{
			if (_ended) return;
			_ended = true;
			_response.StatusCode = StatusCode;
			foreach (string name in Headers.AllKeys) _response.AddHeader(name, Headers[name]);
			if (ContentType != null) _response.ContentType = ContentType;
			_response.ContentLength64 = _body.Length;
			_body.WriteTo(_response.OutputStream);
		}
	}
}
