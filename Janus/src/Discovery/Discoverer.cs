/*
 * Generic base class for device discovery. Subclasses implement StartDiscovery and StopDiscovery,
 * and report results through RaiseDiscovery or RaiseOffline. Those methods invoke subscribers with
 * this discoverer and the device. Adding or removing handlers on DeviceDiscovered and
 * DeviceOffline goes through one shared lock.
 */
using Janus.Discovery;
using Janus.Debug;
using Janus.Utils;
using System.Threading;

namespace Janus.Discovery
{
	public abstract class Discoverer<T> 
	{
		/// <summary>
		/// A static field in a generic class exists once per closed type, so each T gets its own
		/// DBG named after that type.
		/// </summary>
		protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(Discoverer<T>).FullName);
		private Sync DiscoveredEventHandlerLock = new Sync();

		private event DiscoveredEventHandler _DeviceDiscovered;
		public delegate void DiscoveredEventHandler(Discoverer<T> discoverer, T theDevice);

		/// <summary>
		/// A event handler for when a device is discovered.
		/// </summary>
		public event DiscoveredEventHandler DeviceDiscovered
		{
			add	{
				try {
					DiscoveredEventHandlerLock.Lock();
					_DeviceDiscovered += value;
				} finally {
					DiscoveredEventHandlerLock.Unlock();
				}
			}
			remove {
				try {
					DiscoveredEventHandlerLock.Lock();
					_DeviceDiscovered -= value;
				} finally {
					DiscoveredEventHandlerLock.Unlock();
				}
			}
		}

		/// <summary>
		/// Handlers run synchronously on the caller's thread, so the subclass waits until every
		/// subscriber returns. With no subscribers the device is dropped after the debug line.
		/// </summary>
		protected void RaiseDiscovery(T found){
			DBG.d($"RaiseDiscovery");
			if (_DeviceDiscovered != null) {
				DBG.v($"RaiseDiscovery1");
				_DeviceDiscovered(this, found);
			}
		}

		private event DiscoveredEventHandler _DeviceOffline;

		/// <summary>
		/// A event handler for when a device goes offline.
		/// </summary>
		public event DiscoveredEventHandler DeviceOffline
		{
			add
			{
				try {
					DiscoveredEventHandlerLock.Lock();
					_DeviceOffline += value;
				} finally {
					DiscoveredEventHandlerLock.Unlock();
				}
			}
			remove
			{
				try {
					DiscoveredEventHandlerLock.Lock();
					_DeviceOffline -= value;
				} finally {
					DiscoveredEventHandlerLock.Unlock();
				}
			}
		}

		/// <summary>
		/// Behaves like RaiseDiscovery but for DeviceOffline: it is synchronous, and with no
		/// subscribers nothing happens beyond logging.
		/// </summary>
		protected void RaiseOffline(T offline) {
			DBG.d($"RaiseOffline");
			if (_DeviceOffline != null) {
				DBG.v($"RaiseOffline1");
				_DeviceOffline(this, offline);
			}
		}

		public abstract void StartDiscovery();
		public abstract void StopDiscovery();
	}
}
