/*
 * Exercises the library's shared pieces through their public calls: the static debug logger driven
 * by console commands and captured through its custom logger, the persisted key-value store
 * written under a temporary app root, the asynchronous timer and level handler, the weighted
 * poller, the locking list and dictionary, and the XML, address, maths and range helpers. Debug
 * settings and the store's root are process-wide, so those fixtures set them in their constructors
 * and put them back or delete them in Dispose. Timing checks use Wait.Until or fixed sleeps with
 * slack around the intervals set on each object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Janus.Components;
using Janus.Persist;
using Janus.Poller;
using Janus.ThreadSafe;
using Janus.Timer;
using Janus.Utils;
using Xunit;
using JDebug = Janus.Debug.Debug;

namespace Janus.Tests
{
	/// <summary>
	/// xUnit builds a new instance for each test, so the constructor and Dispose wrap every test:
	/// capture is turned on first and all touched settings are turned back afterwards.
	/// </summary>
	public class DebugTests : IDisposable
	{
		/// <summary>
		/// Locked on every access because the logger callback and the test can reach it from
		/// different threads.
		/// </summary>
		private readonly List<string> _out = new List<string>();

		public DebugTests()
		{
			JDebug.DBG.CustomLogger = line => { lock (_out) _out.Add(line); };
		}

		public void Dispose()
		{
			// JDebug.DBG is static, so print, level, subsystem filter, rolling trace and subsystem
			// display are reset to off, 0 and all subsystems; without this a later test would
			// inherit them.
			foreach (string command in new[] { "print off", "level 0", "subsystems *", "rolling off", "showsubsystem off" })
				JDebug.ConsoleCommand(("debug " + command).Split(' '));
			JDebug.DBG.CustomLogger = null;
		}

		private string[] Run(string command)
		{
			// Clearing first means the returned lines are only what this one command printed.
			lock (_out) _out.Clear();
			JDebug.ConsoleCommand(command.Split(' '));
			lock (_out) return _out.ToArray();
		}

		/// <summary>
		/// Matches a substring because a logged line carries a level letter and other prefixes
		/// before the message, as the checks below show.
		/// </summary>
		private bool Printed(string text) { lock (_out) return _out.Any(line => line.Contains(text)); }

		[Fact]
		public void PrintsByLevelAndSubsystem()
		{
			// The banner printed on "print on" carries the same version that
			// MathsAndRangesAndVersion checks.
			Assert.Contains("C# Software Version: 4.0.0", Run("debug print on"));
			Run("debug level 1");
			var a = new JDebug("Janus.Tests.A");
			var b = new JDebug("Janus.Tests.B");
			a.w("a warning");
			a.i("an info");
			// At level 1 a warning prints and an info does not.
			Assert.True(Printed("W a warning"));
			Assert.False(Printed("an info"));

			// ":3" raises A to level 3, enough for a.d, while a leading "-" silences B even for
			// errors.
			Run("debug subsystems Janus.Tests.A:3,-Janus.Tests.B");
			a.d("a debug line");
			b.e("b error");
			Assert.True(Printed("D a debug line"));
			Assert.False(Printed("b error"));

			Run("debug showsubsystem on");
			a.e("shown");
			// With showsubsystem on, each line begins with its subsystem name, then "!" and the
			// level letter.
			Assert.True(Printed("Janus.Tests.A!E shown"));
			Assert.Contains("Debug level: 1", Run("debug status"));
			// 9 is outside 0–4, so the command answers with its usage text.
			Assert.Contains("debug level <0-4>", Run("debug level 9"));
		}

		[Fact]
		public void KeepsARollingTraceWhenNotPrinting()
		{
			// With rolling on and print off, lines go to the rolling trace instead of the logger,
			// and "rolling print" replays them.
			Run("debug rolling on");
			new JDebug("Janus.Tests.R").e("traced only");
			Assert.False(Printed("traced only"));
			Assert.Contains(Run("debug rolling print"), line => line.EndsWith("E traced only"));
			Run("debug rolling off");
			Assert.Empty(Run("debug rolling print"));
		}

		[Fact]
		public void RollingTraceWrapsItsBlocksAndPrintsOldestFirst()
		{
			// The block count is passed through the subsystems command before rolling is turned
			// on, then the filter is put back to all subsystems.
			Run("debug subsystems *,rolling_trace_blocks=3");
			Run("debug rolling on");
			Run("debug subsystems *");                                           // the trace keeps its 3 blocks
			var r = new JDebug("Janus.Tests.R");
			for (int i = 0; i < 3500; i++) r.e("rt " + i);
			// Takes the number after the last space of each traced line, e.g. "E rt 3499" gives
			// 3499.
			int[] printed = Run("debug rolling print").Where(line => line.Contains(" rt ")).Select(line => int.Parse(line.Substring(line.LastIndexOf(' ') + 1))).ToArray();
			// A wrapped trace must keep a contiguous tail: if n lines survive they are exactly
			// 3500−n to 3499 in order, so the oldest print first and nothing inside the tail is
			// lost.
			Assert.Equal(Enumerable.Range(3500 - printed.Length, printed.Length), printed);
		}

		[Fact]
		public void ReportsExceptionsRetriesAndHelp()
		{
			JDebug.LogException(new InvalidOperationException("kept for later"));
			Assert.Contains(Run("debug exceptions"), line => line.Contains("kept for later"));
			JDebug.MsgRetried();
			// Only the label is checked, since the retry counter is process-wide and other tests
			// also raise it.
			Assert.Contains(Run("debug retries"), line => line.StartsWith("Retry Count: "));
			// An unknown subcommand answers with the help text.
			Assert.Contains("Debug commands:", Run("debug whatever"));
		}
	}

	/// <summary>
	/// Each test gets its own temporary root with user/JanusPersist made under it and
	/// CRESTRON_APP_ROOT pointed there; Dispose deletes the whole tree.
	/// </summary>
	public class DataStoreTests : IDisposable
	{
		private readonly string _root = Path.Combine(Path.GetTempPath(), "janus-" + Guid.NewGuid());

		public DataStoreTests()
		{
			Directory.CreateDirectory(Path.Combine(_root, "user", "JanusPersist"));
			Environment.SetEnvironmentVariable("CRESTRON_APP_ROOT", _root);
		}

		public void Dispose() { Directory.Delete(_root, true); }

		[Fact]
		public void WritesAfterItsDelayAndReadsBack()
		{
			var written = new List<string>();
			// The change event is static, so the handler is removed in finally even when an
			// assertion throws; it locks because the event arrives after a delay, while the test
			// reads the list.
			DataStore.DataStoreChangedEventHandler changed = path => { lock (written) written.Add(path); };
			DataStore.onDataStoreChanged += changed;
			try
			{
				var store = new DataStore("Values");
				store.SetBool("b", true);
				store.SetInt("i", -7);
				store.SetUInt("u", 7);
				store.SetLong("l", long.MinValue);
				store.SetULong("ul", ulong.MaxValue);
				store.SetDouble("d", 2.5);
				store.SetString("s", "text");
				Assert.Empty(written);                                          // not before its delay
				// All seven sets are awaited as a single change event, so the writes within the
				// delay are gathered into one.
				Wait.Until(() => { lock (written) return written.Count == 1; });
				Assert.True(store.LastUpdated() > 0);

				var again = new DataStore("Values");
				bool b; int i; uint u; long l; ulong ul; double d; string s;
				// The non-short-circuit & calls every getter, so all seven out variables are
				// definitely assigned before the tuple below reads them; with && the compiler
				// would treat the later ones as unassigned.
				Assert.True(again.GetBool("b", out b) & again.GetInt("i", out i) & again.GetUInt("u", out u) & again.GetLong("l", out l)
					& again.GetULong("ul", out ul) & again.GetDouble("d", out d) & again.GetString("s", out s));
				Assert.Equal((true, -7, 7u, long.MinValue, ulong.MaxValue, 2.5, "text"), (b, i, u, l, ul, d, s));
				Assert.False(again.GetInt("s", out i));                          // not an int
				Assert.False(again.GetString("missing", out s));
				Assert.False(new DataStore("Other").GetString("s", out s));     // another store
			}
			finally
			{
				DataStore.onDataStoreChanged -= changed;
			}
		}

		[Fact]
		public void DeletesEnumeratesAndReplacesItsFile()
		{
			var store = new DataStore("Edit");
			store.SetString("a", "1");
			store.SetString("b", "2");
			// Enumeration yields the keys, including the store's own LastUpdated; ordinal sorting
			// fixes the order for the comparison.
			Assert.Equal(new[] { "LastUpdated", "a", "b" }, store.OrderBy(k => k, StringComparer.Ordinal));
			Assert.True(store.DeleteValue("a"));
			Assert.False(store.DeleteValue("a"));
			store.Dispose();                                                    // writes what is pending

			var copy = new DataStore("Edit");
			Assert.Equal(new[] { "LastUpdated", "b" }, copy.OrderBy(k => k, StringComparer.Ordinal));
			byte[] file = copy.GetFile();
			// The check relies on GetFile returning the JSON text with "key": "value" pairs.
			Assert.Contains("\"b\": \"2\"", System.Text.Encoding.UTF8.GetString(file));

			string replaced = null;
			DataStore.DataStoreChangedEventHandler onReplaced = path => replaced = path;
			DataStore.onDataStoreReplaced += onReplaced;
			// ReplaceFile takes raw JSON bytes and raises onDataStoreReplaced with the file path,
			// which is the store name followed by janus_persist.json; a new store of that name
			// then reads the replacing content.
			Assert.True(copy.ReplaceFile(System.Text.Encoding.UTF8.GetBytes("{\"c\": \"3\"}")));
			DataStore.onDataStoreReplaced -= onReplaced;
			Assert.EndsWith("Editjanus_persist.json", replaced);
			string c;
			Assert.True(new DataStore("Edit").GetString("c", out c));

			// DeleteAll returns true when it removes entries and false on an already empty store,
			// which then enumerates nothing, not even LastUpdated.
			Assert.True(copy.DeleteAll());
			Assert.Empty(copy);
			Assert.False(copy.DeleteAll());
		}

		[Fact]
		public void AnEnumerationLeavesTheStoreFreeForItsWriter()
		{
			var store = new DataStore("Enumerated");
			store.SetString("a", "1");
			// Count() enumerates the store through LINQ: two entries, LastUpdated and a.
			Assert.Equal(2, store.Count());
			var written = new ManualResetEventSlim();
			DataStore.DataStoreChangedEventHandler changed = path => written.Set();
			DataStore.onDataStoreChanged += changed;
			store.SetString("b", "2");
			// The delayed write must still happen after that enumeration, so enumerating must not
			// leave the store locked; the 5 second bound makes a stuck writer fail the test
			// instead of hanging it.
			bool done = written.Wait(5000);
			DataStore.onDataStoreChanged -= changed;
			Assert.True(done);
		}
	}

	public class TimerAndLevelTests
	{
		[Fact]
		public void AsyncTimerFiresOnceRepeatsStopsAndResets()
		{
			int fired = 0;
			var timer = new AsyncTimer("t") { Callback = t => Interlocked.Increment(ref fired) };
			// Start(50) fires once: 150 ms after the callback there is no second call and Running
			// is false.
			timer.Start(50);
			Assert.True(timer.Running);
			Wait.Until(() => fired == 1);
			Thread.Sleep(150);
			Assert.Equal(1, fired);
			Assert.False(timer.Running);

			// With a repeat the timer keeps firing and stays Running until Stop; after Stop the
			// count holds for 100 ms.
			timer.CreateTimerWithRepeat(20, 20);
			Wait.Until(() => fired >= 4);
			Assert.True(timer.Running);
			timer.Stop();
			int stopped = fired;
			Thread.Sleep(100);
			Assert.Equal(stopped, fired);

			timer.Start(600);                                                   // restarted before it fires: only the last counts
			Thread.Sleep(300);
			timer.Start(600);
			// 700 ms after the first Start, past its 600 ms, nothing has fired, so the second
			// Start replaced it; the single call then comes near 900 ms.
			Thread.Sleep(400);
			Assert.Equal(stopped, fired);
			Wait.Until(() => fired == stopped + 1);
			timer.Dispose();
		}

		[Fact]
		public void LevelHandlerThrottlesFeedbackStepsRampsAndScales()
		{
			var output = new List<float>();
			var feedback = new List<float>();
			// Range 0–20, feedback held for 200 ms after a change, steps of 2 and a ramp rate of
			// 20.
			var level = new LevelHandler(0, 20) { LevelUpdateThrottleTime = 200, Step = 2, RampRate = 20 };
			level.onOutputLevelChange = v => { lock (output) output.Add(v); };
			level.onFeedbackLevelChange = v => { lock (feedback) feedback.Add(v); };

			level.Level = 10;
			level.UpdateLevelToActualValue(8);                                   // in the throttle window: held
			Assert.Equal(new float[] { 10 }, feedback);
			Assert.Equal(10, level.Level);
			// Once the throttle window ends, the held actual value 8 arrives as the second
			// feedback and becomes Level.
			Wait.Until(() => { lock (feedback) return feedback.Count == 2; });
			Assert.Equal(8, feedback[1]);
			Assert.Equal(8, level.Level);

			// From 8, one step of 2 gives 10.
			level.StepUp();
			Assert.Equal(10, output.Last());
			level.Level = 50;                                                   // clamped to the range
			Assert.Equal(20, output.Last());
			// 25 percent of 0–20 is 5; the full analog value 65535 maps to the top, 20.
			level.SetPercentLevel = 25;
			Assert.Equal(5, output.Last());
			level.SetAnalogLevel = 65535;
			Assert.Equal(20, output.Last());
			// 5 of 20 is 25 percent, and 5/20 × 65535 = 16383.75, which is reported as 16383.
			level.ForceLevel = 5;
			Assert.Equal((25, 16383), (level.PercentLevel, level.AnalogLevel));

			level.RampUp();
			// Ramping up runs to the top of the range; ramping down is stopped once the output has
			// fallen to 14 or below.
			Wait.Until(() => { lock (output) return output.Last() == 20; });
			level.StopRamp();
			level.RampDown();
			Wait.Until(() => { lock (output) return output.Last() <= 14; });
			level.StopRamp();
			int count;
			lock (output) count = output.Count;
			// After StopRamp no further output arrives within 100 ms.
			Thread.Sleep(100);
			lock (output) Assert.Equal(count, output.Count);
			level.Dispose();
		}
	}

	public class PollerTests
	{
		private static string Next(Poller.Poller poller)
		{
			PollMessageItem item = poller.GetNextPollMessage();
			return item == null ? null : item.Tag;
		}

		[Fact]
		public void WeighsHighAgainstLowAndRetiresSingles()
		{
			var poller = new Poller.Poller(2, 1);
			poller.Add(new Janus.MessageHandler.MessageItem("h1"), "H1", Poller.Poller.PRIORITY_HIGH, Poller.Poller.POLL_REPEAT);
			poller.Add(new Janus.MessageHandler.MessageItem("h2"), "H2", Poller.Poller.PRIORITY_HIGH, Poller.Poller.POLL_REPEAT);
			poller.Add(new Janus.MessageHandler.MessageItem("l1"), "L1", Poller.Poller.PRIORITY_LOW, Poller.Poller.POLL_REPEAT);
			poller.Add(new Janus.MessageHandler.MessageItem("s"), "S", Poller.Poller.PRIORITY_LOW, Poller.Poller.POLL_SINGLE);
			poller.Add(new Janus.MessageHandler.MessageItem("d"), "D", Poller.Poller.PRIORITY_HIGH, Poller.Poller.POLL_DISABLE);
			// The disabled item still counts: three high (H1, H2, D) and two low (L1, S).
			Assert.Equal((5, 3, 2), (poller.Count, poller.HighPriorityQueueCount(), poller.LowPriorityQueueCount()));

			var order = Enumerable.Range(0, 12).Select(i => Next(poller)).ToList();
			// One high before each low until a whole cycle is done, then the standard weighting of two;
			// the disabled item is skipped and the single one is polled once
			Assert.Equal(new[] { "H1", "L1", "H2", "S", "H1", "H2", "L1", "H1", "H2", "L1", "H1", "H2" }, order);
			// The flag reads true once after a full cycle, then false until another one completes.
			Assert.True(poller.PollCycleComplete());
			Assert.False(poller.PollCycleComplete());

			// A known tag's mode changes and returns true; an unknown tag returns false. Once
			// repeating, D joins the high rotation within six polls.
			Assert.True(poller.ChangeMessageRepeatMode("D", Poller.Poller.POLL_REPEAT));
			Assert.False(poller.ChangeMessageRepeatMode("nothing", Poller.Poller.POLL_REPEAT));
			Assert.Contains("D", Enumerable.Range(0, 6).Select(i => Next(poller)));
			poller.Remove("D");
			poller.Remove("L1");
			Assert.DoesNotContain("D", Enumerable.Range(0, 6).Select(i => Next(poller)));
			poller.Clear();
			Assert.Null(Next(poller));

			foreach (string tag in new[] { "H1", "H2", "H3" })
				poller.Add(new Janus.MessageHandler.MessageItem(tag), tag, Poller.Poller.PRIORITY_HIGH, Poller.Poller.POLL_REPEAT);
			Assert.Equal(("H1", "H2"), (Next(poller), Next(poller)));
			poller.Add(new Janus.MessageHandler.MessageItem("h1"), "H1", Poller.Poller.PRIORITY_HIGH, Poller.Poller.POLL_REPEAT);  // replaced and moved last
			// H1 and H2 were polled, so H3 comes next; the re-added H1 now follows H3, giving H3,
			// H1, then H2.
			Assert.Equal(("H3", "H1", "H2"), (Next(poller), Next(poller), Next(poller)));
		}

		[Fact]
		public void PollsAllHighAgainAfterItsSinglesAreRetired()
		{
			var poller = new Poller.Poller(10, 1, true);
			poller.Add(new Janus.MessageHandler.MessageItem("s"), "S", Poller.Poller.PRIORITY_HIGH, Poller.Poller.POLL_SINGLE);
			Assert.Equal("S", poller.GetNextPollMessages().Single().Tag);
			poller.Add(new Janus.MessageHandler.MessageItem("h"), "H", Poller.Poller.PRIORITY_HIGH, Poller.Poller.POLL_REPEAT);
			// Run on another thread with a 2 second bound, so a poll that blocks once the single
			// item has been retired fails the test instead of hanging it.
			var poll = Task.Run(() => poller.GetNextPollMessages());
			Assert.True(poll.Wait(2000));
			Assert.Equal("H", poll.Result.Single().Tag);
		}
	}

	public class ThreadSafeTests
	{
		// Runs the change on another thread and tells whether it finished while this thread holds the lock.
		private static bool ChangesWhileHeld(Action change, out Task task)
		{
			task = Task.Run(change);
			return task.Wait(200);
		}

		[Fact]
		public void TSListWaitsForItsLockAndEnumerators()
		{
			var list = new TSList<int> { 1, 2, 3 };
			Task task;
			// Acquire holds the list's lock until disposed: an Add from another thread does not
			// finish within 200 ms while it is held, and completes after release.
			using (list.Acquire())
				Assert.False(ChangesWhileHeld(() => list.Add(4), out task));
			Assert.True(task.Wait(2000));
			// An open enumerator also holds the lock: RemoveAt waits while iteration goes on, and
			// completes once the enumerator is disposed, leaving 2, 3, 4.
			using (var e = ((IEnumerable<int>)list).GetEnumerator())          // through the interface too
			{
				e.MoveNext();
				Assert.False(ChangesWhileHeld(() => list.RemoveAt(0), out task));
				Assert.True(e.MoveNext());
			}
			Assert.True(task.Wait(2000));
			Assert.Equal(new[] { 2, 3, 4 }, list.ToArray());
		}

		[Fact]
		public void TSDictionaryWaitsForItsLockAndEnumerators()
		{
			var dict = new TSDictionary<string, int> { { "a", 1 } };
			Task task;
			using (dict.Acquire())
				Assert.False(ChangesWhileHeld(() => dict["b"] = 2, out task));
			Assert.True(task.Wait(2000));
			// Keys is disposable and holds the lock while it is enumerated, so each Remove started
			// in the loop waits until the using block ends.
			using (var keys = dict.Keys)
			{
				foreach (string key in keys)
					Assert.False(ChangesWhileHeld(() => dict.Remove("a"), out task));
			}
			// task is the last Remove started; after it completes, "a" is gone and only "b"
			// remains.
			Assert.True(task.Wait(2000));
			Assert.Equal(new[] { "b" }, dict.Keys.ToArray());
			Assert.Equal(1, dict.Values.Count);
			Assert.True(Task.Run(() => dict["c"] = 3).Wait(2000));              // the collections above hold no lock
		}
	}

	public class UtilsTests
	{
		[Fact]
		public void XmlElementsInADefaultNamespace()
		{
			// The items sit in the urn:x default namespace, yet plain local names find them.
			var root = Janus.Xml.Element.Parse("<root xmlns=\"urn:x\"><item>1</item><item>2</item></root>");
			Assert.Equal(new[] { "1", "2" }, root.GetElementList("item").Select(e => e.GetValueAsString()));
			// GetElement on a missing name still returns an element whose list is empty, so the
			// chained call does not throw.
			Assert.Empty(root.GetElement("missing").GetElementList("item"));
			root.SetAttribute("a", "1");
			root.SetAttribute("a", "2");
			Assert.Equal("2", root.GetAttribute("a"));
		}

		/// <summary>
		/// A part above 255, only three parts, or null are each invalid.
		/// </summary>
		[Theory]
		[InlineData("192.168.0.1", true)]
		[InlineData("256.1.1.1", false)]
		[InlineData("1.2.3", false)]
		[InlineData(null, false)]
		public void ValidatesIPv4Addresses(string address, bool valid) { Assert.Equal(valid, IP.validateIPv4Address(address)); }

		[Fact]
		public void MacAddressesNetMasksAndSubnets()
		{
			// Colons, hyphens or no separator between octets are all accepted as long as there are
			// six; five are rejected.
			Assert.True(IP.validateMacAddress("00:1a-2B3c:4d:5e"));
			Assert.False(IP.validateMacAddress("00:1a:2b:3c:4d"));
			// Dotted groups become colon-separated upper-case octets; text that is not a MAC comes
			// back unchanged.
			Assert.Equal("00:1A:2B:3C:4D:5E", IP.normaliseMacAddress("001a.2b3c.4d5e"));
			Assert.Equal("xyz", IP.normaliseMacAddress("xyz"));
			Assert.True(IP.validateNetMask("255.255.254.0"));
			Assert.False(IP.validateNetMask("255.0.255.0"));
			Assert.False(IP.validateNetMask("255.255.253.0"));
			Assert.Equal(("255.255.255.0", "255.255.0.0", "255.0.0.0", null), (IP.defaultSubnet("192.1.1.1"), IP.defaultSubnet("128.1.1.1"), IP.defaultSubnet("10.1.1.1"), IP.defaultSubnet("x")));
		}

		[Fact]
		public void MathsAndRangesAndVersion()
		{
			// 5 in 0–10 scaled to 0–100 is 50; 100 °C is 212 °F, and the reverse conversion gives
			// 100 back.
			Assert.Equal(50f, Maths.Scale(5, 0, 10, 0, 100));
			Assert.Equal(212.0, Maths.CelsiusToFahrenheit(100));
			Assert.Equal(100.0, Maths.FahrenheitToCelsius(212));
			// Comma lists of numbers and low-high spans expand inclusively, so 3-5 gives 3, 4, 5;
			// a span written high-low or an empty string yields nothing.
			Assert.Equal(new[] { 1, 3, 4, 5, 9 }, StringHelpers.RangeToList("1,3-5,9"));
			Assert.Equal(new[] { 3, 4, 5 }, StringHelpers.RangeToList("3-5"));
			Assert.Equal(new[] { 7 }, StringHelpers.RangeToList("7"));
			Assert.Empty(StringHelpers.RangeToList("5-3"));
			Assert.Empty(StringHelpers.RangeToList(""));
			Assert.Equal("4.0.0", Janus.ProjectInfo.ProjectInfo.ProgInfo.version);
		}
	}
}
