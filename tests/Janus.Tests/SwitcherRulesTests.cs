/*
 * Tests SwitcherCM and SwitcherDirector directly, without a manager. Most tests create a switcher
 * with Init but never start its comms. Every feedback delegate is wired to a Feedback recorder,
 * reply text is fed straight to the parsers or setters are called, and the last value published
 * per "Name"+zone is checked. Zone, group and input ids come from the switcher's AnalogZones,
 * DigitalZones and Groups arrays or from ConnectionID, not from literal numbers. Two tests frame
 * replies through a message handler on a J_SerialPort. SetGroupTogglesAZoneOutOfItsGroup talks to
 * a simulated Device over the network.
 */
using System;
using System.Threading;
using Janus.Comms;
using Janus.Crestron.AudioControl.DirectorAndCM;
using SwitcherDevice;
using Xunit;
using DirectorModels = Janus.Crestron.AudioControl.DirectorAndCM.SwitcherDirector.DirectorModels;

namespace Janus.Tests
{
	/// <summary>The rules that SwitcherCM and SwitcherDirector rest on: reply parsing, id mapping, ranges, throttling, groups and Dante sources.</summary>
	public class SwitcherRulesTests
	{
		/// <summary>
		/// Turns an input name such as "MX2" or "V2CS1" into its numeric id, so expectations are
		/// written by name.
		/// </summary>
		private static ushort In(string name) { return ConnectionID.NameToInputID(name); }

		/// <summary>
		/// The Feedback recorder is attached before Init, so anything published from Init on is
		/// recorded. StartComms is not called, so tests feed replies in by hand.
		/// </summary>
		private static SwitcherCM CM(DanteModel model, ushort danteID, out Feedback fb)
		{
			var cm = new SwitcherCM();
			fb = new Feedback(cm);
			cm.Init("127.0.0.1", 1, 1, (ushort)model, danteID);
			return cm;
		}

		private static SwitcherDirector Director(DirectorModels model, ushort danteID, out Feedback fb)
		{
			var director = new SwitcherDirector();
			fb = new Feedback(director);
			director.Init("127.0.0.1", 1, 1, (ushort)model, danteID);
			return director;
		}

		/// <summary>
		/// The column header that precedes the zone rows of a system stat reply.
		/// </summary>
		private const string HEADER = "NAME,NUMBER,POWER,INPUT,VOLUME,BASS,TREBLE,EQ,GROUP,TEMP,SIG\r\n";

		[Theory]
		[InlineData(DanteModel.CM2_750D, 2)]
		[InlineData(DanteModel.CM3_750D, 3)]
		public void CMSystemStatJumpsToTheDigitalZonesOnSmallerModels(DanteModel model, int analogZones)
		{
			Feedback fb;
			SwitcherCM cm = CM(model, 0, out fb);
			string table = HEADER;
			// Row i gets volume "1"+i, so the last analog zone must read "1"+analogZones.
			for (int i = 1; i <= analogZones; i++) table += "Z" + i + "," + i + ",off,MX1,1" + i + ",0,0,0,0,70,0\r\n";
			table += "Digital Out A,5,on,DXa,55,-10,10,-1,3,70,0\r\nDigital Out B,6, on ,MX2,66,2,-3,4,0,70,0\r\n";
			// GLOBAL lines and a blank line come before the table. Voltage 23.6 is reported as
			// "23" and protection "Shutdown" as "0".
			cm.ProcessSystemStatMessage("GLOBAL TEMP: 71 F & GOOD\r\nGLOBAL VOLTAGE: 23.6 & LOW\r\nGLOBAL PROTECTION: Shutdown\r\n\r\n" + table, null);

			ushort a = cm.DigitalZones[0], b = cm.DigitalZones[1], last = cm.AnalogZones[analogZones - 1];
			Assert.Equal(analogZones, cm.AnalogZones.Length);
			Assert.Equal("1" + analogZones, fb["ZoneVolume" + last]);
			// Bass and treble are published shifted by 10. Bass -10 reads 0 and treble 10 reads
			// 20; for zone B, bass 2 reads 12 and treble -3 reads 7. The padded " on " still reads
			// as power 1.
			Assert.Equal(("1", "55", "0", "20", "7", In("DXa").ToString()), (fb["ZonePower" + a], fb["ZoneVolume" + a], fb["ZoneBass" + a], fb["ZoneTreble" + a], fb["ZoneEQ" + a], fb["ZoneInput" + a]));
			Assert.Equal(("1", "66", "12", "7", "5"), (fb["ZonePower" + b], fb["ZoneVolume" + b], fb["ZoneBass" + b], fb["ZoneTreble" + b], fb["ZoneEQ" + b]));
			Assert.Null(fb["ZoneGroup" + a]); // group feedback is for analog zones only
			Assert.Equal(("71", "GOOD", "23", "LOW", "0"), (fb["Temperature"], fb["TemperatureStatus"], fb["Voltage"], fb["VoltageStatus"], fb["Protection"]));
		}

		[Fact]
		public void CMQueryRepliesReachTheZoneOfTheirTag()
		{
			Feedback fb;
			SwitcherCM cm = CM(DanteModel.CM4_750D, 1, out fb);
			ushort z2 = cm.AnalogZones[1], z3 = cm.AnalogZones[2];
			cm.ProcessMuteQuery("0\r\n", new MsgItemCM("", "MUTE_" + z2));
			cm.ProcessMuteQuery("1", new MsgItemCM("", "MUTE_" + z3));
			cm.ProcessLoudnessQuery("Z2loudness off", new MsgItemCM("", "LOUDNESS_" + z2));
			cm.ProcessLoudnessQuery("Z3loudness on", new MsgItemCM("", "LOUDNESS_" + z3));
			cm.ProcessLipSyncQuery("Z3lipsync12\r\n", new MsgItemCM("", "LIPSYNC_" + z3));
			// The short reply is positional: the flags go to analog zones in order, so the second
			// zone gets 1.
			cm.ProcessShortQuery("0 1 0 0 1\r\n", null);
			Assert.Equal(("0", "1", "0", "1", "12"), (fb["ZoneMute" + z2], fb["ZoneMute" + z3], fb["ZoneLoudness" + z2], fb["ZoneLoudness" + z3], fb["ZoneLipsync" + z3]));
			Assert.Equal(("0", "1", "0"), (fb["ZoneShort" + cm.AnalogZones[0]], fb["ZoneShort" + z2], fb["ZoneShort" + cm.AnalogZones[3]]));

			// Input mode: a pair marked Split keeps its mono inputs
			Assert.Equal(In("MX2"), cm.AdjustSourceForStereo(In("NX3")));
			// Each line covers one input pair. Once the second pair is marked Split, NX3 keeps its
			// own id instead of folding into MX2.
			cm.ProcessInputModeQuery("Stereo\nSplit\n", null);
			Assert.Equal(In("NX3"), cm.AdjustSourceForStereo(In("NX3")));
		}

		[Fact]
		public void CMBracketsEachQueryAndDropsAnErrorReply()
		{
			var sent = new System.Collections.Generic.List<string>();
			var port = new J_SerialPort { SerialTxDelegate = s => sent.Add(s.ToString()) };
			var handler = new MsgHandlerCM(new SwitcherCM());
			handler.Initialize(port);
			handler.OpenComms();
			string answer = null;
			handler.SendMessage("FOO?", "T1", (data, msg) => answer = data);
			Assert.Equal("FOO?\r\n", sent[0]);

			port.SimplRxSerialMessage("FOO?\r\nxxFOO?xx\r\n");                // no bracket yet: the handler asks for it
			Assert.Equal("janus\r\n", sent[1]);
			port.SimplRxSerialMessage("janus\r\nxxjanusxx\r\n");
			Assert.Null(answer);                                             // an error reply reaches no handler

			handler.SendMessage("BAR?", "T2", (data, msg) => answer = data);
			port.SimplRxSerialMessage("BAR?\r\n42\r\njanus\r\nxxjanusxx\r\n");
			Assert.Equal("42\r\n", answer);

			handler.SendMessage("BAZ?", "T3", (data, msg) => answer = data);
			// The reply arrives in two reads, but only one marker is sent. The parts are joined
			// into "43\r\n".
			port.SimplRxSerialMessage("BAZ?\r\n4");                          // a reply in parts asks for one bracket
			port.SimplRxSerialMessage("3\r\n");
			Assert.Equal(new[] { "BAZ?\r\n", "janus\r\n" }, sent.GetRange(sent.Count - 2, 2));
			port.SimplRxSerialMessage("janus\r\nxxjanusxx\r\n");
			Assert.Equal("43\r\n", answer);
			handler.Dispose();
		}

		[Fact]
		public void DirectorRepliesAndSystemStat()
		{
			// Tagged POLL replies are positional over all six M4800 outputs, analog first, so dx1
			// takes the fifth mute flag. Untagged lines such as "Z3vol45" or "DXOaoff" are parsed
			// by their own prefix. Bass -4 is published as 6.
			Feedback fb;
			SwitcherDirector d = Director(DirectorModels.M4800, 0, out fb);
			ushort z1 = d.AnalogZones[0], z2 = d.AnalogZones[1], z3 = d.AnalogZones[2], dx1 = d.DigitalZones[0];
			d.OnCompleteMessageReceived("0 1 0 0 1 0", "POLL_MUTE");
			d.OnCompleteMessageReceived("0 1", "POLL_SHORT");
			d.OnCompleteMessageReceived("loudness OFF", "LOUDNESS_" + z1);
			d.OnCompleteMessageReceived("lipsync13", "LIPSYNC_" + z2);
			d.OnCompleteMessageReceived("Z3vol45", null);
			d.OnCompleteMessageReceived("Z3bass-4", null);
			d.OnCompleteMessageReceived("Z3sourceDXa", null);
			d.OnCompleteMessageReceived("DXOaoff", null);
			d.OnCompleteMessageReceived("Z9vol45", null);                   // no such zone: dropped
			d.OnCompleteMessageReceived("Z3lipsync7", "LIPSYNC_" + z3);
			Assert.Equal("7", fb["ZoneLipsync" + z3]);

			var port = new J_SerialPort();
			var handler = new MsgHandlerDirector(d);
			handler.Initialize(port);
			handler.OpenComms();
			// A line that no pending message asked for still reaches the parser.
			port.SimplRxSerialMessage("Z1vol33\r\n");                        // a line that no message asked for
			Assert.Equal("33", fb["ZoneVolume" + z1]);
			handler.Dispose();
			Assert.Equal(("0", "1", "1", "1", "0", "13"), (fb["ZoneMute" + z1], fb["ZoneMute" + z2], fb["ZoneMute" + dx1], fb["ZoneShort" + z2], fb["ZoneLoudness" + z1], fb["ZoneLipsync" + z2]));
			Assert.Equal(("45", "6", In("DXa").ToString(), "0"), (fb["ZoneVolume" + z3], fb["ZoneBass" + z3], fb["ZoneInput" + z3], fb["ZonePower" + dx1]));

			d.ParseSystemInfo("GLOBAL TEMP: 80 F & HOT\r\nGLOBAL VOLTAGE: 25 & GOOD");
			// The header and cells are padded with spaces. "MX 2" reads as MX2, bass 3 reads 13
			// and treble -2 reads 8.
			d.ParseSystemStat("NAME, NUMBER, POWER, INPUT, VOLUME, BASS, TREBLE, EQ, GROUP, TEMP, SIG\r\n" +
				"Z1, 1, on, MX 2, 20, 3, -2, 0, 1, 70, 0\r\nZ2, 2,off, MX1, 21, 0, 0, 0, 0, 70, 0\r\n");
			Assert.Equal(("80", "HOT", "25"), (fb["Temperature"], fb["TemperatureStatus"], fb["Voltage"]));
			Assert.Equal(("1", In("MX2").ToString(), "20", "13", "8", "1"), (fb["ZonePower" + z1], fb["ZoneInput" + z1], fb["ZoneVolume" + z1], fb["ZoneBass" + z1], fb["ZoneTreble" + z1], fb["ZoneGroup" + z1]));
			Assert.Equal("0", fb["ZonePower" + z2]);                            // "on" must follow the column's space
		}

		[Fact]
		public void OutputIdsMapToIndexesPerModel()
		{
			Feedback fb;
			SwitcherCM cm = CM(DanteModel.CM2_750D, 0, out fb);
			Assert.Equal((5, 2, 9), (cm.OutputToIndex(ConnectionID.ConstructOutputID(0, true, ConnectionID.TYPE_DIGITAL, 1)),
				cm.OutputToIndex(ConnectionID.ConstructOutputID(0, false, ConnectionID.TYPE_ANALOG, 2)), cm.OutputToIndex(ConnectionID.ConstructOutputID(0, true, ConnectionID.TYPE_GROUP, 3))));
			Assert.Equal(0, cm.IndexToOutput(10));

			SwitcherDirector m4800 = Director(DirectorModels.M4800, 0, out fb);
			// On M4800, digital 2 gives 5 and group 3 gives 8. An input id gives -1, and index 10
			// gives 0. D4600 has 8 analog zones and no digital ones, so its first group is index
			// 8.
			Assert.Equal((5, 8, -1), (m4800.OutputToIndex(m4800.DigitalZones[1]), m4800.OutputToIndex(m4800.Groups[2]), m4800.OutputToIndex(In("V1CS1"))));
			Assert.Equal((m4800.Groups[2], (ushort)0), (m4800.IndexToOutput(8), m4800.IndexToOutput(10)));
			SwitcherDirector d4600 = Director(DirectorModels.D4600, 0, out fb);
			Assert.Equal((8, 0, 8), (d4600.AnalogZones.Length, d4600.DigitalZones.Length, d4600.OutputToIndex(d4600.Groups[0])));
			SwitcherDirector unknown = Director((DirectorModels)9, 0, out fb);
			Assert.Equal(6, unknown.MaxZones);                                   // an unknown model falls back to M4800
		}

		[Fact]
		public void ValuesOutOfRangeOrForInvalidZonesAreDropped()
		{
			Feedback fb;
			SwitcherDirector d = Director(DirectorModels.M6400, 0, out fb);
			ushort z1 = d.AnalogZones[0], z9 = ConnectionID.ConstructOutputID(0, true, ConnectionID.TYPE_ANALOG, 8);
			d.ZoneSetVolume(z1, 101);
			d.ZoneSetBass(z1, 21);
			d.ZoneSetTreble(z1, 21);
			d.ZoneSetEQ(z1, 7);
			d.ZoneSetLipsync(z1, 20);
			d.ZoneSetEQ(d.Groups[0], 2);
			d.ZoneSetVolume(z9, 10);
			d.ZoneSetMute(z9, 1);
			Assert.Null(fb["ZoneVolume" + z1] ?? fb["ZoneBass" + z1] ?? fb["ZoneTreble" + z1] ?? fb["ZoneEQ" + z1] ?? fb["ZoneLipsync" + z1] ?? fb["ZoneEQ" + d.Groups[0]] ?? fb["ZoneVolume" + z9] ?? fb["ZoneMute" + z9]);
			// One step up and then two down publish 0, not a negative level.
			d.ZoneSetVolumeStep(z1, 1);
			d.ZoneSetVolumeStep(z1, 0);
			d.ZoneSetVolumeStep(z1, 0);
			Assert.Equal("0", fb["ZoneVolume" + z1]);                            // steps stop at the bottom

			SwitcherCM cm = CM(DanteModel.CM4_750D, 0, out fb);
			// On the CM, EQ 7 and EQ 0 both publish nothing.
			cm.ZoneSetEQ(cm.AnalogZones[0], 7);
			cm.ZoneSetEQ(cm.AnalogZones[0], 0);
			cm.ZoneSetAudioInput(cm.AnalogZones[0], 0x0010);                     // an invalid input has no name
			cm.ZoneSetVolume(cm.AnalogZones[1], 150);                             // the level handler keeps 0..100
			Assert.Equal((null, null, "100"), (fb["ZoneEQ" + cm.AnalogZones[0]], fb["ZoneInput" + cm.AnalogZones[0]], fb["ZoneVolume" + cm.AnalogZones[1]]));
		}

		[Fact]
		public void DirectorHoldsDeviceLevelsWhileTheUserAdjustsThem()
		{
			Feedback fb;
			SwitcherDirector d = Director(DirectorModels.M6400, 0, out fb);
			ushort z1 = d.AnalogZones[0];
			d.ZoneSetVolume(z1, 40);
			Assert.Equal("40", fb["ZoneVolume" + z1]);
			d.updateVolume(z1, 20);                                               // in the throttle window: held
			Assert.Equal("40", fb["ZoneVolume" + z1]);
			fb.WaitFor(("ZoneVolume" + z1, 20));                                  // published by the target timer
			// A held 0 is still published later, not skipped.
			d.updateVolume(d.AnalogZones[1], 0);                                  // held too, though 0
			Thread.Sleep(2500);                                                   // the 5 s throttle window closes
			d.updateVolume(z1, 25);
			Assert.Equal("25", fb["ZoneVolume" + z1]);
			fb.WaitFor(("ZoneVolume" + d.AnalogZones[1], 0));
			// The update made after the window publishes 25 at once. The timer does not republish
			// the older 20 over it.
			Assert.Equal("25", fb["ZoneVolume" + z1]);                            // the target published before is not again
		}

		[Fact]
		public void DirectorGroupLevelsFanOutToTheirMemberZones()
		{
			Feedback fb;
			SwitcherDirector d = Director(DirectorModels.M6400, 0, out fb);
			ushort z1 = d.AnalogZones[0], z2 = d.AnalogZones[1], z3 = d.AnalogZones[2], grp2 = d.Groups[1];
			d.updateGroup(z1, 2);
			d.updateGroup(z3, 2);
			d.updateGroup(z2, 1);
			d.ZoneSetVolume(grp2, 33);
			d.ZoneSetBass(grp2, 12);
			d.ZoneSetTreble(grp2, 8);
			Assert.Equal(("33", "33", "33", null), (fb["ZoneVolume" + grp2], fb["ZoneVolume" + z1], fb["ZoneVolume" + z3], fb["ZoneVolume" + z2]));
			Assert.Equal(("12", "8", null), (fb["ZoneBass" + z3], fb["ZoneTreble" + z1], fb["ZoneBass" + z2]));
		}

		[Theory]
		[InlineData("cm")]
		[InlineData("director")]
		public void SetGroupTogglesAZoneOutOfItsGroup(string mode)
		{
			var device = new Device(mode, 0);
			device.Zones["Z2"].Group = 2;
			device.Start();
			IDanteSwitcher switcher = mode == "cm" ? new SwitcherCM() : (IDanteSwitcher)new SwitcherDirector();
			var fb = new Feedback(switcher);
			dynamic s = switcher;
			s.Init("127.0.0.1", (ushort)device.Port, (ushort)1, mode == "cm" ? (ushort)DanteModel.CM4_750D : (ushort)DirectorModels.M6400, (ushort)0);
			s.StartComms();
			ushort z2 = switcher.AnalogZones[1];
			fb.WaitFor(("ZoneGroup" + z2, 2));
			// A third argument of 1 forces the group and sends "Z2incGRP2". Without it, asking for
			// the zone's current group sends "Z2incGRP0".
			s.SetGroup(z2, (ushort)2, (ushort)1);                                // forced: stays
			s.SetGroup(z2, (ushort)2, (ushort)0);                                // the same group again: leaves it
			// An unknown group and a group used as a zone send nothing.
			s.SetGroup(z2, (ushort)5, (ushort)0);                                // no such group
			s.SetGroup(mode == "cm" ? s.IndexToOutput(6) : s.Groups[0], (ushort)1, (ushort)0); // a group is no zone
			// The volume command is sent after the group commands. The test waits for it to arrive
			// before checking which group commands reached the device.
			s.ZoneSetVolume(z2, (ushort)12);
			Wait.Until(() => device["Z2"].Volume == 12);
			Assert.True(device.HasReceived("Z2incGRP2") && device.HasReceived("Z2incGRP0"));
			Assert.Equal(0, device["Z2"].Group);
			Assert.False(device.HasReceived("Z2incGRP5") || device.HasReceived("GRP1incGRP1"));
			switcher.Dispose();
			device.Stop();
		}

		[Fact]
		public void DanteSourcesMapToLocalOnesAndBack()
		{
			Feedback fb;
			// On a CM4 with Dante id 2, mono inputs fold into their stereo pair: NX3 becomes MX2
			// and DX2 becomes DXb. V3CM3, another device's source, is unchanged.
			SwitcherCM cm = CM(DanteModel.CM4_750D, 2, out fb);
			Assert.Equal((In("MX2"), In("DXb"), In("V3CM3")), (cm.AdjustSourceForStereo(In("NX3")), cm.AdjustSourceForStereo(In("DX2")), cm.AdjustSourceForStereo(In("V3CM3"))));
			// Only Dante sources of id 2 map to local ones. V2CS5 maps to DXa and V2CM9 to DX1.
			// V3CS1 and V2CS7 both give 0.
			Assert.Equal((In("DXa"), In("DX1"), In("MX1"), (ushort)0, (ushort)0), (cm.DanteToLocalSource(In("V2CS5")), cm.DanteToLocalSource(In("V2CM9")),
				cm.DanteToLocalSource(In("V2CS1")), cm.DanteToLocalSource(In("V3CS1")), cm.DanteToLocalSource(In("V2CS7"))));
			// Mapping back, DXa gives V2CS5. A Dante source passed in gives 0.
			Assert.Equal((In("V2CS5"), In("V2CM2"), In("V2CM11"), (ushort)0), (cm.LocalToDanteSource(In("DXa")), cm.LocalToDanteSource(In("NX2")),
				cm.LocalToDanteSource(In("DX3")), cm.LocalToDanteSource(In("V2CS1"))));

			// On an M6800D with id 3, V1CM4 folds to V1CS2 and V1CS4 is unchanged. The bits ORed
			// above NX4 survive the fold to MX4. Only id 3's stereo source V3CS2 maps locally, and
			// DXa has no Dante counterpart.
			SwitcherDirector d = Director(DirectorModels.M6800D, 3, out fb);
			Assert.Equal((In("MX3"), In("V1CS2"), In("V1CS4"), (ushort)(In("MX4") | 0x0300)), (d.AdjustSourceForStereo(In("NX3")), d.AdjustSourceForStereo(In("V1CM4")),
				d.AdjustSourceForStereo(In("V1CS4")), d.AdjustSourceForStereo((ushort)(In("NX4") | 0x0300))));
			Assert.Equal((In("MX2"), (ushort)0, (ushort)0), (d.DanteToLocalSource(In("V3CS2")), d.DanteToLocalSource(In("V3CM2")), d.DanteToLocalSource(In("V1CS2"))));
			Assert.Equal((In("V3CS2"), (ushort)0), (d.LocalToDanteSource(In("MX2")), d.LocalToDanteSource(In("DXa"))));
		}
	}
}
