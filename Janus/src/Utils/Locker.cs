/*
 * Turns a Sync lock into a using-block guard: Acquire locks and returns itself, and Dispose
 * unlocks.
 */
using System;
namespace Janus.Utils
{
	public class Locker : IDisposable
	{
		private Sync _sync = new Sync();

		public Locker()
		{
			
		}

		public IDisposable Acquire()
		{
			this._sync.Lock();
			return this;
		}

		public void Dispose()
		{
			this._sync.Unlock();
		}
	}
}
