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
