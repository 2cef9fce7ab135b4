/*
 * Tests a SwitcherManager end to end against two simulated Device switchers, one "cm" and one
 * "director", started on ports the OS picks. The constructor points the manager at a temporary app
 * root and web-server port through environment variables. Tests then drive the manager through its
 * public methods and over HTTP on loopback. Devices are configured by POSTing a four-slot JSON
 * array to api/devices and read back with GET. Dispose stops everything and deletes the temporary
 * root, so each test starts with no stored devices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Janus.Crestron.AudioControl.DirectorAndCM;
using SwitcherDevice;
using Xunit;

namespace Janus.Tests
{
	public class SwitcherManagerTests : IDisposable
	{
		/// <summary>
		/// Static, so every test instance, its HttpClient base address and each manager built in
		/// the constructor use the same port.
		/// </summary>
		private static readonly int CWS_PORT = FreePort();
		/// <summary>
		/// Port 0 here; the port actually used is read back from Port when the devices JSON is
		/// built.
		/// </summary>
		private readonly Device _cm = new Device("cm", 0);
		private readonly Device _director = new Device("director", 0);
		private readonly System.Net.Http.HttpClient _http;
		private SwitcherManager _manager;
		/// <summary>
		/// A GUID-named folder per test instance keeps devices stored by one test from reaching the
		/// next.
		/// </summary>
		private readonly string _root = Path.Combine(Path.GetTempPath(), "janus-" + Guid.NewGuid());

		/// <summary>
		/// Binding to port 0 makes the OS pick an unused loopback port. Stopping the listener
		/// releases it for the next bind.
		/// </summary>
		internal static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public SwitcherManagerTests()
		{
			// The folder and both variables are in place before the SwitcherManager is created at
			// the end of the constructor.
			Directory.CreateDirectory(Path.Combine(_root, "user", "JanusPersist"));
			Environment.SetEnvironmentVariable("CRESTRON_APP_ROOT", _root);
			Environment.SetEnvironmentVariable("CRESTRON_CWS_PORT", CWS_PORT.ToString());
			_cm.Start();
			_director.Start();
			// Redirects are off so ServesTheWebViewFilesOnly sees the 308 and its Location header
			// itself. The trailing "/" in BaseAddress makes relative paths like "api/devices"
			// resolve under /cws/acswitchermanager/.
			_http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false })
				{ BaseAddress = new Uri("http://127.0.0.1:" + CWS_PORT + "/cws/acswitchermanager/") };
			_manager = new SwitcherManager();
		}

		public void Dispose()
		{
			// The manager is disposed first, then the simulators stop, then the temporary root is
			// deleted recursively.
			_manager.Dispose();
			_cm.Stop();
			_director.Stop();
			Directory.Delete(_root, true);
		}

		/// <summary>
		/// Blocks on .Result and returns status and body together. An origin, when given, goes in
		/// the Origin header to exercise the manager's origin check.
		/// </summary>
		private (HttpStatusCode, string) Send(string method, string path, string body = null, string origin = null)
		{
			var request = new System.Net.Http.HttpRequestMessage(new System.Net.Http.HttpMethod(method), path);
			if (body != null) request.Content = new System.Net.Http.StringContent(body);
			if (origin != null) request.Headers.Add("Origin", origin);
			using (var response = _http.SendAsync(request).Result)
				return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
		}

		/// <summary>
		/// Slots 1 and 2 point at the cm and director simulators by their live ports; slots 3 and 4
		/// stay null.
		/// </summary>
		private string TwoDevices()
		{
			return "[{\"id\":1,\"model\":3,\"ipAddress\":\"127.0.0.1\",\"port\":" + _cm.Port + "},{\"id\":2,\"model\":5,\"ipAddress\":\"127.0.0.1\",\"port\":" + _director.Port + "},null,null]";
		}

		private void PostTwoDevicesAndWaitConnected()
		{
			Assert.Equal((HttpStatusCode.OK, "OK"), Send("POST", "api/devices", TwoDevices()));
			// Splitting on the marker yields three parts only when it occurs twice, that is, when
			// both devices report connected.
			Wait.Until(() => Send("GET", "api/devices").Item2.Split("\"connected\":true").Length == 3);
		}

		[Fact]
		public void ConfiguresDevicesThatConnectAndTakeZoneCalls()
		{
			var volumes = new List<string>();
			// Each event is recorded as "danteID:zone in four hex digits=value". The list is
			// locked both here and where it is read.
			_manager.ZoneVolumeChanged += (s, e) => { lock (volumes) volumes.Add(e.DanteID + ":" + e.Zone.ToString("X4") + "=" + e.Value); };
			PostTwoDevicesAndWaitConnected();

			_manager.SetVolume(0x0290, 44);    // device 2, zone 1
			_manager.MuteOn(0x0181);           // device 1, zone 2
			_manager.SetBass(0x0181, 70);
			Wait.Until(() => _director["Z1"].Volume == 44 && _cm["Z2"].Mute && _cm["Z2"].Bass == 4);
			// Zone 1 of the cm simulator was not targeted, so it still reads 30.
			Assert.Equal(30, _cm["Z1"].Volume);
			lock (volumes) Assert.Contains("2:0290=44", volumes);
			Assert.Equal(2, _manager.GetConnections(1).DigitalOutputs);
			Assert.Equal(0, _manager.GetConnections(3).AnalogOutputs);
		}

		[Fact]
		public void TakesCallsFromPagesOfItsOwnOriginOnly()
		{
			// A page from a foreign Origin gets 403 and stores nothing. The same body sent from
			// the manager's own origin is accepted.
			Assert.Equal(HttpStatusCode.Forbidden, Send("POST", "api/devices", TwoDevices(), "http://elsewhere.example").Item1);
			Assert.Equal("[null,null,null,null]", Send("GET", "api/devices").Item2);
			Assert.Equal((HttpStatusCode.OK, "OK"), Send("POST", "api/devices", TwoDevices(), "http://127.0.0.1:" + CWS_PORT));
		}

		[Fact]
		public void ADeviceKeptByALaterPostStillReportsItsConnection()
		{
			// Nothing listens on this port until after both POSTs. The driver kept from the first
			// POST must therefore connect late and still update what GET reports.
			int port = FreePort();
			string one = "[{\"id\":1,\"model\":3,\"ipAddress\":\"127.0.0.1\",\"port\":" + port + "},null,null,null]";
			Send("POST", "api/devices", one);
			Send("POST", "api/devices", one);                                // the same device: its driver is kept
			var late = new Device("cm", port);
			late.Start();
			try { Wait.Until(() => Send("GET", "api/devices").Item2.Contains("\"connected\":true")); }
			finally { late.Stop(); }
		}

		[Theory]
		[InlineData("[null,null,null]")]
		[InlineData("[null,{\"id\":3,\"model\":3,\"ipAddress\":\"127.0.0.1\",\"port\":23},null,null]")]
		[InlineData("[{\"id\":1,\"model\":3,\"ipAddress\":\"300.0.0.1\",\"port\":23},null,null,null]")]
		[InlineData("[{\"id\":1,\"model\":9,\"ipAddress\":\"127.0.0.1\",\"port\":23},null,null,null]")]
		[InlineData("not json")]
		public void RejectsABadDevicesPost(string body)
		{
			// Each bad body gets 400 and leaves every slot empty: an array of three, slot 2
			// holding id 3, an address out of IPv4 range, model 9, and text that is not JSON.
			Assert.Equal(HttpStatusCode.BadRequest, Send("POST", "api/devices", body).Item1);
			Assert.Equal("[null,null,null,null]", Send("GET", "api/devices").Item2);
		}

		[Fact]
		public void KeepsDevicesAcrossANewManager()
		{
			PostTwoDevicesAndWaitConnected();
			_manager.Dispose();
			_manager = new SwitcherManager();
			// The new manager, built on the same root, brings back both device ids and reconnects
			// to both simulators.
			Assert.Equal(new byte[] { 1, 2 }, new[] { _manager.Devices[0].id, _manager.Devices[1].id });
			Wait.Until(() => Send("GET", "api/devices").Item2.Split("\"connected\":true").Length == 3);

			// A model of None clears a slot
			Send("POST", "api/devices", "[{\"id\":1,\"model\":0,\"ipAddress\":\"\",\"port\":0},null,null,null]");
			Assert.Contains("\"ipAddress\":\"0.0.0.0\",\"port\":23,\"connected\":false", Send("GET", "api/devices").Item2);
		}

		[Fact]
		public void RoutesAnInputOfAnotherDeviceThroughDante()
		{
			PostTwoDevicesAndWaitConnected();
			_manager.SetAudioInput(0x0180, 0x0290);   // device 2's analog 1 to device 1's zone 1
			_manager.SetAudioInput(0x0181, 0x0182);   // device 1's own mono input 3 plays as its pair
			Wait.Until(() => _cm["Z1"].Input == "V2CS1" && _cm["Z2"].Input == "MX2");
			// Power is set on the simulator first, so the wait below shows the manager actively
			// turned the zone off.
			_cm["Z3"].Power = true;
			_manager.SetAudioInput(0x0182, 0x0390);   // no device 3: the zone is turned off
			Wait.Until(() => !_cm["Z3"].Power);
		}

		[Fact]
		public void ServesTheWebViewFilesOnly()
		{
			// No driver path has been set yet, so web files get 503. Once it points at the test
			// output folder, index.html is served.
			Assert.Equal(HttpStatusCode.ServiceUnavailable, Send("GET", "webview/index.html").Item1);
			_manager.SetDriverPath(AppContext.BaseDirectory);
			var page = Send("GET", "webview/index.html");
			Assert.Equal(HttpStatusCode.OK, page.Item1);
			Assert.Contains("api/devices", page.Item2);

			var response = _http.GetAsync("webview").Result;
			// The bare "webview" path gets a permanent 308 redirect to index.html. A DLL, a
			// missing file and a POST are refused below.
			Assert.Equal((HttpStatusCode)308, response.StatusCode);
			Assert.EndsWith("/webview/index.html", response.Headers.Location.ToString());
			Assert.Equal(HttpStatusCode.NotFound, Send("GET", "webview/Janus.dll").Item1);
			Assert.Equal(HttpStatusCode.NotFound, Send("GET", "webview/missing.html").Item1);
			Assert.Equal(HttpStatusCode.NotImplemented, Send("POST", "webview/index.html", "").Item1);

			// A ".." segment, sent as it is, never leaves the web folder
			using (var client = new TcpClient("127.0.0.1", CWS_PORT))
			{
				var stream = client.GetStream();
				byte[] request = Encoding.ASCII.GetBytes("GET /cws/acswitchermanager/webview/../webview/index.html HTTP/1.1\r\nHost: x\r\nConnection: close\r\n\r\n");
				stream.Write(request, 0, request.Length);
				Assert.StartsWith("HTTP/1.1 404", new StreamReader(stream).ReadLine());
			}
		}

		[Fact]
		public void DebugRouteRunsConsoleCommandsAndSendsDebugToAttachedAddresses()
		{
			using (var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
			{
				int port = ((IPEndPoint)listener.Client.LocalEndPoint).Port;
				Assert.Equal(HttpStatusCode.NotFound, Send("GET", "debug").Item1);
				Assert.Equal(HttpStatusCode.OK, Send("GET", "debug?port=" + port + "&attach=127.0.0.1&consolecommand=debug print on").Item1);
				try
				{
					Assert.True(Janus.Debug.Debug.DBG.Enabled);
					Janus.Debug.Debug.DBG.e("to the attached address");
					// The timeout makes Receive throw instead of hanging. The loop skips other
					// debug datagrams until the test line arrives.
					listener.Client.ReceiveTimeout = 5000;
					IPEndPoint from = null;
					string received;
					do received = Encoding.ASCII.GetString(listener.Receive(ref from)); while (!received.Contains("to the attached address"));
				}
				finally
				{
					// In finally, so printing is switched off and the address detached even when
					// the receive fails. DBG is static and would otherwise carry into later tests.
					Send("GET", "debug?remove=127.0.0.1&consolecommand=debug print off");
				}
				Assert.False(Janus.Debug.Debug.DBG.Enabled);
			}
		}
	}
}
