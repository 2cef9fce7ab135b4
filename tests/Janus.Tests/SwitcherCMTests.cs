/*
 * Drives the CM switcher module against the simulated device in CM mode, over TCP and over an
 * in-memory serial link. The constructor seeds zone Z2 before the device starts, then initialises
 * the module; ReportsTheDevice waits until the module's feedback matches those values and the
 * first poll has ended. Commands are then sent by the zone ids found in AnalogZones and
 * DigitalZones.
 */
using System;
using Janus.Crestron.AudioControl.DirectorAndCM;
using SwitcherDevice;
using Xunit;

namespace Janus.Tests
{
	public class SwitcherCMTests : IDisposable
	{
		private readonly Device _device = new Device("cm", 0);
		private readonly SwitcherCM _cm = new SwitcherCM();
		private readonly Feedback _fb;

		public SwitcherCMTests()
		{
			Zone z2 = _device.Zones["Z2"];
			z2.Power = true; z2.Input = "MX2"; z2.Volume = 45; z2.Bass = -4; z2.Treble = 3; z2.Eq = 3; z2.Group = 2;
			z2.Mute = true; z2.Loudness = true; z2.Lipsync = 12;
			_device.Start();
			_fb = new Feedback(_cm);
			_cm.Init("127.0.0.1", (ushort)_device.Port, 1, (ushort)DanteModel.CM4_750D, 1);
		}

		public void Dispose()
		{
			_cm.Dispose();
			_device.Stop();
		}

		private void ReportsTheDevice()
		{
			ushort z2 = _cm.AnalogZones[1];
			// Bass -4 and treble 3 on the device come back as 6 and 13: tone feedback is offset by
			// 10.
			_fb.WaitFor(("Connected", 1), ("ConnectionStatusText", "CONNECTED"), ("Temperature", 70), ("Voltage", 24), ("Protection", 1),
				("ZonePower" + z2, 1), ("ZoneInput" + z2, ConnectionID.NameToInputID("MX2")), ("ZoneVolume" + z2, 45), ("ZoneBass" + z2, 6),
				("ZoneTreble" + z2, 13), ("ZoneEQ" + z2, 3), ("ZoneGroup" + z2, 2), ("ZoneShort" + z2, 0), ("ZoneMute" + z2, 1),
				("ZoneLoudness" + z2, 1), ("ZoneLipsync" + z2, 12));
			Wait.Until(() => _device.HasReceived("INPUTMODE?")); // the end of the first poll
		}

		[Fact]
		public void CommandsAndFeedbackOverTcp()
		{
			_cm.StartComms();
			ReportsTheDevice();

			ushort z1 = _cm.AnalogZones[0], dxoa = _cm.DigitalZones[0];
			_cm.ZoneSetPower(z1, 1);
			_cm.ZoneSetMute(z1, 1);
			_cm.ZoneMuteToggle(z1);
			_cm.ZoneSetVolume(z1, 50);
			_cm.ZoneSetVolumeStep(z1, 1);
			_cm.ZoneSetBass(z1, 14);
			_cm.ZoneSetBassStep(z1, 0);
			_cm.ZoneSetTreble(z1, 5);
			_cm.ZoneSetTrebleStep(z1, 1);
			_cm.ZoneSetLoudness(z1, 1);
			_cm.ZoneSetEQ(z1, 4);
			_cm.ZoneSetLipsync(z1, 7);
			_cm.ZoneSetLipsyncStep(z1, 1);
			_cm.ZoneSetAudioInput(z1, ConnectionID.NameToInputID("NX5"));
			_cm.SetGroup(z1, 3, 0);
			_cm.DeviceOn();
			_cm.ZoneSetAudioInput(dxoa, 0);

			Zone z = _device["Z1"];
			// Traced: volume 50 plus one step is 51; bass 14 is device 4, stepped down to 3;
			// treble 5 is device -5, stepped up to -4; mute set then toggled is off; lipsync 7
			// stepped is 8; DeviceOn powers Z4; input 0 turns DXOa off.
			Wait.Until(() => z.Power && !z.Mute && z.Volume == 51 && z.Bass == 3 && z.Treble == -4 && z.Loudness && z.Eq == 4
				&& z.Lipsync == 8 && z.Input == "NX5" && z.Group == 3 && _device["Z4"].Power && !_device["DXOa"].Power);
			_fb.WaitFor(("ZoneMute" + z1, 0), ("ZoneVolume" + z1, 51), ("ZoneBass" + z1, 13), ("ZoneTreble" + z1, 6), ("ZoneLoudness" + z1, 1),
				("ZoneEQ" + z1, 4), ("ZoneLipsync" + z1, 8), ("ZonePower" + dxoa, 0));

			_cm.DeviceOff();
			Wait.Until(() => !z.Power && !_device["Z4"].Power);

			// Console commands reach the static debug settings; the level is put back to 0 because
			// other tests share it.
			_cm.ConsoleCommand("debug level 2");
			Assert.Equal(2u, Janus.Debug.Debug.DBG.Level);
			_cm.ConsoleCommand("debug level 0");
		}

		[Fact]
		public void CommandsAndFeedbackOverSerial()
		{
			// SerialLink carries the module's sent text to the device and the device's replies
			// into SetSerialRx; CreateSerialConnection takes the place of StartComms.
			var link = new SerialLink(_device, _cm.SetSerialRx);
			_cm.SerialTxDelegate = link.Send;
			_cm.CreateSerialConnection();
			ReportsTheDevice();

			_cm.ZoneSetVolume(_cm.AnalogZones[2], 66);
			Wait.Until(() => _device["Z3"].Volume == 66);
		}
	}
}
