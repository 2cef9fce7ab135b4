/*
 * Pairs an exception with the local time it was recorded and prints both as "time: exception".
 */
using System;

namespace Janus.Debug
{
		public struct ExceptionLogEntry
		{
			private DateTime Ts;
			private Exception Ex;

			public ExceptionLogEntry( Exception ex )
			{
				Ex = ex;
				Ts = DateTime.Now;
			}

			public override string ToString()
			{
				return string.Format("{0}: {1}", Ts, Ex);
			}

		}
}
