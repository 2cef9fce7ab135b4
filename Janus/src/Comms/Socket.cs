/*
 * Declares the abstract connect, disconnect and send operations of the Socket base, plus three
 * events: status change, received data and sent byte count. Each event is backed by a private
 * delegate and its own Sync object. Subscribing, unsubscribing and raising all call Lock on that
 * Sync and call Unlock in a finally block, so Unlock runs even when the combine or a handler
 * throws. Subclasses implement the abstract members and call the protected Raise methods as status
 * or data changes.
 */
using Janus.Utils;
using Crestron.SimplSharp;

namespace Janus.Comms
{
	internal abstract partial class Socket
	{
		public const int DEFAULT_BUFFERSIZE = 32000;
		/// <summary>
		/// Handlers here get the Socket itself rather than an object sender, unlike
		/// SocketStatusChangedEventHandler.
		/// </summary>
		public delegate void J_SocketStatusChangeEventHandler(Socket j_Socket, J_SocketStatus status);
		public delegate void J_SocketRXEventHandler(Socket j_Socket, byte[] theData);
		public delegate void J_SocketTXEventHandler(Socket j_Socket, int numOfBytes);
		private J_SocketStatusChangeEventHandler _SocketStatusChange;
		private J_SocketRXEventHandler _DataRX;
		private J_SocketTXEventHandler _DataTX;
		/// <summary>
		/// Each event has its own Sync, so raising one event never waits on a subscriber change to
		/// another event.
		/// </summary>
		private Sync J_SocketStatusChangeEventHandler_Lock = new Sync();
		private Sync J_SocketRXEventHandler_Lock = new Sync();
		private Sync J_SocketTXEventHandler_Lock = new Sync();

		/// <summary>
		/// The two ConnectTo overloads differ only by bufferSize; what the shorter one uses is left
		/// to each subclass.
		/// </summary>
		public abstract void ConnectTo(string host, int port, int bufferSize);
		public abstract void ConnectTo(string host, int port);
		public abstract void Disconnect();
		public abstract void SendData(byte[] theData);

		public abstract void SendDataASync(byte[] theData);
		
		// Definition of the event
		public event J_SocketStatusChangeEventHandler SocketStatusChange
		{
			// The combine runs between Lock and Unlock, so a concurrent raise or remove on this
			// event sees either the old invocation list or the new one.
			add
			{
				try
				{
					J_SocketStatusChangeEventHandler_Lock.Lock();
					_SocketStatusChange += value;
				}
				finally
				{
					J_SocketStatusChangeEventHandler_Lock.Unlock();
				}
			}
			remove
			{
				try
				{
					J_SocketStatusChangeEventHandler_Lock.Lock();
					_SocketStatusChange -= value;
				}
				finally
				{
					J_SocketStatusChangeEventHandler_Lock.Unlock();
				}
			}
		}
		
		// Provides the ability for implementing classes to raise events (class must inherit)
		protected void Raise_SocketStatusChange(Socket j_Socket, J_SocketStatus status)
		{
			// The lock stays held while every handler runs, so a subscribe or unsubscribe from
			// another thread waits until all handlers return. If a handler throws, the later
			// handlers are skipped, but Unlock still runs.
			try
			{
				J_SocketStatusChangeEventHandler_Lock.Lock();
				if (_SocketStatusChange != null)
					_SocketStatusChange(j_Socket, status);
			}
			finally
			{
				J_SocketStatusChangeEventHandler_Lock.Unlock();
			}
		}

        // Definition of the event
        public event J_SocketRXEventHandler DataRX
        {
            add
            {
                try
                {
                    J_SocketRXEventHandler_Lock.Lock();
                    _DataRX += value;
                }
                finally
                {
                    J_SocketRXEventHandler_Lock.Unlock();
                }
            }
            remove
            {
                try
                {
                    J_SocketRXEventHandler_Lock.Lock();
                    _DataRX -= value;
                }
                finally
                {
                    J_SocketRXEventHandler_Lock.Unlock();
                }
            }
        }


        // Provides the ability for implementing classes to raise events (class must inherit)
		protected void Raise_RX(Socket j_Socket, byte[] theData)
        {
			try
			{
				// Handlers run under the lock, as for the status event, and each one receives the
				// same theData array reference.
				J_SocketRXEventHandler_Lock.Lock();
				if (_DataRX != null)
					_DataRX(j_Socket, theData);
			}
			finally
			{
				J_SocketRXEventHandler_Lock.Unlock();
			}
        }

        // Definition of the event
        public event J_SocketTXEventHandler DataTX
        {
            add
            {
                try
                {
                    J_SocketTXEventHandler_Lock.Lock();
                    _DataTX += value;
                }
                finally
                {
                    J_SocketTXEventHandler_Lock.Unlock();
                }
            }
            remove
            {
                try
                {
                    J_SocketTXEventHandler_Lock.Lock();
                    _DataTX -= value;
                }
                finally
                {
                    J_SocketTXEventHandler_Lock.Unlock();
                }
            }
        }
		
        // Provides the ability for implementing classes to raise events (class must inherit)
		protected void Raise_TX(Socket j_Socket, int numOfBytes)
        {
			try
			{
				// numOfBytes is forwarded unchanged, and the locking rule matches the other two
				// events.
				J_SocketTXEventHandler_Lock.Lock();
				if (_DataTX != null)
					_DataTX(j_Socket, numOfBytes);
			}
			finally
			{
				J_SocketTXEventHandler_Lock.Unlock();
			}
        }
	}
}
