/*
 * Finds UPnP devices by SSDP. StartDiscovery binds a UDP socket to SearchAddress and SearchPort,
 * and the CONNECTED status raised by that binding triggers the first M-SEARCH. Each M-SEARCH
 * replaces the polling timer with a new one whose callback sends the search again, so searches
 * repeat while connected. Replies that are HTTP 200 with a LOCATION header lead to a blocking GET
 * of the device description, which is parsed into an UpnpDevice and passed to RaiseDiscovery.
 * StopDiscovery disconnects the socket, whose DISCONNECTED status stops the timer, and then
 * detaches the handlers.
 */
using System;

namespace Janus.Discovery {

	/// <summary>
	/// Class for discovering uPnP devices on Wifi.
	/// </summary>
	public class UpnpDiscoverer : Discoverer<UpnpDevice> {

		/// <summary>A debug instance with the appropriate Tag to set.</summary>
		static protected readonly Janus.Debug.Debug DBG = new Debug.Debug(typeof(Discoverer<UpnpDevice>).FullName);

		/// <summary>
		/// Set true on the CONNECTED status and false on DISCONNECTED; read through DiscoveryOn.
		/// </summary>
		bool _discoveryOn = false;
		/// <summary>
		/// Sent as the ST line of every M-SEARCH; empty when the parameterless StartDiscovery was
		/// used.
		/// </summary>
		string _serviceType;

		Janus.Comms.UDP udp = new Janus.Comms.UDP();
		Janus.Comms.HTTPClient httpFetch = new Janus.Comms.HTTPClient();
		/// <summary>
		/// Null until the first M-SEARCH and again after a disconnect.
		/// </summary>
		Janus.Timer.AsyncTimer _PollingTimer;

		/// <summary>
		/// Default constructor.
		/// </summary>
		public UpnpDiscoverer() {
		}

		/// <summary>The address that M-SEARCH goes to: the SSDP multicast address unless set otherwise.</summary>
		public string SearchAddress { get; set; } = "239.255.255.250";

		/// <summary>The port that M-SEARCH goes to.</summary>
		public int SearchPort { get; set; } = 1900;

		/// <summary>
		/// Start looking for uPnP devices.
		/// </summary>
		public override void StartDiscovery() {
			StartDiscovery("");
		}
		/// <summary>
		/// Start looking for uPnP devices that have a particular serviceType.
		/// </summary>
		/// <param name="serviceType">The serviceType (search target).</param>
		public virtual void StartDiscovery(string serviceType) {
			DBG.i("Starting discovery");
			
			_serviceType = serviceType;

			// Handlers are attached before ConnectTo, since UDP.ConnectTo raises CONNECTED at once
			// and that event starts the first search.
			udp.DataRX += new Comms.Socket.J_SocketRXEventHandler(DataReceive);
			udp.SocketStatusChange += new Comms.Socket.J_SocketStatusChangeEventHandler(OnConnectionChange);

			// Now bind to discovery address
			udp.ConnectTo(SearchAddress, SearchPort);

		}

		private void OnConnectionChange(Comms.Socket socket, Comms.Socket.J_SocketStatus status) {
			if (Comms.Socket.J_SocketStatus.CONNECTED == status) {
				_discoveryOn = true;
				MSearch();
			} else if (Comms.Socket.J_SocketStatus.DISCONNECTED == status) {
				_discoveryOn = false;

				if (_PollingTimer != null) {
					_PollingTimer.Stop();
					_PollingTimer = null;
				}
			}
		}

		/// <summary>
		/// Whether the Discoverer is in discovery mode.
		/// </summary>
		public bool DiscoveryOn {
			get {
				return _discoveryOn;
			}
		}

		/// <summary>
		/// Stop searching for uPnP devices.
		/// </summary>
		public override void StopDiscovery() {
			DBG.i("Stopping discovery");
			// Disconnect comes before the handlers are removed so OnConnectionChange still sees
			// DISCONNECTED and stops the polling timer.
			udp.Disconnect();

			// StartDiscovery adds them again
			udp.DataRX -= new Comms.Socket.J_SocketRXEventHandler(DataReceive);
			udp.SocketStatusChange -= new Comms.Socket.J_SocketStatusChangeEventHandler(OnConnectionChange);
		}

		private void MSearch() {
			DBG.d("Sending M-SEARCH");

			// MX:3 lets responders wait up to three seconds before replying, as SSDP defines it.
			string MSEARCH = "M-SEARCH * HTTP/1.1\r\nHOST: " + SearchAddress + ":" + SearchPort + "\r\nST: " + _serviceType +
			                 "\r\nMAN:\"ssdp:discover\"\r\nMX:3\r\n\r\n";
			byte[] MSEARCHDATA = System.Text.Encoding.ASCII.GetBytes(MSEARCH);
			udp.SendData(MSEARCHDATA);

			// The previous timer is stopped before StartNewPollTimer overwrites the field, so it
			// is not left running unreferenced.
			if (_PollingTimer != null) {
				_PollingTimer.Stop();
			}
			StartNewPollTimer();
		}

		private void StartNewPollTimer() {
			_PollingTimer = new Janus.Timer.AsyncTimer("DiscoveryPollingTimer");
			_PollingTimer.Callback = new Janus.Timer.TimerCallback(TimerCalledBack);
			_PollingTimer.Start(10000);
		}

		private void TimerCalledBack(Janus.Timer.AsyncTimer from) {
			MSearch();
		}

		private void DataReceive(Comms.Socket socket, byte[] theData) {
			string response = System.Text.Encoding.ASCII.GetString(theData, 0, theData.Length);

			if (response.Contains("HTTP/1.1 200 OK")) {
				// Searching a lower-case copy matches the header in any case; for ASCII text the
				// positions equal those in the original string.
				int locationPosition = response.ToLower().IndexOf("location:");
				
				DBG.d("DataReceive: " + response);

				if (-1 != locationPosition) {
					// Adding 9 skips the nine characters of "location:".
					string location = response.Substring(locationPosition + 9).TrimStart();

					DBG.d("location: " + location);

					// Get rid of what else was on the line
					locationPosition = location.IndexOf("\r\n");

					if (-1 != locationPosition) {
						location = location.Substring(0, locationPosition).Trim();
					}

					if (location.Length > 7) {
						// http://192.168.0.24:1900/upnp/client/rdr/RenderingControl1.xml"
						string ip = location.Substring(7);

						// A host with neither a port nor a path after it is skipped.
						if (-1 != ip.IndexOfAny(new[] { ':', '/' })) {

							// 192.168.0.24:1900/upnp/client/rdr/RenderingControl1.xml, or with no port
							ip = ip.Substring(0, ip.IndexOfAny(new[] { ':', '/' }));

							string data = null;
							try {
								// The full location URL is fetched while the receive callback
								// waits; a failure is logged and leaves data null.
								data = httpFetch.GetRequest(location, null);
							} catch (Exception ex) {
								Debug.Debug.LogException(ex);

								DBG.w("Unable to GET uPnP device at location: " + location);
							}

							if (data != null) { // have device xml

                                DBG.d("Returning: " + ip);

								UpnpDevice upnpDevice = null;
								try { 
									// Any exception from parsing or reading an element is logged
									// rather than thrown out of the receive callback.
									Janus.Xml.Element xml = Janus.Xml.Element.Parse(data);
									Janus.Xml.Element deviceElement = xml.GetElement("device");

									upnpDevice = new UpnpDevice();

									upnpDevice.DeviceType = deviceElement.GetElement("deviceType").GetValueAsString();
									upnpDevice.FriendlyName = deviceElement.GetElement("friendlyName").GetValueAsString();
									upnpDevice.Manufacturer = deviceElement.GetElement("manufacturer").GetValueAsString();
									upnpDevice.ManufacturerUrl = deviceElement.GetElement("manufacturerURL").GetValueAsString();
									upnpDevice.ModelDescription = deviceElement.GetElement("modelDescription").GetValueAsString();
									upnpDevice.ModelName = deviceElement.GetElement("modelName").GetValueAsString();
									upnpDevice.ModelNumber = deviceElement.GetElement("modelNumber").GetValueAsString();
									upnpDevice.SerialNumber = deviceElement.GetElement("serialNumber").GetValueAsString();
									upnpDevice.Udn = deviceElement.GetElement("UDN").GetValueAsString();
                                    upnpDevice.Ip = ip;
									
									DBG.i("Found " + upnpDevice.Manufacturer + " " + upnpDevice.ModelName);

								} catch (Exception ex) {
									Debug.Debug.LogException(ex);
								}

								if (upnpDevice != null) {
									RaiseDiscovery(upnpDevice);
								}
							}
						}
					}
				}
			}
			

		}
	}
}
