/*
 * Drives the director switcher module, set up as an M6400, against the simulated device in
 * director mode over TCP. Zone Z2 is seeded before the device starts; the test waits for that
 * state in the module's feedback and for the end of the first poll, then sends zone commands and
 * checks both the device zones and the feedback. A group volume is checked last, then the device
 * is switched off.
 */
using System;
using Janus.Crestron.AudioControl.DirectorAndCM;
using SwitcherDevice;
using Xunit;

namespace Janus.Tests
{
	public class SwitcherDirectorTests : IDisposable
	{
		private readonly Device _device = new Device("director", 0);
		private readonly SwitcherDirector _director = new SwitcherDirector();
		private readonly Feedback _fb;

		public SwitcherDirectorTests()
		{
			Zone z2 = _device.Zones["Z2"];
			z2.Power = true; z2.Input = "MX2"; z2.Volume = 45; z2.Bass = -4; z2.Treble = 3; z2.Group = 2; z2.Mute = true; z2.Loudness = true; z2.Lipsync = 12;
			_device.Start();
			_fb = new Feedback(_director);
			_director.Init("127.0.0.1", (ushort)_device.Port, 1, (ushort)SwitcherDirector.DirectorModels.M6400, 0);
		}

		public void Dispose()
		{
			_director.Dispose();
			_device.Stop();
		}

		[Fact]
		public void CommandsAndFeedbackOverTcp()
		{
			_director.StartComms();
			ushort z1 = _director.AnalogZones[0], z2 = _director.AnalogZones[1], dxoa = _director.DigitalZones[0], grp1 = _director.Groups[0];
			// Device tone values -4 and 3 read back as 6 and 13, offset by 10.
			_fb.WaitFor(("Connected", 1), ("ConnectionStatusText", "CONNECTED"), ("Temperature", 70), ("Voltage", 24),
				("ZonePower" + z2, 1), ("ZoneInput" + z2, ConnectionID.NameToInputID("MX2")), ("ZoneVolume" + z2, 45), ("ZoneBass" + z2, 6),
				("ZoneTreble" + z2, 13), ("ZoneGroup" + z2, 2), ("ZoneShort" + z2, 0), ("ZoneMute" + z2, 1), ("ZoneLoudness" + z2, 1),
				("ZoneLipsync" + z2, 12));
			Wait.Until(() => _device.HasReceived("Z8lipsync?")); // the end of the first poll

			_director.ZoneSetPower(z1, 1);
			_director.ZoneSetMute(z1, 1);
			_director.ZoneMuteToggle(z1);
			_director.ZoneSetVolume(z1, 50);
			_director.ZoneSetVolumeStep(z1, 1);
			_director.ZoneSetBass(z1, 14);
			_director.ZoneSetBassStep(z1, 0);
			_director.ZoneSetTreble(z1, 5);
			_director.ZoneSetTrebleStep(z1, 1);
			_director.ZoneSetLoudness(z1, 1);
			_director.ZoneSetEQ(z1, 4);
			_director.ZoneSetLipsync(z1, 7);
			_director.ZoneSetLipsyncStep(z1, 1);
			_director.ZoneSetAudioInput(z1, ConnectionID.NameToInputID("MX5"));
			_director.SetGroup(z1, 1, 0);
			_director.DeviceOn();
			_director.ZoneSetAudioInput(dxoa, 0);

			Zone z = _device["Z1"];
			// The same steps as the CM test, but here volume 50 stepped once ends at 52, and
			// DeviceOn reaches Z8.
			Wait.Until(() => z.Power && !z.Mute && z.Volume == 52 && z.Bass == 3 && z.Treble == -4 && z.Loudness && z.Eq == 4
				&& z.Lipsync == 8 && z.Input == "MX5" && z.Group == 1 && _device["Z8"].Power && !_device["DXOa"].Power);
			_fb.WaitFor(("ZoneMute" + z1, 0), ("ZoneVolume" + z1, 52), ("ZoneBass" + z1, 13), ("ZoneTreble" + z1, 6), ("ZoneLoudness" + z1, 1),
				("ZoneEQ" + z1, 4), ("ZoneLipsync" + z1, 8), ("ZoneInput" + z1, ConnectionID.NameToInputID("MX5")), ("ZoneGroup" + z1, 1),
				("ZonePower" + dxoa, 0));

			// A group's level reaches the device's member zones and the feedback of each
			_director.ZoneSetVolume(grp1, 33);
			// z1 joined group 1 through SetGroup above, which is why its volume follows the
			// group's 33.
			Wait.Until(() => z.Volume == 33);
			_fb.WaitFor(("ZoneVolume" + grp1, 33), ("ZoneVolume" + z1, 33));

			_director.DeviceOff();
			// DeviceOff powers off both z1 and Z8.
			Wait.Until(() => !z.Power && !_device["Z8"].Power);
		}
	}
}
