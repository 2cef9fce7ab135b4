// Stand-in for Crestron's SIMPL# SDK (Crestron.SimplSharp): the processor's console, timers,
// locks, strings and environment, done here with .NET's own.
using System;
using System.Threading;

namespace Crestron.SimplSharp
{
	public class SimplSharpString
	{
		private readonly string _value;

		public SimplSharpString(string value) { _value = value ?? ""; }

		public static implicit operator SimplSharpString(string value) { return new SimplSharpString(value); }
		public static implicit operator string(SimplSharpString value) { return value == null ? null : value._value; }

		public override string ToString() { return _value; }
	}

	public static class CrestronConsole
	{
		public static void PrintLine(string message) { Console.WriteLine(message); }
	}

	public delegate void CTimerCallbackFunction(object userSpecific);

	/// <summary>A timer that calls back once after dueTime, then every repeatPeriod ms when one is given.</summary>
	public class CTimer : IDisposable
	{
		private readonly Timer _timer;

		public CTimer(CTimerCallbackFunction callback, long dueTime) : this(callback, null, dueTime, Timeout.Infinite) { }

		public CTimer(CTimerCallbackFunction callback, object userSpecific, long dueTime, long repeatPeriod)
		{
			_timer = new Timer(state => callback(state), userSpecific, dueTime, repeatPeriod);
		}

		public void Reset(long dueTime) { Reset(dueTime, Timeout.Infinite); }
		public void Reset(long dueTime, long repeatPeriod) { _timer.Change(dueTime, repeatPeriod); }
		public void Stop() { _timer.Change(Timeout.Infinite, Timeout.Infinite); }
		public void Dispose() { _timer.Dispose(); }
	}

	/// <summary>A re-entrant lock.</summary>
	public class CCriticalSection : IDisposable
	{
		private readonly object _lock = new object();

		public void Enter() { Monitor.Enter(_lock); }
		public void Leave() { Monitor.Exit(_lock); }
		public void Dispose() { }
	}

	public enum eDevicePlatform { Appliance, Server }

	public static class CrestronEnvironment
	{
		/// <summary>This machine runs programs as a server does: files live under the application root directory.</summary>
		public static eDevicePlatform DevicePlatform { get { return eDevicePlatform.Server; } }
	}
}

namespace Crestron.SimplSharp.CrestronIO
{
	// File, Path and the streams come from .NET's System.IO (a global using of the Janus project).
	public static class Directory
	{
		/// <summary>The setting CRESTRON_APP_ROOT, or the current directory when it is not set.</summary>
		public static string GetApplicationRootDirectory()
		{
			string root = Environment.GetEnvironmentVariable("CRESTRON_APP_ROOT");
			return string.IsNullOrEmpty(root) ? System.IO.Directory.GetCurrentDirectory() : root;
		}
	}
}

namespace Crestron.SimplSharp.CrestronXmlLinq
{
	// XElement and its kin come from .NET's System.Xml.Linq (a global using of the Janus project);
	// this type only gives the namespace a place in the assembly.
	internal static class XmlLinq { }
}

namespace Crestron.SimplSharp.Cryptography
{
	public class MD5
	{
		private readonly System.Security.Cryptography.MD5 _md5 = System.Security.Cryptography.MD5.Create();

		public static MD5 Create() { return new MD5(); }
		public byte[] ComputeHash(byte[] data) { return _md5.ComputeHash(data); }
	}

	public class RNGCryptoServiceProvider
	{
		public void GetBytes(byte[] data) { System.Security.Cryptography.RandomNumberGenerator.Fill(data); }
	}
}
