/*
 * Runs the Janus HTTP pieces against real sockets on the loopback address. Each test gets a fresh
 * HTTPServer on a free port, whose handler records every request in _requests and answers
 * according to the path. The client tests check what HTTPClient sends (method, body, headers,
 * cookies, digest answers) through those records and the echoed bodies. The other tests drive
 * MessageHandlerHTTP's dispatch by status class, HTTPSClient against a throwaway TLS listener that
 * is trusted for only part of the run, and UpnpDiscoverer against a UDP responder that points at a
 * description served over HTTP.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Crestron.SimplSharp.Net.Http;
using Janus.Comms;
using Janus.Discovery;
using Janus.MessageHandler;
using Xunit;

namespace Janus.Tests
{
	public class HttpTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so each test has its own server on its own
		/// port, and Dispose stops it.
		/// </summary>
		private readonly HTTPServer _server = new HTTPServer();
		private readonly int _port = SwitcherManagerTests.FreePort();
		/// <summary>
		/// Holds the requests in arrival order. Every use takes a lock, since the server's callback
		/// may add to it from a thread other than the test's.
		/// </summary>
		private readonly List<OnHttpRequestArgs> _requests = new List<OnHttpRequestArgs>();
		private string Url(string path) { return "http://127.0.0.1:" + _port + path; }

		public HttpTests()
		{
			// /status/N answers N; /digest?page=2 wants digest authentication; /cookie sets a session; anything else echoes
			_server.Initialise(_port, (sender, e) => {
				lock (_requests) _requests.Add(e);
				string path = e.Request.Path;
				// For "/status/503", Substring(8) drops "/status/" and sets the code to 503. Path
				// keeps the query string, which is why the digest case compares against the whole
				// of "/digest?page=2".
				if (path.StartsWith("/status/")) e.Response.Code = int.Parse(path.Substring(8));
				else if (path == "/digest?page=2" && !ValidDigest(e.Request.Header.GetHeaderValue("Authorization")))
				{
					e.Response.Code = 401;
					// The challenge offers both auth and auth-int, but ValidDigest accepts only an
					// answer computed the auth way.
					e.Response.Header.SetHeaderValue("WWW-Authenticate", "Digest realm=\"janus\", nonce=\"n0nce\", qop=\"auth,auth-int\"");
				}
				else if (path == "/cookie") e.Response.Header.SetHeaderValue("Set-Cookie", "session_id=abc=123=; Path=/");
				e.Response.Header.SetHeaderValue("X-Echo", e.Request.Header.GetHeaderValue("X-Test") ?? "");
				e.Response.ContentString = e.Response.Code == 401 ? "denied" : e.Request.Method + " " + path + " " + e.Request.ContentString;
			});
		}

		public void Dispose() { _server.StopListener(); }

		private static string Md5(string text)
		{
			return string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
		}

		private static bool ValidDigest(string authorization)
		{
			if (authorization == null || !authorization.StartsWith("Digest ")) return false;
			// Splits the text after "Digest " at commas, splits each field at its first '=' only,
			// and strips the quotes, so username="user" gives the key username with the value
			// user.
			var f = authorization.Substring(7).Split(',').Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => p[0].Trim(), p => p[1].Trim('"'));
			// This is the qop=auth answer. It takes the MD5 of the following, joined by colons:
			// MD5(user:realm:password), the nonce, nc, cnonce, "auth" and MD5(method:uri). Here
			// the realm is janus, the password is secret and the nonce is n0nce, as in the
			// challenge.
			string expected = Md5(Md5("user:janus:secret") + ":n0nce:" + f["nc"] + ":" + f["cnonce"] + ":auth:" + Md5("GET:/digest?page=2"));
			return f["username"] == "user" && f["uri"] == "/digest?page=2" && f["response"] == expected;
		}

		[Fact]
		public void RequestsCarryBodyAndHeadersBothWays()
		{
			var client = new HTTPClient();
			Dictionary<string, string> respHeaders;
			// A GET has no body, so the echo ends with the space that would come before one: "GET
			// /get ".
			Assert.Equal("GET /get ", client.GetRequest(Url("/get"), new Dictionary<string, string> { { "X-Test", "one" } }, out respHeaders));
			Assert.Equal("one", respHeaders["X-Echo"]);
			Assert.Equal("POST /post {\"a\":1}", client.PostRequest(Url("/post"), "{\"a\":1}", new Dictionary<string, string> { { "Content-Type", "application/json" } }));
			Assert.Equal("PUT /put x", client.PutRequest(Url("/put"), "x"));
			Assert.Equal("DELETE /delete ", client.DeleteRequest(Url("/delete"), null));
			// The calls above run one after another, so _requests[1] is the POST, and its
			// Content-Type shows that the caller's header dictionary reached the server.
			lock (_requests) Assert.Equal("application/json", _requests[1].Request.Header.GetHeaderValue("Content-Type"));
			client.SendData(Encoding.ASCII.GetBytes(Url("/unheard")));          // nobody listens for the reply
			lock (_requests) Assert.Equal("/unheard", _requests.Last().Request.Path);
		}

		[Fact]
		public void SendRequestReportsResponsesAndErrors()
		{
			var client = new HTTPClient();
			var responses = new List<HTTPResp>();
			var errors = new List<int>();
			client.onReceivedFromServer += r => responses.Add(r);
			client.onReceivedHttpError += (req, code, content) => errors.Add(code);
			// A 404 still counts as a response and arrives through onReceivedFromServer, not the
			// error event. The asserts follow the calls directly, so both events must have fired
			// before SendRequest returns.
			client.SendRequest(new HTTPReq("GET", Url("/status/404")), 5000);
			client.SendRequest(new HTTPReq("GET", "http://127.0.0.1:" + SwitcherManagerTests.FreePort() + "/"), 5000);
			Assert.Equal(404, responses.Single().StatusCode);
			Assert.Equal(-1, errors.Single());                               // no server: no response at all
		}

		[Fact]
		public void AnswersADigestChallenge()
		{
			var client = new HTTPClient();
			client.Initialise("user", "secret");
			// The first try gets the 401 challenge. The client answers it with the credentials
			// given to Initialise, and the retry passes ValidDigest.
			Assert.Equal("GET /digest?page=2 ", client.GetRequest(Url("/digest?page=2"), null));
			client.AutomaticallyProcessDigest = false;
			// With automatic digest off, the 401 goes unanswered and its body "denied" becomes the
			// result.
			Assert.Equal("denied", client.GetRequest(Url("/digest?page=2"), null));
		}

		[Fact]
		public void KeepsTheSessionCookieUntilCleared()
		{
			var client = new HTTPClient();
			client.GetRequest(Url("/cookie"), null);
			client.GetRequest(Url("/next"), new Dictionary<string, string> { { "Cookie", "a=b" } });
			client.ClearSessionCookie();
			client.GetRequest(Url("/last"), null);
			lock (_requests)
			{
				// The caller's cookie comes first, and the stored session cookie follows after a
				// ';' with no space. The session value is kept whole despite its extra '=' signs,
				// and its Path attribute is dropped.
				Assert.Equal("a=b;session_id=abc=123=", _requests[1].Request.Header.GetHeaderValue("Cookie"));
				// After ClearSessionCookie, a request that passes no Cookie header of its own
				// sends none at all.
				Assert.Null(_requests[2].Request.Header.GetHeaderValue("Cookie"));
			}
		}

		private class Handler : IServerRequestHandler
		{
			public void HandleResponse(OnHttpRequestArgs e) { e.Response.ContentString = "handled " + e.Request.Path; }
		}

		[Fact]
		public void ServerHandsRequestsToARequestHandlerAndStops()
		{
			var server = new HTTPServer();
			int port = SwitcherManagerTests.FreePort();
			server.Initialise(port, new Handler());
			var client = new HTTPClient();
			Assert.Equal("handled /x", client.GetRequest("http://127.0.0.1:" + port + "/x", null));
			server.StopListener();
			// Once StopListener has run, the connection fails and GetRequest gives null.
			Assert.Null(client.GetRequest("http://127.0.0.1:" + port + "/x", null));
		}

		/// <summary>
		/// Records which override each outcome reaches. Each entry is added under a lock because
		/// the test polls Seen from its own thread.
		/// </summary>
		private class Recorder : MessageHandlerHTTP
		{
			public readonly List<string> Seen = new List<string>();
			protected override void OnHttpOk(MessageItem m, HTTPResp r) { lock (Seen) Seen.Add("ok " + r.StatusCode); }
			protected override void OnHttpRedirect(MessageItem m, HTTPResp r) { lock (Seen) Seen.Add("redirect " + r.StatusCode); }
			protected override void OnHttpClientError(MessageItem m, HTTPResp r) { lock (Seen) Seen.Add("client " + r.StatusCode); }
			protected override void OnHttpServerError(MessageItem m, HTTPResp r) { lock (Seen) Seen.Add("server " + r.StatusCode); }
			protected override void OnGeneralError(MessageItem m, HTTPReq q, int code, string c) { lock (Seen) Seen.Add("error " + code); }
		}

		[Fact]
		public void MessageHandlerHTTPDispatchesByStatusClass()
		{
			var handler = new Recorder();
			handler.Initialize(new HTTPClient());
			foreach (string status in new[] { "200", "302", "404", "503" })
				handler.AddMessage(new MessageItem(new HTTPReq("GET", Url("/status/" + status)), "T" + status));
			handler.AddMessage(new MessageItem(new HTTPReq("GET", "http://127.0.0.1:" + SwitcherManagerTests.FreePort() + "/"), "Tfail"));
			handler.OpenComms();
			Wait.Until(() => { lock (handler.Seen) return handler.Seen.Count == 5; });
			// The order in Seen matches the order of AddMessage. 3xx, 4xx and 5xx answers each
			// reach their own override, and the refused connection reaches OnGeneralError with -1.
			Assert.Equal(new[] { "ok 200", "redirect 302", "client 404", "server 503", "error -1" }, handler.Seen);
			handler.Dispose();
		}

		[Fact]
		public void HTTPSClientTrustsOnlyAVerifiedServer()
		{
			// Builds a throwaway self-signed certificate for localhost. The SAN entry is what the
			// hostname check compares against, and the CA basic constraint lets the certificate
			// act as a trusted root.
			var request = new CertificateRequest("CN=localhost", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			var san = new SubjectAlternativeNameBuilder();
			san.AddDnsName("localhost");
			request.CertificateExtensions.Add(san.Build());
			request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
			X509Certificate2 cert;
			using (var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
				cert = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			Task.Run(() => {
				while (true)
				{
					TcpClient tcp;
					// Calling listener.Stop in the finally block makes AcceptTcpClient throw,
					// which ends this loop.
					try { tcp = listener.AcceptTcpClient(); } catch (Exception) { return; }
					try
					{
						using (tcp)
						using (var ssl = new SslStream(tcp.GetStream()))
						{
							ssl.AuthenticateAsServer(cert);
							var reader = new StreamReader(ssl);
							string line;
							// Reads the request header up to its blank line, then sends a single
							// fixed 200 with the body "secure" and closes the connection.
							while ((line = reader.ReadLine()) != null && line != "") { }
							byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 6\r\nConnection: close\r\n\r\nsecure");
							ssl.Write(reply, 0, reply.Length);
						}
					}
					catch (Exception) { }
				}
			});

			var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadWrite);
			try
			{
				Assert.Null(new HTTPSClient().GetRequest("https://localhost:" + port + "/", null));       // not trusted yet
				store.Add(new X509Certificate2(cert.Export(X509ContentType.Cert)));                      // trusted for this run only
				Assert.Equal("secure", new HTTPSClient().GetRequest("https://localhost:" + port + "/", null));
				Assert.Null(new HTTPSClient().GetRequest("https://127.0.0.1:" + port + "/", null));       // not its name
			}
			finally
			{
				// Removed even when an assert fails, so the certificate stays trusted only between
				// the first and second request.
				store.Remove(cert);
				store.Close();
				listener.Stop();
			}
		}

		[Fact]
		public void UpnpDiscoveryFindsADeviceThatAnswersItsSearch()
		{
			const string description = "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device>" +
				"<deviceType>urn:schemas-upnp-org:device:MediaRenderer:1</deviceType><friendlyName>Test Amp</friendlyName>" +
				"<manufacturer>Janus</manufacturer><manufacturerURL>http://example.invalid</manufacturerURL><modelDescription>amp</modelDescription>" +
				"<modelName>A1</modelName><modelNumber>1</modelNumber><serialNumber>42</serialNumber><UDN>uuid:1</UDN></device></root>";
			var descriptionServer = new HTTPServer();
			int httpPort = SwitcherManagerTests.FreePort();
			descriptionServer.Initialise(httpPort, (s, e) => e.Response.ContentString = description);
			// A UDP socket on a loopback port plays the device: it answers each search with a
			// LOCATION that points at descriptionServer.
			using (var responder = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
			{
				var searches = new List<string>();
				Task.Run(() => {
					try
					{
						while (true)
						{
							IPEndPoint from = null;
							string search = Encoding.ASCII.GetString(responder.Receive(ref from));
							lock (searches) searches.Add(search);
							byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nST: upnp:rootdevice\r\nLOCATION: http://127.0.0.1:" + httpPort + "/desc.xml\r\n\r\n");
							responder.Send(answer, answer.Length, from);
						}
					}
					catch (Exception) { }
				});
				new UpnpDiscoverer().StopDiscovery();                             // never started: nothing to stop
				// SearchAddress and SearchPort send the search to the responder's loopback port.
				var discoverer = new UpnpDiscoverer { SearchAddress = "127.0.0.1", SearchPort = ((IPEndPoint)responder.Client.LocalEndPoint).Port };
				UpnpDevice found = null;
				discoverer.DeviceDiscovered += (d, device) => found = device;
				discoverer.StartDiscovery("upnp:rootdevice");
				Wait.Until(() => found != null);
				discoverer.StopDiscovery();
				descriptionServer.StopListener();
				Assert.Equal(("Test Amp", "Janus", "A1", "42", "uuid:1", "127.0.0.1"), (found.FriendlyName, found.Manufacturer, found.ModelName, found.SerialNumber, found.Udn, found.Ip));
				// The first datagram the responder received is the search, and its ST header
				// carries the target passed to StartDiscovery.
				lock (searches) Assert.Contains("ST: upnp:rootdevice", searches[0]);
				Assert.False(discoverer.DiscoveryOn);
			}
		}
	}
}
