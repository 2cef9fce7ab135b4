using Janus.Debug;
using Crestron.SimplSharp;
using Janus.Utils;
using System;

namespace Janus.Timer
{
	/// <summary>
	/// Manages a CTimer with thread safety and ease of use
	/// </summary>
	public class AsyncTimer : IDisposable
	{
        private readonly Debug.Debug DBG;
		private delegate void DebugCall(string msg);
		
		private bool _disposed;
		private int _startDelay;
		private int _repeat;
		private bool _running;
		private CTimer _timer;
		private Sync _timerLock = new Sync();
		
		public int StartDelay => _startDelay;

		public int Repeat => _repeat;

		public TimerCallback Callback { get; set; }

		public string Name { get; set; }

		public bool Running => _running;

		public AsyncTimer() : this(null) { }

		public AsyncTimer(string name)
		{
			DBG = new Debug.Debug(this, true);
			Name = name;
		}

		~AsyncTimer()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{//dispose only when direct call; manage managed resources
					if (_timer != null)
					{
						_timer.Dispose();
						_timer = null;
					}
				}

				_disposed = true;
			}
		}

		/// <summary>
		/// Starts or resets a CTimer with the specific number of milliseconds 
		/// Name     will be used for debugging purposes to distinguish between other timers that are present
		/// Callback is what will be called when the specified timeout is reached
		/// </summary>
		/// <param name="time">Time to wait until Callback is called </param>
		public void Start(int time)
		{
			CreateTimer(time);
		}

		/// <summary>
		/// Starts or resets a CTimer with the specific number of milliseconds 
		/// repeat will call the specified callback after that many milliseconds
		/// Name     will be used for debugging purposes to distinguish between other timers that are present
		/// Callback is what will be called when the specified timeout is reached
		/// </summary>
		/// <param name="time">Time to wait until Callback is called </param>
		/// <param name="repeat">Time to wait until repeating Callback, will cause CTimer to restart after Callback is invoked</param>
		public void CreateTimerWithRepeat(int time, int repeat)
		{
			TimerCreation(time, repeat);
		}

		/// <summary>
		/// Starts or resets a CTimer with the specific number of milliseconds 
		/// Name     will be used for debugging purposes to distinguish between other timers that are present
		/// Callback is what will be called when the specified timeout is reached
		/// </summary>
		/// <param name="time">Time to wait until Callback is called</param>
		public void CreateTimer(int time)
		{
			TimerCreation(time, 0);
		}

		/// <summary>
		/// Stops the underlying CTimer
		/// </summary>
		public void Stop()
		{
			_myDebug(DBG.v, $"{Name ?? ""}: Locking to stop timer");
			_running = false;
			try
			{
				_timerLock.Lock();
				_myDebug(DBG.d, $"{Name ?? ""}: Stopping timer");
				if (_timer != null)
				{
					_timer.Stop();
				}
			}
			finally
			{
				_timerLock.Unlock();
				_myDebug(DBG.v, $"{Name ?? ""}: Unlocked timer for stop");
			}
		}

		/// <summary>
		/// Delegate for the CTimer on Timeout
		/// </summary>
		/// <param name="state">Not used</param>
		private void TimerCallback(object state)
		{
			_running = _running && _repeat > 0; // a repeating timer runs on until stopped
			if (Callback != null)
			{
				_myDebug(DBG.v, $"{Name ?? ""}: Calling timer callback ");
				try
				{
					Callback(this);
				}
				catch (Exception e) {
					Janus.Debug.Debug.LogException(e);
					_myDebug(DBG.d, $"{Name ?? ""}: Callback threw exception: {e}");
				}

			}
			else
			{
				_myDebug(DBG.v, $"{Name ?? ""}: null callback - ending timer");
				Stop();
			}
		}

		/// <summary>
		/// Creates or resets the underlying CTimer
		/// </summary>
		/// <param name="time"> Time to wait until calling the callback function</param>
		/// <param name="repeat">Repeat value to call the callback function</param>
		private void TimerCreation(int time, int repeat)
		{
			if (Callback == null)
			{
				_myDebug(DBG.e, $"{Name ?? ""}: Callback is null. Can not start a timer with a null value in Callback.");
				return;
			}

			_startDelay = time;
			_repeat = repeat;
			if (_repeat == 0)
			{
				_myDebug(DBG.v, $"{Name ?? ""}: Locking to create timer with delay of: {time}ms");
				try
				{
					_timerLock.Lock();
					//run once
					if (_timer == null)
					{
						_myDebug(DBG.d, $"{Name ?? ""}: Creating timer with delay of: {time}ms");
						_timer = new CTimer(this.TimerCallback, time);
					}
					else
					{
						_myDebug(DBG.d, $"{Name ?? ""}: Resetting timer to delay of: {time}ms");
						_timer.Reset(time);
					}
					_running = true;
				}
				finally
				{
					_timerLock.Unlock();
					_myDebug(DBG.v, $"{Name ?? ""}: Unlocked timer for create");
				}
			}
			else
			{
				_myDebug(DBG.d, $"{Name ?? ""}: Locking to create timer with delay of: {time}ms and repeating every {repeat}ms");
				try
				{
					_timerLock.Lock();
					_running = true;
					//run until stopped
					if (_timer == null)
					{
						_myDebug(DBG.d, $"{Name ?? ""}: Creating timer with delay of: {time}ms and repeating every {repeat}ms");
						_timer = new CTimer(this.TimerCallback, null, time, repeat);
					}
					else
					{
						_myDebug(DBG.d, $"{Name ?? ""}: Resetting timer to delay of: {time}ms and repeating every {repeat}ms");
						_timer.Reset(time, repeat);
					}
				}
				finally
				{
					_timerLock.Unlock();
					_myDebug(DBG.v, $"{Name ?? ""}: Unlocked timer for create");
				}
			}
			return;
		}

		private void _myDebug(DebugCall debugCall, string msg)
		{
			debugCall(msg);
		}

    }
}
