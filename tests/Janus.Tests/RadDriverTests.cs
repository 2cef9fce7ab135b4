/*
 * Runs the two audio switcher drivers against the simulated device in director and CM modes,
 * through the protocol object each driver exposes. Start connects a driver over loopback and waits
 * until it has read the device's state and finished its first poll, so later commands follow that
 * poll's queries. RoutesAndSetsLevels then routes an input and sets volume, mute and bass, and
 * checks both the device zone and the driver's extender.
 */
using System;
using System.Net;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher.Extender;
using Janus.Crestron.AudioControl.CM4_750.IP;
using Janus.Crestron.AudioControl.M6400.IP;
using SwitcherDevice;
using Xunit;

namespace Janus.Tests
{
	public class RadDriverTests : IDisposable
	{
		private Device _device;
		private AAudioVideoSwitcher _driver;

		// Starts the driver as the RAD host does, once the device reports Z2 at volume 45.
		private AAudioVideoSwitcherProtocol Start(string mode, AAudioVideoSwitcher driver)
		{
			_device = new Device(mode, 0);
			_device["Z2"].Volume = 45;
			_device.Start();
			_driver = driver;
			((ITcp)driver).Initialize(IPAddress.Loopback, _device.Port);
			AAudioVideoSwitcherProtocol protocol = driver.Protocol;
			// Z2's volume of 45 showing as OUTPUT#2's VolumePercent proves the driver is connected
			// and has read the device.
			Wait.Until(() => protocol.IsConnected && protocol.GetExtenderByApiIdentifier("OUTPUT#2").VolumePercent == 45);
			Wait.Until(() => _device.HasReceived(mode == "cm" ? "INPUTMODE?" : "Z8lipsync?")); // the end of the first poll
			return protocol;
		}

		public void Dispose()
		{
			if (_driver != null) _driver.Dispose();
			if (_device != null) _device.Stop();
		}

		private void RoutesAndSetsLevels(AAudioVideoSwitcherProtocol protocol, string routedInput)
		{
			AudioVideoExtender output = protocol.GetExtenderByApiIdentifier("OUTPUT#2");
			protocol.RouteAudioInput("INPUT#3", "OUTPUT#2");
			protocol.ExtenderSetVolume(output, 60);
			protocol.ExtenderMuteOn(output);
			protocol.ExtenderSetBass(output, 70);

			Zone zone = _device["Z2"];
			// Bass given as 70 percent shows as 4 on the zone and reads back as 70 on the
			// extender.
			Wait.Until(() => zone.Input == routedInput && zone.Volume == 60 && zone.Mute && zone.Bass == 4);
			Wait.Until(() => output.VolumePercent == 60 && output.Muted && output.BassPercent == 70);
		}

		[Fact]
		public void M6400DriverDrivesTheDirector()
		{
			RoutesAndSetsLevels(Start("director", new AVSwitcher_AudioControl_M6400_IP()), "MX3");
		}

		[Fact]
		public void CM4_750DriverDrivesTheCM()
		{
			// The CM plays a mono input through its stereo pair: input 3 is the pair MX2
			RoutesAndSetsLevels(Start("cm", new AVSwitcher_AudioControl_CM4_750_IP()), "MX2");
		}

		[Theory]
		[InlineData("director")]
		[InlineData("cm")]
		public void UnknownInputOrOutputChangesNothing(string mode)
		{
			AAudioVideoSwitcherProtocol protocol = Start(mode, mode == "cm" ? new AVSwitcher_AudioControl_CM4_750_IP() : (AAudioVideoSwitcher)new AVSwitcher_AudioControl_M6400_IP());
			protocol.RouteAudioInput("INPUT#12", "OUTPUT#1");
			protocol.ExtenderSetVolume(new AudioVideoExtender { ApiIdentifier = "OUTPUT#99" }, 5);
			// OUTPUT#3 is valid and is sent after the two unknown commands; once Z3 reaches 20
			// those had their turn, so Z1 keeping MX1 and no zone at volume 5 show they were
			// dropped.
			protocol.ExtenderSetVolume(protocol.GetExtenderByApiIdentifier("OUTPUT#3"), 20);

			Wait.Until(() => _device["Z3"].Volume == 20);
			Assert.Equal("MX1", _device["Z1"].Input);
			Assert.All(_device.Outputs, z => Assert.NotEqual(5, z.Volume));
		}
	}
}
