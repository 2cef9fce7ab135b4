/*
 * Keeps a level between MinLevel and MaxLevel. Each requested change goes out through
 * onOutputLevelChange and is echoed to onFeedbackLevelChange, then reconciled with values reported
 * back through UpdateLevelToActualValue. When FeedbackExpected is set, a change opens a throttle
 * window on levelUpdateTimer. During that window Level reads the requested value and reports are
 * held; when the timer ends, the last held report becomes the level and is announced. Steps and
 * ramps both go through the Level setter, the ramp by a repeating timer that adds _rampDirection
 * on each tick.
 */
using System;
using Janus.Comms;
using Janus.Debug;
using Janus.Timer;
using Janus.Utils;

namespace Janus.Components
{
	public class LevelHandler : IDisposable
	{
		protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(LevelHandler).FullName);
		private bool _disposed;
		/// <summary>
		/// True from a throttled Level set until _onlevelUpdateTimer clears it.
		/// </summary>
		private bool UpdateTimeRunning = false;
		private float _level;
		private float _levelTemp;
		/// <summary>
		/// Last value reported during the throttle window; null when none arrived, so the window's
		/// end keeps _level as it was.
		/// </summary>
		private float? _holdingLevel = null;
		private Locker _holdingLock = new Locker(); // feedback and the throttle timer's end come on different threads
		private float _rampDirection;
		private AsyncTimer levelUpdateTimer;
		private AsyncTimer levelRampTimer;
		public int LevelUpdateThrottleTime = 2000;
		public float MinLevel = default(float);
		public int Step = 1;
		/// <summary>
		/// Used as both the first delay and the repeat interval of the ramp timer.
		/// </summary>
		public int RampRate = 200;
		public float MaxLevel = 100;
		public bool FeedbackExpected = true;

		public LevelCallback onOutputLevelChange { get; set; }
		public LevelCallback onFeedbackLevelChange { get; set; }

		/// <summary>
		/// Percent 0 to 100 is mapped onto MinLevel..MaxLevel by Maths.Scale, and the fraction is
		/// dropped by the short cast before the Level setter clamps it.
		/// </summary>
		public float SetPercentLevel
		{
			set 
			{
				this.Level = (short)Maths.Scale(value, 0, 100, this.MinLevel, this.MaxLevel);
			}
		}

		public float SetAnalogLevel
		{
			set
			{
				this.Level = (short)Maths.Scale(value, 0, 65535, this.MinLevel, this.MaxLevel);
			}
		}

		public float Level
		{
			get
			{
				if (UpdateTimeRunning)
				{
					return this._levelTemp;
				}
				return this._level;
			}

			set
			{
				// The clamp's bool result is ignored, so an out-of-range value is still applied at
				// the nearest bound: 120 with MaxLevel 100 sends 100.
				float setLevel;
				_checkLevel(value, out setLevel);
				// Without an output callback nothing is stored or sent; the set is only logged.
				if (onOutputLevelChange != null)
				{
					this._levelTemp = setLevel;
					if (FeedbackExpected)
					{
						UpdateTimeRunning = true;
                        levelUpdateTimer.Start(LevelUpdateThrottleTime);
					}
					else
					{
						this._level = setLevel;
					}
					// Output is sent before the local echo, and the echo carries the requested
					// value even while real feedback is being held back.
					onOutputLevelChange(setLevel);
					if (onFeedbackLevelChange != null)
					{
						onFeedbackLevelChange(setLevel);
					}
				}
				else
				{
					DBG.e("LevelControl Set onOutputLevelChange Delegate");
				}
				
			}
		}

		/// <summary>
		/// Sets both stored values directly, with no clamp, callbacks or throttle window.
		/// </summary>
		public float ForceLevel
		{
			set
			{
				_level = value;
				_levelTemp = value;
			}
		}

		public int PercentLevel
		{
			get
			{
				// Reads through Level, so inside a throttle window it reports the requested level,
				// not the last feedback.
				return (int)Maths.Scale(this.Level, this.MinLevel, this.MaxLevel, 0, 100);
			}
		}

		public int AnalogLevel
		{
			get
			{
				return (int)Maths.Scale(this.Level, this.MinLevel, this.MaxLevel, 0, 65535);
			}
		}

		public LevelHandler(float minLevel, float maxLevel)
		{
			MaxLevel = maxLevel;
			MinLevel = minLevel;
			this.levelUpdateTimer   = new AsyncTimer("LevelUpdateTimer");
			this.levelUpdateTimer.Callback = this._onlevelUpdateTimer;
			this.levelRampTimer     = new AsyncTimer("LevelRampTimer");
			this.levelRampTimer.Callback = this._onlevelRampTimer;
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposes both timers on the first call only; later calls do nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!this._disposed)
			{
				if (disposing)
				{
					if(this.levelUpdateTimer != null)
					{
						this.levelUpdateTimer.Dispose();
					}

					if(this.levelRampTimer != null)
					{
						this.levelRampTimer.Dispose();
					}
				}
				this._disposed = true;
			}
		}

		/// <summary>
		/// Clamps to [MinLevel, MaxLevel] and returns false when it had to. NaN fails every
		/// comparison and ends at MinLevel.
		/// </summary>
		private bool _checkLevel(float level, out float newLevel)
		{
			if (level >= MinLevel && level <= MaxLevel)
			{
				newLevel = level;
				return true;
			}
			else
			{
				DBG.w(String.Format("Volume level out of range - (Min){0}, (MAX){1}, (VALUE){2}", MinLevel, MaxLevel, level));
				if(level < MinLevel)
				{
					newLevel = MinLevel;
					return false;
				}
				if(level > MaxLevel)
				{
					newLevel = MaxLevel;
					return false;
				}
			}
			newLevel = MinLevel;
			return false;
		}

        public void UpdateLevelToActualValue(float level)
		{
			DBG.v(String.Format("UpdateLevelToActualValue : {0}", level));
			using (_holdingLock.Acquire())
			{
				// Feedback inside the window is parked, so a device still catching up cannot pull
				// the level back from the value just requested. Only the latest report is kept.
				if(UpdateTimeRunning)
	            {
	                _holdingLevel = level;
					DBG.v(String.Format("UpdateLevelToActualValue : _holdingLevel {0}", _holdingLevel));
	            }
				else
	            {
	                _level = level;
					DBG.v(String.Format("UpdateLevelToActualValue : _level {0}", _level));
					if (onFeedbackLevelChange != null)
					{
						onFeedbackLevelChange(level);
					}
	            }
			}
		}

		public void StepUp()
		{
			// Builds on Level's getter, so quick steps add to the last requested value: with Step
			// 1, three StepUp calls from 50 inside one window send 51, 52 and 53.
			Level += Step;
		}

		public void StepDown()
		{
			Level -= Step;
		}

		public void RampUp()
		{
			DBG.v("RampUp");
			_rampDirection = Step;
			DBG.v("Calling levelRampTimer.CreateTimerWithRepeat");
			levelRampTimer.CreateTimerWithRepeat(this.RampRate, this.RampRate);
			DBG.v("Calling _onLevelRampTimer");
			// The direct call applies the first step at once instead of waiting one RampRate.
			_onlevelRampTimer(levelRampTimer);
			DBG.v("Done RampUp");
		}

		public void RampDown()
		{
			DBG.v("RampDown");
			_rampDirection = Step * -1;
			DBG.v("Calling levelRampTimer.CreateTimerWithRepeat");
			levelRampTimer.CreateTimerWithRepeat(this.RampRate, this.RampRate);
			DBG.v("Calling _onLevelRampTimer");
			_onlevelRampTimer(levelRampTimer);
			DBG.v("Done RampDown");
		}

		public void StopRamp()
		{
			DBG.v("StopRamp");
			// Only halts further steps; the level reached stays and any open throttle window runs
			// out as usual.
			levelRampTimer.Stop();
			DBG.v("Done StopRamp");
		}

		private void _onlevelUpdateTimer(AsyncTimer firedBy)
		{
			DBG.v("_onlevelUpdateTimer - " + UpdateTimeRunning);
			// Ends the window, takes the held report if there is one, and announces _level even
			// when nothing was held, so listeners end on the last confirmed value rather than the
			// requested one.
			using (_holdingLock.Acquire())
			{
				UpdateTimeRunning = false;
				if (_holdingLevel != null)
				{
					_level = (float)_holdingLevel;
				}
				if(onFeedbackLevelChange != null)
				{
					onFeedbackLevelChange(_level);
				}
				_holdingLevel = null;
			}
		}

        private void _onlevelRampTimer(AsyncTimer firedBy)
        {
            Level += _rampDirection;
        }
    }
}
