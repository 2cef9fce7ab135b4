using System;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Janus.Tests
{
	internal static class Wait
	{
		/// <summary>Waits up to the timeout for the condition, and fails the test when it never holds.</summary>
		public static void Until(Func<bool> condition, int timeoutMs = 10000)
		{
			for (int waited = 0; !condition(); waited += 50)
			{
				Assert.True(waited < timeoutMs, "condition not met in " + timeoutMs + " ms");
				Thread.Sleep(50);
			}
		}
	}
}

namespace Janus.Tests
{
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Reflection;
	using global::Crestron.SimplSharp;
	using Janus.Crestron.AudioControl.DirectorAndCM;

	/// <summary>Records the last value that each feedback delegate of a switcher gave, by delegate and zone.</summary>
	internal class Feedback
	{
		private readonly ConcurrentDictionary<string, string> _last = new ConcurrentDictionary<string, string>();

		public Feedback(object switcher)
		{
			foreach (PropertyInfo p in switcher.GetType().GetProperties())
			{
				string name = p.Name.Replace("Delegate", "");
				if (p.PropertyType == typeof(OutputFeedbackDelegate))
					p.SetValue(switcher, new OutputFeedbackDelegate((zone, value) => _last[name + zone] = value.ToString()));
				else if (p.PropertyType == typeof(DeviceFeedbackDelegate))
					p.SetValue(switcher, new DeviceFeedbackDelegate(value => _last[name] = value.ToString()));
				else if (p.PropertyType == typeof(DeviceStringFeedbackDelegate) && name != "SerialTx")
					p.SetValue(switcher, new DeviceStringFeedbackDelegate(value => _last[name] = value.ToString()));
			}
		}

		public string this[string name] { get { string value; return _last.TryGetValue(name, out value) ? value : null; } }

		/// <summary>Waits until each "Name[zone]" has its value.</summary>
		public void WaitFor(params (string name, object value)[] expected)
		{
			Wait.Until(() => Array.TrueForAll(expected, e => this[e.name] == e.value.ToString()));
		}
	}

	/// <summary>The program's side of a serial link: hands each line sent to the device, and its reply back in order.</summary>
	internal class SerialLink
	{
		private readonly BlockingCollection<string> _sent = new BlockingCollection<string>();

		public SerialLink(SwitcherDevice.Device device, Action<string> toSwitcher)
		{
			new System.Threading.Thread(() => {
				foreach (string text in _sent.GetConsumingEnumerable())
					foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
						toSwitcher(device.Handle(line));
			}) { IsBackground = true }.Start();
		}

		public void Send(SimplSharpString text) { _sent.Add(text.ToString()); }
	}
}
