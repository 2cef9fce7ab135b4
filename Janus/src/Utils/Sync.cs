/*
 * Wraps a CCriticalSection with Lock and Unlock. Dispose releases the section once, while the
 * finalizer passes false and only marks the object disposed.
 */
using System;
using Crestron.SimplSharp;

namespace Janus.Utils
{
	public class Sync : IDisposable
	{
		private bool _disposed;
		private CCriticalSection _lock = new CCriticalSection();

		public void Lock()
		{
			_lock.Enter();
		}
		public void Unlock()
		{
			_lock.Leave();
		}
		~Sync()
		{
			this.Dispose(false);
		}
		protected virtual void Dispose(bool disposing)
		{
			if (!this._disposed)
			{
				if (disposing)
				{
					_lock.Dispose();
				}
				this._disposed = true;
			}
		}
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
