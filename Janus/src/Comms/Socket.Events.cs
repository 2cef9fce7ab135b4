/*
 * Declares the socket status values and a second, unlocked set of events whose raisers take an
 * object sender; Dispose hands off to the subclass's Disconnect.
 */
using System;
using Janus.Debug;

namespace Janus.Comms {
	internal delegate void SocketStatusChangedEventHandler(object sender, Socket.J_SocketStatus status);

	internal abstract partial class Socket : IDisposable
	{

		/// <summary>
		/// The values are single bits, 1, 2 and 4.
		/// </summary>
		public enum J_SocketStatus { 
			DISCONNECTED = 0x01,    // Represents Crestron.SimplSharp.CrestronSockets.SocketStatus.SOCKET_STATUS_NO_CONNECT 
			CONNECTING = 0x02,		// Represents Crestron.SimplSharp.CrestronSockets.SocketStatus.SOCKET_STATUS_WAITING
			CONNECTED = 0x04		// Represents Crestron.SimplSharp.CrestronSockets.SocketStatus.SOCKET_STATUS_CONNECTED
		}

		public event DataReceivedEventHandler RxEvent;
		public event DataSentEventHandler TxEvent;

		public event SocketStatusChangedEventHandler onSocketStatusChanged;

		protected virtual void Raise_RX( object sender, byte[] data ) {
			if( RxEvent != null ) RxEvent( sender, data );
		}

		protected virtual void Raise_TX( object sender, int bytes ) {
			if( TxEvent != null ) TxEvent( sender, bytes );
		}

		/// <summary>
		/// Overload resolution picks this over the Socket-typed Raise_SocketStatusChange only when
		/// the sender's static type is not Socket.
		/// </summary>
		protected virtual void Raise_SocketStatusChange( object sender, J_SocketStatus status ) {
			if( onSocketStatusChanged != null ) onSocketStatusChanged( sender, status );
		}

		/// <summary>
		/// Disconnect is abstract, so disposing runs whatever teardown the concrete socket defines.
		/// </summary>
		public void Dispose() {
			Disconnect();
		}
	}
}
