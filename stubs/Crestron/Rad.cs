// Stand-in for Crestron's RAD driver framework (Crestron.RAD.*): the base classes of an
// audio/video switcher driver and its protocol, its extenders and the TCP start. The host that
// loads a driver is the caller: it creates the driver, starts it through ITcp and drives its
// Protocol for the extenders that the driver's data file names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher.Extender;

namespace Crestron.RAD.Common.Interfaces
{
	public interface ITcp
	{
		int Port { get; }
		void Initialize(IPAddress ipAddress, int port);
	}

	public interface ISerial { }
}

namespace Crestron.RAD.Common.Transports
{
	/// <summary>The framework's own TCP link; the drivers here stop it and talk through Janus instead.</summary>
	public class TcpTransport
	{
		public void Stop() { }
	}
}

namespace Crestron.RAD.DeviceTypes.AudioVideoSwitcher.Extender
{
	/// <summary>An input or output of a switcher, with the state that the driver reports for it.</summary>
	public class AudioVideoExtender
	{
		public string Name { get; set; }
		public string ApiIdentifier { get; set; }
		public uint VolumePercent { get; set; }
		public bool Muted { get; set; }
		public int BassPercent { get; set; }
		public int TreblePrecent { get; set; }
	}
}

namespace Crestron.RAD.DeviceTypes.AudioVideoSwitcher
{
	/// <summary>The inputs and outputs of a driver, read from the JSON data file beside the driver class.</summary>
	public class AudioVideoSwitcherData
	{
		public List<AudioVideoExtender> Inputs { get; set; } = new List<AudioVideoExtender>();
		public List<AudioVideoExtender> Outputs { get; set; } = new List<AudioVideoExtender>();
	}

	public abstract class AAudioVideoSwitcher : IDisposable
	{
		public byte Id { get; set; } = 1;
		public int Port { get; protected set; }
		public AAudioVideoSwitcherProtocol Protocol { get; protected set; }

		/// <summary>The data file embedded in the driver's assembly as "ClassName.json".</summary>
		public AudioVideoSwitcherData DriverData
		{
			get
			{
				using (var stream = GetType().Assembly.GetManifestResourceStream(GetType().Name + ".json"))
				{
					return System.Text.Json.JsonSerializer.Deserialize<AudioVideoSwitcherData>(stream);
				}
			}
		}

		public virtual void Dispose()
		{
			if (Protocol != null) Protocol.Dispose();
		}
	}

	public abstract class AAudioVideoSwitcherProtocol : IDisposable
	{
		private AudioVideoSwitcherData _data = new AudioVideoSwitcherData();

		protected AAudioVideoSwitcherProtocol(TcpTransport transport, byte id)
		{
			Transport = transport;
			Id = id;
		}

		public TcpTransport Transport { get; private set; }
		public byte Id { get; private set; }
		public bool EnableLogging { get; set; }
		/// <summary>The last state given to ConnectionChanged.</summary>
		public bool IsConnected { get; private set; }

		public virtual void Initialize(object driverData) { _data = (AudioVideoSwitcherData)driverData; }

		public IEnumerable<AudioVideoExtender> GetRoutableInputs() { return _data.Inputs; }
		public IEnumerable<AudioVideoExtender> GetRoutableOutputs() { return _data.Outputs; }

		public AudioVideoExtender GetExtenderByApiIdentifier(string apiIdentifier)
		{
			return _data.Inputs.Concat(_data.Outputs).FirstOrDefault(e => e.ApiIdentifier == apiIdentifier);
		}

		protected void ConnectionChanged(bool connected) { IsConnected = connected; }
		protected void Log(string message) { Console.WriteLine(message); }

		public virtual void Dispose() { }

		public virtual void RouteAudioInput(string inputId, string outputId) { }
		public virtual void RouteVideoInput(string inputId, string outputId) { }
		public virtual void ExtenderPowerOn(AudioVideoExtender extender) { }
		public virtual void ExtenderPowerOff(AudioVideoExtender extender) { }
		public virtual void ExtenderSetVolume(AudioVideoExtender extender, uint volume) { }
		public virtual void ExtenderMute(AudioVideoExtender extender) { }
		public virtual void ExtenderMuteOn(AudioVideoExtender extender) { }
		public virtual void ExtenderMuteOff(AudioVideoExtender extender) { }
		public virtual void ExtenderSetBass(AudioVideoExtender extender, int percentLevel) { }
		public virtual void ExtenderSetTreble(AudioVideoExtender extender, int percentLevel) { }
		public virtual void ExtenderResetBassToDefaultValue(AudioVideoExtender extender) { }
		public virtual void ExtenderResetTrebleToDefaultValue(AudioVideoExtender extender) { }
		public virtual void SetUserAttribute(string attributeId, string attributeValue) { }
		public virtual void SetUserAttribute(string attributeId, bool attributeValue) { }
	}
}
