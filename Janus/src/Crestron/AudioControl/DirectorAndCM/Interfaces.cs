/*
 * Declares the contract for a Dante switcher. Feedback leaves through settable delegate
 * properties, one for each device or zone value. Commands enter through the per-zone setter
 * methods, and source numbers pass through the three mapping methods. DanteModel lists the device
 * models the code names.
 */
using System;

using Crestron.SimplSharp;

namespace Janus.Crestron.AudioControl.DirectorAndCM
{
	/// <summary>
	/// Carries a single device-wide feedback value, such as the state sent through
	/// ConnectedDelegate.
	/// </summary>
	public delegate void DeviceFeedbackDelegate(UInt16 value);
	public delegate void DeviceStringFeedbackDelegate(SimplSharpString value);
	/// <summary>
	/// Carries a zone feedback value together with the output number it belongs to.
	/// </summary>
	public delegate void OutputFeedbackDelegate(UInt16 output, UInt16 value);

	public enum DanteModel
	{
		None,
		CM2_750D,
		CM3_750D,
		CM4_750D,
		M4800D,
		M6800D
	}

	public interface IDanteSwitcher : IDisposable
	{
		// device feedback from JSON messages to drive control surface through bindings
		DeviceFeedbackDelegate ConnectedDelegate { get; set; }
		/// <summary>
		/// Fed with text rather than a number, hence the SimplSharpString delegate type.
		/// </summary>
		DeviceStringFeedbackDelegate ConnectionStatusTextDelegate { get; set; }
		
		OutputFeedbackDelegate ZonePowerDelegate { get; set; }
		OutputFeedbackDelegate ZoneMuteDelegate { get; set; }
		OutputFeedbackDelegate ZoneVolumeDelegate { get; set; }
		OutputFeedbackDelegate ZoneBassDelegate { get; set; }
		OutputFeedbackDelegate ZoneTrebleDelegate { get; set; }
		OutputFeedbackDelegate ZoneInputDelegate { get; set; }
		OutputFeedbackDelegate ZoneLoudnessDelegate { get; set; }
		OutputFeedbackDelegate ZoneLipsyncDelegate { get; set; }
		OutputFeedbackDelegate ZoneEQDelegate { get; set; }
		OutputFeedbackDelegate ZoneGroupDelegate { get; set; }
		
		// device information received from server
		DanteDevice DanteInfo { get; set; }
		DeviceConnections ConnectionCounts { get; }
		UInt16[] AnalogZones { get; }
		UInt16[] DigitalZones { get; }

		/// <summary>
		/// Takes one text command; what it accepts rests with the implementation.
		/// </summary>
		void ConsoleCommand(SimplSharpString cmd);

		void ZoneMuteToggle(UInt16 output);

		void ZoneSetMute(UInt16 output, UInt16 muteOn);
		void ZoneSetPower(UInt16 output, UInt16 powerOn);
		void ZoneSetVolume(UInt16 output, UInt16 value);
		void ZoneSetBass(UInt16 output, UInt16 value);
		void ZoneSetTreble(UInt16 output, UInt16 value);
		void ZoneSetAudioInput(UInt16 output, UInt16 input);

		UInt16 AdjustSourceForStereo(UInt16 input);
		UInt16 DanteToLocalSource(UInt16 input);
		UInt16 LocalToDanteSource(UInt16 input);
	}
}
