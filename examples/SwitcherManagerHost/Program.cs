// Runs a SwitcherManager as a control-system program does: it serves the CWS API, web page and
// debug route, prints each event it raises, and takes zone calls from standard input:
//
//     mute|unmute|toggle|on|off OUTPUT       volume|bass|treble|input OUTPUT VALUE
//     console COMMANDS                       connections DANTEID
//
// OUTPUT and VALUE are numbers, in hex with 0x (an output id carries its device's Dante id in its
// high byte: 0x0190 is zone 1 of device 1).
using System;
using System.Globalization;
using System.Threading;
using Janus.Crestron.AudioControl.DirectorAndCM;

public static class Program
{
	private static ushort Number(string text)
	{
		return text.StartsWith("0x") ? ushort.Parse(text.Substring(2), NumberStyles.HexNumber) : ushort.Parse(text);
	}

	public static void Main()
	{
		var manager = new SwitcherManager();
		manager.SetDriverPath(AppContext.BaseDirectory);
		Console.WriteLine("Serving " + manager.CwsPath + " (web page: " + manager.WebViewPath + "/index.html)");

		manager.ConfigurationChanged += (s, e) => Console.WriteLine("ConfigurationChanged: " + Newtonsoft.Json.JsonConvert.SerializeObject(e.Devices));
		EventHandler<SwitcherManager.ZoneEventArgs> print(string name) =>
			(s, e) => Console.WriteLine("{0}: device {1} zone 0x{2:X4} value {3}", name, e.DanteID, e.Zone, e.Value);
		manager.ConnectionChanged += print("ConnectionChanged");
		manager.ZonePowerChanged += print("ZonePowerChanged");
		manager.ZoneMuteChanged += print("ZoneMuteChanged");
		manager.ZoneVolumeChanged += print("ZoneVolumeChanged");
		manager.ZoneBassChanged += print("ZoneBassChanged");
		manager.ZoneTrebleChanged += print("ZoneTrebleChanged");
		manager.ZoneInputChanged += print("ZoneInputChanged");

		string line;
		while ((line = Console.ReadLine()) != null)
		{
			string[] w = line.Trim().Split(new[] { ' ' }, 3);
			try
			{
				switch (w[0])
				{
					case "mute": manager.MuteOn(Number(w[1])); break;
					case "unmute": manager.MuteOff(Number(w[1])); break;
					case "toggle": manager.MuteToggle(Number(w[1])); break;
					case "on": manager.PowerOn(Number(w[1])); break;
					case "off": manager.PowerOff(Number(w[1])); break;
					case "volume": manager.SetVolume(Number(w[1]), Number(w[2])); break;
					case "bass": manager.SetBass(Number(w[1]), Number(w[2])); break;
					case "treble": manager.SetTreble(Number(w[1]), Number(w[2])); break;
					case "input": manager.SetAudioInput(Number(w[1]), Number(w[2])); break;
					case "console": manager.ConsoleCommand(line.Trim().Substring(8)); break;
					case "connections": Console.WriteLine(Newtonsoft.Json.JsonConvert.SerializeObject(manager.GetConnections(Number(w[1])))); break;
					default: Console.WriteLine("unknown command: " + line); break;
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("bad command: " + line + " (" + e.Message + ")");
			}
		}
		Thread.Sleep(Timeout.Infinite); // no more input: serve until stopped
	}
}
