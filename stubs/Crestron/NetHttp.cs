// Stand-in for Crestron's SIMPL# SDK (Crestron.SimplSharp.Net.Http and .Net.Https): HTTP and HTTPS
// clients over .NET's System.Net.Http, and an HTTP server over .NET's HttpListener.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Text;

namespace Crestron.SimplSharp.Net.Http
{
	public enum RequestType { Get, Post, Put, Delete }

	/// <summary>
	/// This stub keeps only the text it is given; Crestron's UrlParser also splits a URL into parts
	/// such as host, port and path.
	/// </summary>
	public class UrlParser
	{
		private readonly string _url;
		public UrlParser(string url) { _url = url; }
		public override string ToString() { return _url; }
	}

	public class HttpHeaderBase
	{
		public string Value { get; set; }
	}

	public class HttpHeader : HttpHeaderBase
	{
		public HttpHeader(string name, string value) { Name = name; Value = value; }
		public string Name { get; private set; }
	}

	public class HttpHeaders : IEnumerable<HttpHeader>
	{
		private readonly List<HttpHeader> _headers = new List<HttpHeader>();

		public string ContentType { get { return GetHeaderValue("Content-Type"); } set { SetHeaderValue("Content-Type", value); } }
		/// <summary>The first header of a response: its status line.</summary>
		public string FirstHeader { get; set; }

		public string GetHeaderValue(string name)
		{
			HttpHeader header = _headers.FirstOrDefault(h => string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase));
			return header == null ? null : header.Value;
		}

		public void SetHeaderValue(string name, string value)
		{
			_headers.RemoveAll(h => string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase));
			if (value != null) _headers.Add(new HttpHeader(name, value));
		}

		public void AddHeader(HttpHeader header) { _headers.Add(header); }

		public IEnumerator<HttpHeader> GetEnumerator() { return _headers.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}

	public class HttpRequestResponse
	{
		public HttpHeaders Header { get; } = new HttpHeaders();
	}

	public class HttpOutgoingRequestResponse : HttpRequestResponse
	{
		public byte[] ContentBytes { get; set; }
		public string ContentString { get { return ContentBytes == null ? null : Encoding.UTF8.GetString(ContentBytes); } set { ContentBytes = value == null ? null : Encoding.UTF8.GetBytes(value); } }
	}

	public class HttpIncomingRequestResponse : HttpRequestResponse
	{
		public byte[] ContentBytes { get; internal set; }
		public string ContentString { get { return ContentBytes == null ? null : Encoding.UTF8.GetString(ContentBytes); } }
	}

	public class HttpClientRequest : HttpOutgoingRequestResponse
	{
		public UrlParser Url { get; set; }
		public RequestType RequestType { get; set; }
	}

	public class HttpClientResponse : HttpIncomingRequestResponse
	{
		public int Code { get; internal set; }
	}

	public class HttpException : Exception
	{
		public HttpException(string message, HttpClientResponse response, Exception inner) : base(message, inner) { Response = response; }
		public HttpClientResponse Response { get; private set; }
	}

	/// <summary>What HttpClient and HttpsClient send each request with.</summary>
	public abstract class HttpClientSettings : IDisposable
	{
		public string UserName { get; set; }
		public string Password { get; set; }
		public string UserAgent { get; set; }
		/// <summary>
		/// This stub never reads KeepAlive: each request goes through a new .NET client that is
		/// disposed afterwards, whereas Crestron's client can keep the link open when this is set.
		/// </summary>
		public bool KeepAlive { get; set; }
		public string Accept { get; set; }
		public int Timeout { get; set; }
		public bool TimeoutEnabled { get; set; }

		public void Dispose() { }
	}

	/// <summary>Sends one request; a status of 400 or more throws HttpException with the response, as does a failed link without one.</summary>
	public class HttpClient : HttpClientSettings
	{
		public HttpClientResponse Dispatch(HttpClientRequest request)
		{
			var response = new HttpClientResponse();
			try
			{
				response.Code = HttpDispatcher.Send(request.RequestType.ToString(), request.Url.ToString(), request.Header, request.ContentBytes,
					this, null, response.Header, b => response.ContentBytes = b);
			}
			catch (Exception e)
			{
				throw new HttpException(e.Message, null, e);
			}
			if (response.Code >= 400) throw new HttpException("HTTP status " + response.Code, response, null);
			return response;
		}
	}

	internal static class HttpDispatcher
	{
		internal static int Send(string method, string url, IEnumerable<HttpHeader> headers, byte[] content, HttpClientSettings settings,
			RemoteCertificateValidationCallback validate, HttpHeaders responseHeaders, Action<byte[]> responseContent)
		{
			var handler = new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
			if (validate != null) handler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => validate(message, cert, chain, errors);
			using (var client = new System.Net.Http.HttpClient(handler))
			{
				if (settings.TimeoutEnabled && settings.Timeout > 0) client.Timeout = TimeSpan.FromSeconds(settings.Timeout);
				var message = new System.Net.Http.HttpRequestMessage(new System.Net.Http.HttpMethod(method.ToUpperInvariant()), url);
				string contentType = null;
				foreach (HttpHeader header in headers)
				{
					if (string.Equals(header.Name, "Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = header.Value;
					else message.Headers.TryAddWithoutValidation(header.Name, header.Value);
				}
				if (settings.UserName != null && !message.Headers.Contains("Authorization"))
					message.Headers.TryAddWithoutValidation("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.UserName + ":" + settings.Password)));
				if (settings.UserAgent != null) message.Headers.TryAddWithoutValidation("User-Agent", settings.UserAgent);
				if (settings.Accept != null) message.Headers.TryAddWithoutValidation("Accept", settings.Accept);
				if (content != null || contentType != null)
				{
					message.Content = new System.Net.Http.ByteArrayContent(content ?? new byte[0]);
					if (contentType != null) message.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
				}
				using (var response = client.SendAsync(message).GetAwaiter().GetResult())
				{
					responseHeaders.FirstHeader = "HTTP/" + response.Version + " " + (int)response.StatusCode + " " + response.ReasonPhrase;
					foreach (var header in response.Headers.Concat(response.Content.Headers))
						responseHeaders.AddHeader(new HttpHeader(header.Key, string.Join(", ", header.Value)));
					responseContent(response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
					return (int)response.StatusCode;
				}
			}
		}
	}

	public class HttpServerRequest
	{
		public string Path { get; internal set; }
		public string Method { get; internal set; }
		public HttpHeaders Header { get; } = new HttpHeaders();
		public string ContentString { get; internal set; }
	}

	public class HttpServerResponse
	{
		public int Code { get; set; } = 200;
		public HttpHeaders Header { get; } = new HttpHeaders();
		public string ContentString { get; set; }
	}

	public class OnHttpRequestArgs : EventArgs
	{
		public HttpServerRequest Request { get; } = new HttpServerRequest();
		public HttpServerResponse Response { get; } = new HttpServerResponse();
	}

	public delegate void OnHttpRequestHandler(object sender, OnHttpRequestArgs e);

	/// <summary>Listens on 127.0.0.1 at Port and hands each request to OnHttpRequest, then sends the response it filled.</summary>
	public class HttpServer
	{
		private HttpListener _listener;

		public int Port { get; set; }
		public event OnHttpRequestHandler OnHttpRequest;

		public void Open()
		{
			_listener = new HttpListener();
			// This stub binds only the loopback address, so requests from other machines never
			// arrive, unlike a Crestron processor's HttpServer, which answers on its network
			// interfaces.
			_listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
			_listener.Start();
			Listen(_listener, Handle);
		}

		public void Close()
		{
			if (_listener != null) _listener.Close();
			_listener = null;
		}

		internal static void Listen(HttpListener listener, Action<HttpListenerContext> handle)
		{
			listener.GetContextAsync().ContinueWith(t => {
				if (t.IsFaulted || t.IsCanceled) return;
				Listen(listener, handle);
				try { handle(t.Result); }
				catch (Exception e) { Console.WriteLine("HTTP request failed: " + e); }
				finally { t.Result.Response.Close(); }
			});
		}

		private void Handle(HttpListenerContext context)
		{
			var args = new OnHttpRequestArgs();
			args.Request.Path = context.Request.Url.PathAndQuery;
			args.Request.Method = context.Request.HttpMethod;
			foreach (string name in context.Request.Headers.AllKeys) args.Request.Header.SetHeaderValue(name, context.Request.Headers[name]);
			using (var reader = new System.IO.StreamReader(context.Request.InputStream)) args.Request.ContentString = reader.ReadToEnd();
			if (OnHttpRequest != null) OnHttpRequest(this, args);
			context.Response.StatusCode = args.Response.Code;
			foreach (HttpHeader header in args.Response.Header) context.Response.AddHeader(header.Name, header.Value);
			byte[] body = Encoding.UTF8.GetBytes(args.Response.ContentString ?? "");
			context.Response.OutputStream.Write(body, 0, body.Length);
		}
	}
}

namespace Crestron.SimplSharp.Net.Https
{
	using System.Security.Cryptography.X509Certificates;
	using Crestron.SimplSharp.Net.Http;

	public enum RequestType { Get, Post, Put, Delete }

	public class HttpsHeader : HttpHeader
	{
		public HttpsHeader(string name, string value) : base(name, value) { }
	}

	public class HttpsHeaders : HttpHeaders { }

	public class HttpsClientRequest
	{
		public UrlParser Url { get; set; }
		public RequestType RequestType { get; set; }
		public byte[] ContentBytes { get; set; }
		public string ContentString { get { return ContentBytes == null ? null : Encoding.UTF8.GetString(ContentBytes); } set { ContentBytes = value == null ? null : Encoding.UTF8.GetBytes(value); } }
		public HttpsHeaders Header { get; } = new HttpsHeaders();
	}

	public class HttpsClientResponse
	{
		public int Code { get; internal set; }
		public HttpsHeaders Header { get; } = new HttpsHeaders();
		public byte[] ContentBytes { get; internal set; }
		public string ContentString { get { return ContentBytes == null ? null : Encoding.UTF8.GetString(ContentBytes); } }
	}

	public class HttpsException : Exception
	{
		public HttpsException(string message, HttpsClientResponse response, Exception inner) : base(message, inner) { Response = response; }
		public HttpsClientResponse Response { get; private set; }
	}

	/// <summary>As HttpClient, over TLS: PeerVerification checks the server's certificate chain, HostVerification its name.</summary>
	public class HttpsClient : HttpClientSettings
	{
		public bool HostVerification { get; set; }
		public bool PeerVerification { get; set; }

		public HttpsClientResponse Dispatch(HttpsClientRequest request)
		{
			var response = new HttpsClientResponse();
			var headers = new HttpHeaders();
			try
			{
				response.Code = HttpDispatcher.Send(request.RequestType.ToString(), request.Url.ToString(), request.Header, request.ContentBytes,
					this, Verify, headers, b => response.ContentBytes = b);
			}
			catch (Exception e)
			{
				throw new HttpsException(e.Message, null, e);
			}
			response.Header.FirstHeader = headers.FirstHeader;
			foreach (HttpHeader header in headers) response.Header.AddHeader(new HttpsHeader(header.Name, header.Value));
			if (response.Code >= 400) throw new HttpsException("HTTPS status " + response.Code, response, null);
			return response;
		}

		private bool Verify(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
		{
			if (!PeerVerification) return true;
			if (!HostVerification) errors &= ~SslPolicyErrors.RemoteCertificateNameMismatch;
			// The processor's own root store, beside the system's: the user's Root store here
			if ((errors & SslPolicyErrors.RemoteCertificateChainErrors) != 0 && cert != null)
			{
				using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
				using (var own = new X509Chain())
				{
					store.Open(OpenFlags.ReadOnly);
					own.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
					own.ChainPolicy.CustomTrustStore.AddRange(store.Certificates);
					own.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
					if (own.Build(new X509Certificate2(cert))) errors &= ~SslPolicyErrors.RemoteCertificateChainErrors;
				}
			}
			return errors == SslPolicyErrors.None;
		}
	}
}
