// Stand-in for a Crestron Dante amplifier/switcher (a device, not rebuilt): it speaks the text
// protocol of a CM4-750 ("cm") or a Director M6400 ("director") on a loopback TCP port, keeps the
// state of each zone and group, changes it on the set commands it receives and reports it on the
// queries, in the formats that the Janus library reads.
//
//     dotnet run --project stubs/SwitcherDevice -- cm|director PORT
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SwitcherDevice
{
	public class Zone
	{
		public string Name;
		public bool Power;
		public string Input = "MX1";
		public int Volume = 30;
		public int Bass;
		public int Treble;
		public int Eq = 1;
		public int Group;
		public bool Mute;
		public bool Loudness;
		public int Lipsync;
	}

	public class Device
	{
		private static readonly Regex ZONE_COMMAND = new Regex(
			@"^(Z\d+|DXO[ab]|GRP\d+)(setvol|vol|setbass|bass|settreble|treble|unmute|mute|on|off|loudness|eq|setlipsync|lipsync|source|incGRP)(.*)$");

		private readonly bool _cm;
		private readonly TcpListener _listener;

		/// <summary>Every zone and group by name: analog zones Z1.., digital zones DXOa and DXOb, groups GRP1..GRP4.</summary>
		public readonly Dictionary<string, Zone> Zones = new Dictionary<string, Zone>();
		private readonly List<string> Received = new List<string>();

		public Device(string mode, int port)
		{
			_cm = mode == "cm";
			if (!_cm && mode != "director") throw new ArgumentException("mode must be cm or director");
			int analog = _cm ? 4 : 8;
			foreach (string name in Enumerable.Range(1, analog).Select(i => "Z" + i).Concat(new[] { "DXOa", "DXOb" }).Concat(Enumerable.Range(1, 4).Select(i => "GRP" + i)))
				Zones[name] = new Zone { Name = name };
			_listener = new TcpListener(IPAddress.Loopback, port);
		}

		public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

		public IEnumerable<Zone> Outputs { get { return Zones.Values.Where(z => !z.Name.StartsWith("GRP")); } }

		public Zone this[string name] { get { lock (Zones) return Zones[name]; } }

		public bool HasReceived(string line) { lock (Zones) return Received.Contains(line); }

		public void Start()
		{
			_listener.Start();
			new Thread(() => {
				try
				{
					while (true)
					{
						TcpClient client = _listener.AcceptTcpClient();
						new Thread(() => Serve(client)) { IsBackground = true }.Start();
					}
				}
				catch (Exception) { } // stopped
			}) { IsBackground = true }.Start();
		}

		public void Stop() { _listener.Stop(); }

		private void Serve(TcpClient client)
		{
			using (client)
			{
				NetworkStream stream = client.GetStream();
				var line = new StringBuilder();
				var buffer = new byte[4096];
				int n;
				try
				{
					while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
					{
						foreach (char c in Encoding.ASCII.GetString(buffer, 0, n))
						{
							if (c != '\r' && c != '\n') { line.Append(c); continue; }
							if (line.Length == 0) continue;
							string reply;
							lock (Zones) reply = Handle(line.ToString());
							line.Clear();
							byte[] bytes = Encoding.ASCII.GetBytes(reply);
							stream.Write(bytes, 0, bytes.Length);
						}
					}
				}
				catch (Exception) { }
			}
		}

		/// <summary>The whole answer to one line: its echo (ended by "\r\n" on a CM, "\r" on a Director), then its reply.</summary>
		public string Handle(string command)
		{
			Received.Add(command);
			string reply = Reply(command);
			if (reply == null) reply = "xx" + command + "xx\r\n";
			return command + (_cm ? "\r\n" : "\r") + reply;
		}

		private string Reply(string command)
		{
			switch (command)
			{
				case "SYSTEMstat?": return SystemStat();
				// Each analog zone always answers with the fixed value 0 here, whereas a real
				// amplifier reports what it detects on each output.
				case "SHORT?": return string.Join(" ", Outputs.Where(z => z.Name.StartsWith("Z")).Select(z => "0")) + "\r\n";
				case "MUTE?": return string.Join(" ", Outputs.Select(z => z.Mute ? "1" : "0")) + "\r\n";
				case "INPUTMODE?": return _cm ? "Stereo\nStereo\nStereo\nStereo\n" : null;
				case "power1":
				case "power0":
					foreach (Zone z in Outputs) z.Power = command == "power1";
					return _cm ? "" : string.Concat(Outputs.Select(z => z.Name + (z.Power ? "on" : "off") + "\r\n"));
			}
			string query = command.EndsWith("?") ? command.Substring(0, command.Length - 1) : null;
			Match m = ZONE_COMMAND.Match(query ?? command);
			Zone target;
			if (!m.Success || !Zones.TryGetValue(m.Groups[1].Value, out target)) return null;
			string word = m.Groups[2].Value, arg = m.Groups[3].Value;
			if (query != null) return Query(target, word);

			List<Zone> zones = target.Name.StartsWith("GRP") ? Outputs.Where(z => z.Group == int.Parse(target.Name.Substring(3))).Concat(new[] { target }).ToList() : new List<Zone> { target };
			string report;
			int value;
			switch (word)
			{
				case "on": case "off": zones.ForEach(z => z.Power = word == "on"); report = word; break;
				case "mute": case "unmute": zones.ForEach(z => z.Mute = word == "mute"); report = word; break;
				case "setvol": case "vol":
					if (!Level(word, arg, target.Volume, 0, 100, out value)) return null;
					zones.ForEach(z => z.Volume = value); report = "vol" + value; break;
				case "setbass": case "bass":
					if (!Level(word, arg, target.Bass, -10, 10, out value)) return null;
					zones.ForEach(z => z.Bass = value); report = "bass" + value; break;
				case "settreble": case "treble":
					if (!Level(word, arg, target.Treble, -10, 10, out value)) return null;
					zones.ForEach(z => z.Treble = value); report = "treble" + value; break;
				case "setlipsync":
					if (!Level(word, arg, 0, 0, 20, out value)) return null;
					zones.ForEach(z => z.Lipsync = value); report = "lipsync" + value; break;
				case "loudness":
					if (arg != "0" && arg != "1") return null;
					zones.ForEach(z => z.Loudness = arg == "1"); report = "loudness" + arg; break;
				case "eq":
					if (!Level(word, arg, 0, 1, 6, out value)) return null;
					zones.ForEach(z => z.Eq = value); report = "eq" + value; break;
				case "source":
					if (!Regex.IsMatch(arg, @"^(MX[1-8]|NX[1-8]|DX[ab1-4]|V[1-4]C[MS]([1-9]|1[0-6]))$")) return null;
					zones.ForEach(z => { z.Input = arg; z.Power = true; }); report = "source" + arg; break;
				case "incGRP":
					if (target.Name.StartsWith("GRP") || !Level(word, arg, 0, 0, 4, out value)) return null;
					target.Group = value; report = "grp" + value; break;
				default: return null;
			}
			return _cm ? "" : string.Concat(zones.Select(z => z.Name + report + "\r\n"));
		}

		// An absolute level "35", or a step "+"/"-" from the current one, within min..max.
		private static bool Level(string word, string arg, int current, int min, int max, out int value)
		{
			if (!word.StartsWith("set") && word != "eq" && word != "incGRP")
			{
				value = Math.Max(min, Math.Min(max, current + (arg == "+" ? 1 : arg == "-" ? -1 : 0)));
				return arg == "+" || arg == "-";
			}
			return int.TryParse(arg, out value) && value >= min && value <= max;
		}

		private string Query(Zone zone, string word)
		{
			switch (word)
			{
				case "mute": return (zone.Mute ? "1" : "0") + "\r\n";
				case "loudness": return (_cm ? zone.Name : "") + "loudness " + (zone.Loudness ? "on" : "off") + "\r\n";
				case "lipsync": return (_cm ? zone.Name : "") + "lipsync" + zone.Lipsync + "\r\n";
				default: return null;
			}
		}

		// The global lines, a blank line, a header row and a row a zone: NAME, NUMBER, POWER, INPUT,
		// VOLUME, BASS, TREBLE, EQ, GROUP, TEMP, SIG_SENSE (the EQ column counts from 0).
		private string SystemStat()
		{
			// The temperature, voltage and protection lines are fixed text here, whereas a real
			// amplifier reports its measured readings.
			var text = new StringBuilder("GLOBAL TEMP: 70 F & GOOD\r\nGLOBAL VOLTAGE: 24 & GOOD\r\nGLOBAL PROTECTION: Normal\r\n\r\n");
			text.Append("NAME, NUMBER, POWER, INPUT, VOLUME, BASS, TREBLE, EQ, GROUP, TEMP, SIG_SENSE\r\n");
			int number = 0;
			foreach (Zone z in Outputs)
			{
				string name = z.Name == "DXOa" ? "Digital Out A" : z.Name == "DXOb" ? "Digital Out B" : z.Name;
				// TEMP is always 70 and SIG_SENSE always 0 here, whereas a real amplifier reports
				// each zone's own measured values.
				text.Append(string.Join(", ", name, ++number, z.Power ? "on" : "off", z.Input, z.Volume, z.Bass, z.Treble, z.Eq - 1, z.Group, 70, 0) + "\r\n");
			}
			return text.ToString();
		}
	}

	public static class Program
	{
		public static int Main(string[] args)
		{
			int port;
			if (args.Length != 2 || !int.TryParse(args[1], out port))
			{
				Console.Error.WriteLine("usage: SwitcherDevice cm|director PORT");
				return 2;
			}
			var device = new Device(args[0], port);
			device.Start();
			Console.WriteLine(args[0] + " switcher listening on 127.0.0.1:" + device.Port);
			while (true)
			{
				Thread.Sleep(5000);
				lock (device.Zones)
					Console.WriteLine(string.Join(" | ", device.Outputs.Select(z =>
						string.Format("{0} {1} {2} vol{3} bass{4} treble{5}{6}", z.Name, z.Power ? "on" : "off", z.Input, z.Volume, z.Bass, z.Treble, z.Mute ? " muted" : ""))));
			}
		}
	}
}
