using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;

using Crestron.SimplSharp;
using Crestron.SimplSharp.WebScripting;

using Janus.CWS;
using Janus.Persist;
using Janus.Utils;
using Janus.Components;

namespace Janus.Crestron.AudioControl.DirectorAndCM
{
	/// <summary>
	/// An IJanusCws object that manages Dante Switchers
	/// </summary>
	public class SwitcherManager : IJanusCws
	{
		#region Public Classes
		/// <summary>EventArgs used to pass a zone event</summary>
		public class ZoneEventArgs : EventArgs
		{
			public byte DanteID;
			public ushort Zone;
			public ushort Value;
		}
		/// <summary>EventArgs used to pass a configuration event</summary>
		public class ConfigurationEventArgs : EventArgs
		{
			public DanteDevice[] Devices;
		}
		#endregion // Public Classes

		#region Public Events
		/// <summary>Event triggered whenever the Switcher Manager detects a change in the device configuration that it is managing</summary>
		public event EventHandler<ConfigurationEventArgs> ConfigurationChanged;
		/// <summary>Event triggered whenever a Dante device connection changes</summary>
		public event EventHandler<ZoneEventArgs> ConnectionChanged;
		/// <summary>Event triggered whenever a Dante device zone power state changes</summary>
		public event EventHandler<ZoneEventArgs> ZonePowerChanged;
		/// <summary>Event triggered whenever a Dante device zone mute state changes</summary>
		public event EventHandler<ZoneEventArgs> ZoneMuteChanged;
		/// <summary>Event triggered whenever a Dante device zone volume changes</summary>
		public event EventHandler<ZoneEventArgs> ZoneVolumeChanged;
		/// <summary>Event triggered whenever a Dante device zone bass changes</summary>
		public event EventHandler<ZoneEventArgs> ZoneBassChanged;
		/// <summary>Event triggered whenever a Dante device zone treble changes</summary>
		public event EventHandler<ZoneEventArgs> ZoneTrebleChanged;
		/// <summary>Event triggered whenever a Dante device zone input changes</summary>
		public event EventHandler<ZoneEventArgs> ZoneInputChanged;
		#endregion // Public Events

		#region Public Properties
		/// <summary>Accesor for the CWS path assigned to this SwitcherManager by CWS</summary>
		public string CwsPath
		{
			get { return _cwsPath; }
		}

		public string WebViewPath
		{
			get { return _cwsPath + "/" + WEBVIEW_PATH; }
		}

		/// <summary>Accesor for the currently configured Dante devices</summary>
		public DanteDevice[] Devices
		{
			get { return _devices; }
		}
		#endregion // Public Properties

		public SwitcherManager()
		{
			DBG.i("new SwitcherManager()");

			_deviceStore = new DataStore("ACDanteDevices");
			string deviceJson;
			if (!_deviceStore.GetString(DEVICES_KEY, out deviceJson))
			{
				_devices = new DanteDevice[DanteDevice.MAX_DANTE_ID];
			}
			else
			{
				try
				{
					_devices = JsonConvert.DeserializeObject<DanteDevice[]>(deviceJson);
					_createDriversForDevices();
				}
				catch (Exception e)
				{
					DBG.e("Failed to deserialise persistent devices: " + e + "; json: " + deviceJson);
					_devices = new DanteDevice[DanteDevice.MAX_DANTE_ID];
				}
			}

			// Connect to the CWS helper
			_jcws = JanusCwsHelper.Get;
			_cwsPath = _jcws.RegisterCws(this);

			_webviewRequestHandler = new WebviewRequestHandler(DBG, _cwsPath, WEBVIEW_PATH);

			_apiRequestHandler = new ApiRequestHandler(DBG, _cwsPath, API_PATH, new Dictionary<string, Dictionary<string, ApiRequestHandler.ApiEventHandler>>()
				{
					{ "GET", new Dictionary<string, ApiRequestHandler.ApiEventHandler>()
						{
							{ "devices", _handleGetDevices },
						}
					},
					{ "POST", new Dictionary<string, ApiRequestHandler.ApiEventHandler>()
						{
							{ "devices", _handlePostDevices },
						}
					},
				}
			);
		}

		public void SetDriverPath(string driverPath)
		{
			_webviewRequestHandler.DriverPath = driverPath;
		}

		public void Dispose()
		{
			DBG.d("SwitcherManager Dispose");
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			DBG.d("SwitcherManager Dispose( " + disposing + " )");
			if (!_disposed)
			{
				if (_jcws != null)
				{
					_jcws.RemoveCws(this);
				}
				if (_drivers != null)
				{
					foreach (var driver in _drivers)
					{
						if (driver != null)
						{
							driver.Dispose();
						}
					}
				}
				if (_deviceStore != null)
				{
					_deviceStore.Dispose();
				}
				_disposed = true;
			}
		}

		public void ConsoleCommand(SimplSharpString cmdString)
		{
			var commands = cmdString.ToString().Split(';');
			string[] commandParts;
			foreach (var command in commands)
			{
				commandParts = command.Trim().Split(' ');
				if (commandParts[0].ToLower().Contains("debug"))
				{
					Janus.Debug.Debug.ConsoleCommand(commandParts);
				}
			}
		}

		/// <summary>
		/// Get the current connection counets for a Dante device ID
		/// </summary>
		/// <param name="danteId">The Dante ID of the device</param>
		/// <returns>The connection counts for the device, or no-connections if the ID is invalid or no device with that ID is connected</returns>
		public DeviceConnections GetConnections(int danteId)
		{
			if (danteId <= 0 || danteId > _drivers.Length || _drivers[danteId - 1] == null)
			{
				return NO_CONNECTIONS;
			}
			return _drivers[danteId - 1].ConnectionCounts;
		}

		/// <summary>Updates the mute state of the device and zone identified by the output ID</summary>
		public void MuteToggle(ushort output)
		{
			_driverAction(output, delegate(IDanteSwitcher driver, ushort zone)
			{
				driver.ZoneMuteToggle(zone);
			});
		}

		/// <summary>Updates the mute state of the device and zone identified by the output ID</summary>
		public void MuteOn(ushort output)
		{
			_driverAction(output, delegate(IDanteSwitcher driver, ushort zone)
			{
				driver.ZoneSetMute(zone, 1);
			});
		}

		/// <summary>Updates the mute state of the device and zone identified by the output ID</summary>
		public void MuteOff(ushort output)
		{
			_driverAction(output, delegate(IDanteSwitcher driver, ushort zone)
			{
				driver.ZoneSetMute(zone, 0);
			});
		}

		/// <summary>Updates the power state of the device and zone identified by the output ID</summary>
		public void PowerOn(ushort output)
		{
			_driverAction(output, delegate(IDanteSwitcher driver, ushort zone)
			{
				driver.ZoneSetPower(zone, 1);
			});
		}

		/// <summary>Updates the power state of the device and zone identified by the output ID</summary>
		public void PowerOff(ushort output)
		{
			_driverAction(output, delegate(IDanteSwitcher driver, ushort zone)
			{
				driver.ZoneSetPower(zone, 0);
			});
		}

		/// <summary>Updates the volume level of the device and zone identified by the output ID</summary>
		public void SetVolume(ushort output, ushort value)
		{
			_driverAction(output, delegate(IDanteSwitcher driver, ushort zone)
			{
				driver.ZoneSetVolume(zone, value);
			});
		}

		/// <summary>Updates the bass level of the device and zone identified by the output ID</summary>
		public void SetBass(ushort output, ushort value)
		{
			_driverAction(output, delegate(IDanteSwitcher driver, ushort zone)
			{
				driver.ZoneSetBass(zone, (ushort) ((value + 2.5) / 5));
			});
		}

		/// <summary>Updates the treble level of the device and zone identified by the output ID</summary>
		public void SetTreble(ushort output, ushort value)
		{
			_driverAction(output, delegate(IDanteSwitcher driver, ushort zone)
			{
				driver.ZoneSetTreble(zone, (ushort) ((value + 2.5) / 5));
			});
		}

		/// <summary>Updates the input source of the device and zone identified by the output ID</summary>
		public void SetAudioInput(ushort output, ushort input)
		{
			_driverAction(output, delegate(IDanteSwitcher driver, ushort zone)
			{
				// Lookup the device ID associated with the requested input
				var inputDanteID = ConnectionID.DanteDeviceFromID(input);

				DBG.d("SwitcherManager SetAudioInput, output: " + output + " input: " + input);

				// Check if this is a local connection
				if (ConnectionID.DanteDeviceFromID(output) == inputDanteID)
				{
					// Adjust for stereo, as needed
					input = driver.AdjustSourceForStereo(input);

					DBG.d("SwitcherManager SetAudioInput local, driver: " + driver + " input: " + input);
				}
				// Otherwise, try to find the device with the ID requested
				else if (inputDanteID > 0 && inputDanteID <= _drivers.Length && _drivers[inputDanteID-1] != null)
				{
					// Convert the requested input to a local input on that device
					// (e.g. Deo 7 -> Deo 1)
					input = _drivers[inputDanteID-1].LocalToDanteSource(input);
					// Adjust for stereo, as needed
					input = driver.AdjustSourceForStereo(input);

					DBG.d("SwitcherManager SetAudioInput Dante, driver: " + driver + " input: " + input);
				}
				// Otherwise request an invalid source
				else if (input != 0)
				{
					DBG.w("Invalid source requested: " + input);
					input = 0;
				}

				// Perform the action
				driver.ZoneSetAudioInput(zone, input);
			});
		}

		/// <summary>
		/// Calculates the appropriate Driver and ZoneID from the indicated ID from a VoltageIOBoard
		/// and calls the action utilizing those values
		/// </summary>
		/// <param name="output">The ID from the VoltageIOBoard</param>
		/// <param name="action">A delegate to perform on the divers, accecpts an IDanteSwitcher and a zone id</param>
		private void _driverAction(ushort output, Action<IDanteSwitcher, ushort> action)
		{
			var driverID = ConnectionID.DanteDeviceFromID(output) - 1;
			if (driverID >= 0 && driverID < _drivers.Length && _drivers[driverID] != null)
			{
				action(_drivers[driverID], output);
			}
			else
			{
				DBG.w("Attempted action on undefined Dante id: " + driverID);
			}
		}
		#region IJanusCws
		/// <summary>The CWS route to this SwitcherManager instance (E.G. "/CWS1/acswitchermanager")</summary>
		public string CwsRoute
		{
			get { return "/acswitchermanager"; }
		}

		public void HandleCwsContext(object contextObj)
		{
			HttpCwsContext context = contextObj as HttpCwsContext;
			if (context == null)
			{
				DBG.e("Non-context object passed to SwitcherManager.HandleCwsContext: " + contextObj);
				return;
			}

			try
			{
				DBG.d("Switcher Manager Handling : " + context.Request.Path);
				// Only pages of this server's own origin may call it; a browser sends others' origin
				var origin = context.Request.Headers["Origin"];
				if (origin != null && origin != context.Request.Url.GetLeftPart(UriPartial.Authority))
				{
					DBG.w("SwitcherManager, request from another origin refused: " + origin);
					_writeContextResponse(context, 403, "Forbidden");
					return;
				}

				var pathPos = context.Request.Path.IndexOf(_cwsPath);
				var path = pathPos < 0 ? context.Request.Path : context.Request.Path.Remove(pathPos, _cwsPath.Length);
				path = path.Trim('/');
				var pathSegments = path.Split('/');

				switch (pathSegments.First().ToLower())
				{
				case WEBVIEW_PATH:
					if (_webviewRequestHandler == null)
					{
						_writeContextResponse(context, 503, "Page Unavailable");
					}
					else
					{
						_webviewRequestHandler.ProcessRequest(context);
					}
					break;
				case API_PATH:
					if (_apiRequestHandler == null)
					{
						_writeContextResponse(context, 503, "Page Unavailable");
					}
					else
					{
						_apiRequestHandler.ProcessRequest(context);
					}
					break;
				default:
					if (pathSegments.Last().ToLower() == "debug")
					{
						DBG.BroadcastSetupFromContext(context);
					}
					else
					{
						_writeContextResponse(context, 202, string.Empty);
					}
					break;
				}
			}
			catch (Exception e)
			{
				DBG.e("CWS request triggered exception: " + e + ": " + e.StackTrace);
				_writeContextResponse(context, 500, "Internal Server Error");
			}
		}
		#endregion
		#region Request Handlers
		private void _handleGetDevices(object sender, ApiRequestHandler.ApiEventArgs args)
		{
			var context = args.Context;
			context.Response.ContentType = "application/json";

			_writeContextResponse(context, 200, JsonConvert.SerializeObject(_devices));
		}
		private void _handlePostDevices(object sender, ApiRequestHandler.ApiEventArgs args)
		{
			var context = args.Context;
			var body = args.Body;
			context.Response.ContentType = "text/plain";

			try
			{
				var newDevices = JsonConvert.DeserializeObject<DanteDevice[]>(body);

				// Check that all objects in the array are valid
				bool validDevices = newDevices != null && newDevices.Length == DanteDevice.MAX_DANTE_ID;
				if (validDevices)
				{
					for (int i = 0; validDevices && i < DanteDevice.MAX_DANTE_ID; i++)
					{
						var device = newDevices[i];
						validDevices = device == null || (device.id == i + 1
						                                 && Enum.IsDefined(typeof(DanteModel), device.model)
						                                 && (device.model == DanteModel.None
						                                        || Janus.Utils.IP.validateIPv4Address(device.ipAddress) && device.port > 0));
					}
				}

				if (validDevices)
				{
					// Update the connection fields of the new devices based on their previous state
					for(int i = 0; i < DanteDevice.MAX_DANTE_ID; i++)
					{
						if(newDevices[i] != null)
						{
							if(newDevices[i].model == DanteModel.None)
							{
								// No (new) device, default to not connected
								newDevices[i].connected = false;
								newDevices[i].port = 23;
								newDevices[i].ipAddress = "0.0.0.0";
								DBG.v("New device " + i + " is unset; connected = false");
							}
							else if(newDevices[i].Equals(_devices[i]))
							{
								// Unchanged device, use previous connection state
								newDevices[i] = _devices[i]; // its driver keeps updating this object
								DBG.v("Device " + i + " is unchanged; connected = " + _devices[i].connected);
							}
							else
							{
								// New device, default to not connected
								newDevices[i].connected = false;
								DBG.v("Device " + i + " has changed; connected = false");
							}
						}
					}

					// Persist the new devices and update the drivers
					_devices = newDevices;
					_deviceStore.SetString(DEVICES_KEY, body);
					_createDriversForDevices();
					_writeContextResponse(context, 200, "OK");
				}
				else
				{
					DBG.w("SwitcherManager, bad devices POST received: " + args.Body);
					_writeContextResponse(context, 400, "Bad Request");
				}
			}
			catch (Exception e)
			{
				DBG.w("SwitcherManager, bad devices POST received: " + args.Body + " caused exception: " + e);
				_writeContextResponse(context, 400, "Bad Request");
			}
		}
		private void _writeContextResponse(HttpCwsContext context, int statusCode, string response)
		{
			context.Response.StatusCode = statusCode;
			context.Response.Write(response, true);
		}
		#endregion // Request Handlers

		/// <summary>
		/// Create the drivers for all the defined devices
		/// </summary>
		private void _createDriversForDevices()
		{
			var dbgOldDriverJson = "[";
			var configChanged = false;

			if (DBG.Enabled)
			{
				DBG.d("Creating drivers for devices: " + JsonConvert.SerializeObject(_devices));

				foreach (var driver in _drivers)
				{
					if (driver == null)
					{
						dbgOldDriverJson += "null,";
					}
					else
					{
						dbgOldDriverJson += JsonConvert.SerializeObject(driver.DanteInfo) + ",";
					}
				}
				dbgOldDriverJson = dbgOldDriverJson.TrimEnd(',') + ']';
				DBG.d("Old devices: " + dbgOldDriverJson);
			}

			for (int dIndex = 0; dIndex < DanteDevice.MAX_DANTE_ID; dIndex++)
			{
				var device = _devices[dIndex];

				var driver = _drivers[dIndex];

				if (driver != null)
				{
					// If the device has changed kill the old driver so a new one can be created
					if (device == null || (device != null && !driver.DanteInfo.Equals(device)))
					{
						driver.ZonePowerDelegate = null;
						driver.ConnectedDelegate = null;
						driver.ZoneMuteDelegate = null;
						driver.ZoneVolumeDelegate = null;
						driver.ZoneBassDelegate = null;
						driver.ZoneTrebleDelegate = null;
						driver.ZoneInputDelegate = null;
						driver.Dispose();
						_drivers[dIndex] = null;
						driver = null;
						configChanged = true;
					}
				}
				// Create a new driver if the device doesn't have one
				if(device != null && driver == null)
				{
					Func<IDanteSwitcher> driverConstructor = null;
					switch (device.model)
					{
						case DanteModel.CM2_750D:
						case DanteModel.CM3_750D:
						case DanteModel.CM4_750D:
							var cm = new SwitcherCM();
							driver = cm;
							driverConstructor = delegate()
							{
								cm.Init(device.ipAddress, device.port, 1, (ushort) device.model, device.id);
								cm.StartComms();
								return cm;
							};
							break;
						case DanteModel.M4800D:
						case DanteModel.M6800D:
							var director = new SwitcherDirector();
							driver = director;
							driverConstructor = delegate()
							{
								director.Init(device.ipAddress, device.port, 1, (ushort) (device.model == DanteModel.M4800D ? SwitcherDirector.DirectorModels.M4800D : SwitcherDirector.DirectorModels.M6800D), device.id);
								director.StartComms();
								return director;
							};
							break;
					}

					if (driver != null)
					{
						configChanged = true;

						driver.DanteInfo = device;
						driver.ConnectedDelegate = delegate(ushort value)
						{
							device.connected = value != 0;
							_onZoneEvent(ConnectionChanged, driver, 0, value);
						};

						driver.ZonePowerDelegate = delegate(ushort zone, ushort value)
						{
							_onZoneEvent(ZonePowerChanged, driver, zone, value);
						};

						driver.ZoneMuteDelegate = delegate(ushort zone, ushort value)
						{
							_onZoneEvent(ZoneMuteChanged, driver, zone, value);
						};

						driver.ZoneVolumeDelegate = delegate(ushort zone, ushort value)
						{
							_onZoneEvent(ZoneVolumeChanged, driver, zone, value);
						};

						driver.ZoneBassDelegate = delegate(ushort zone, ushort value)
						{
							_onZoneEvent(ZoneBassChanged, driver, zone, (ushort)(value * 5));
						};
						driver.ZoneTrebleDelegate = delegate(ushort zone, ushort value)
						{
							_onZoneEvent(ZoneTrebleChanged, driver, zone, (ushort)(value * 5));
						};
						driver.ZoneInputDelegate = delegate(ushort zone, ushort value)
						{
							_onZoneEvent(ZoneInputChanged, driver, zone, ConnectionID.ConstructInputID(
								device.id, ConnectionID.IsStereoID(value), 
								ConnectionID.IDType(value), ConnectionID.IndexFromID(value)));
						};
						_drivers[dIndex] = driverConstructor();
					}
				}
			}

			DBG.d("Maybe notify configuration change, changed: " + configChanged + " listener: " + ConfigurationChanged);
			if (configChanged && ConfigurationChanged != null)
			{
				ConfigurationChanged(this,
					new ConfigurationEventArgs()
					{ 
						Devices = _devices
					} );
			}
		}

		/// <summary>
		/// Handles invoking the connected events
		/// </summary>
		/// <param name="handler">The handler to invoke</param>
		/// <param name="driver">The driver the event came from</param>
		/// <param name="zone">The zone the event belongs to</param>
		/// <param name="value">The new value for the event</param>
		private void _onZoneEvent(EventHandler<ZoneEventArgs> handler, IDanteSwitcher driver, ushort zone, ushort value)
		{
			if (handler != null)
			{
				handler(this, new ZoneEventArgs()
					{
						DanteID = driver.DanteInfo.id,
						Zone = zone,
						Value = value,
					});
			}
		}

		protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(SwitcherManager).FullName);

		/// <summary>Path within CWS of the WebView</summary>
		private const string WEBVIEW_PATH = "webview";
		/// <summary>Command path within CWS to call to update the switcher</summary>
		private const string API_PATH = "api";

		/// <summary>Key used to get the persistent device info</summary>
		private const string DEVICES_KEY = "Devices";

		/// <summary>Empty connections object to default to</summary>
		private static readonly DeviceConnections NO_CONNECTIONS = new DeviceConnections();

		private JanusCwsHelper _jcws;
		private string _cwsPath;
		private WebviewRequestHandler _webviewRequestHandler;
		private ApiRequestHandler _apiRequestHandler;
		private DataStore _deviceStore;
		private DanteDevice[] _devices;

		private IDanteSwitcher[] _drivers = new IDanteSwitcher[DanteDevice.MAX_DANTE_ID];

		private bool _disposed;
	}
}
