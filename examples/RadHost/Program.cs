// Does the RAD host's part for one driver: creates it, starts it through ITcp, runs the commands
// given and prints the connection state and each output extender's state.
//
//     dotnet run --project examples/RadHost -- M6400|CM4_750 ADDRESS PORT [COMMAND ...]
//
// COMMAND is one of: route:INPUT:OUTPUT (an empty INPUT routes none), volume:OUTPUT:LEVEL,
// muteon:OUTPUT, muteoff:OUTPUT, mute:OUTPUT (toggle), poweron:OUTPUT, poweroff:OUTPUT,
// bass:OUTPUT:PERCENT, treble:OUTPUT:PERCENT, resetbass:OUTPUT, resettreble:OUTPUT,
// support:CONSOLE COMMAND (the "Support" user attribute, such as "support:debug print on").
using System;
using System.Linq;
using System.Net;
using System.Threading;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher.Extender;
using Janus.Crestron.AudioControl.CM4_750.IP;
using Janus.Crestron.AudioControl.M6400.IP;

public static class Program
{
	public static int Main(string[] args)
	{
		if (args.Length < 3 || (args[0] != "M6400" && args[0] != "CM4_750"))
		{
			Console.Error.WriteLine("usage: RadHost M6400|CM4_750 ADDRESS PORT [COMMAND ...]");
			return 2;
		}
		AAudioVideoSwitcher driver = args[0] == "M6400" ? new AVSwitcher_AudioControl_M6400_IP() : new AVSwitcher_AudioControl_CM4_750_IP();
		((ITcp)driver).Initialize(IPAddress.Parse(args[1]), int.Parse(args[2]));
		AAudioVideoSwitcherProtocol protocol = driver.Protocol;
		for (int i = 0; i < 100 && !protocol.IsConnected; i++) Thread.Sleep(100);
		Thread.Sleep(1000); // the driver's first poll of the device

		foreach (string command in args.Skip(3))
		{
			string[] part = command.Split(new[] { ':' }, 3);
			string outputId = part.Length > 1 ? part[part[0] == "route" ? 2 : 1] : null;
			var output = protocol.GetExtenderByApiIdentifier(outputId) ?? new AudioVideoExtender { ApiIdentifier = outputId };
			Console.WriteLine("> " + command);
			switch (part[0])
			{
				case "route": protocol.RouteAudioInput(part[1], part[2]); break;
				case "volume": protocol.ExtenderSetVolume(output, uint.Parse(part[2])); break;
				case "muteon": protocol.ExtenderMuteOn(output); break;
				case "muteoff": protocol.ExtenderMuteOff(output); break;
				case "mute": protocol.ExtenderMute(output); break;
				case "poweron": protocol.ExtenderPowerOn(output); break;
				case "poweroff": protocol.ExtenderPowerOff(output); break;
				case "bass": protocol.ExtenderSetBass(output, int.Parse(part[2])); break;
				case "treble": protocol.ExtenderSetTreble(output, int.Parse(part[2])); break;
				case "resetbass": protocol.ExtenderResetBassToDefaultValue(output); break;
				case "resettreble": protocol.ExtenderResetTrebleToDefaultValue(output); break;
				case "support": protocol.SetUserAttribute("Support", command.Substring(8)); break;
				default: Console.Error.WriteLine("unknown command: " + command); break;
			}
		}

		Thread.Sleep(5000);
		Console.WriteLine("connected: " + protocol.IsConnected);
		foreach (var extender in protocol.GetRoutableOutputs())
		{
			Console.WriteLine("{0}: volume {1}, muted {2}, bass {3}, treble {4}",
				extender.ApiIdentifier, extender.VolumePercent, extender.Muted, extender.BassPercent, extender.TreblePrecent);
		}
		driver.Dispose();
		return 0;
	}
}
