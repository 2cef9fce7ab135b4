/*
 * Serial CommsInterface that exchanges data as SIMPL# strings rather than through a device. Text
 * arriving at SimplRxSerialMessage is encoded to bytes with Comms.BYTE_ENCODING and handed to both
 * DataRX subscribers and onReceivedFromNetwork. SendData decodes bytes back into a string for
 * SerialTxDelegate. IsConnected is always true, and Connect and Disconnect do nothing except raise
 * onConnectionStatusChanged with true or false.
 */
using System;
using Crestron.SimplSharp;
using Janus.Debug;
using Janus.Utils;

namespace Janus.Comms
{
	internal class J_SerialPort : CommsInterface, IDisposable
	{
		protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(J_SerialPort).FullName);
		private Sync J_SerialPortRXEventHandler_Lock = new Sync();

		public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
		public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

		/// <summary>
		/// Backing delegate for DataRX; adding and removing handlers both take
		/// J_SerialPortRXEventHandler_Lock.
		/// </summary>
		private event J_SerialPortRXEventHandler _DataRX;
		/// <summary>
		/// A event handler for when the serial port receives data
		/// </summary>
		public event J_SerialPortRXEventHandler DataRX
		{
			add
			{
				try
				{
					J_SerialPortRXEventHandler_Lock.Lock();
					_DataRX += value;
				}
				finally
				{
					J_SerialPortRXEventHandler_Lock.Unlock();
				}
			}
			remove
			{
				try
				{
					J_SerialPortRXEventHandler_Lock.Lock();
					_DataRX -= value;
				}
				finally
				{
					J_SerialPortRXEventHandler_Lock.Unlock();
				}
			}
		}

        public StringParamDelegate SerialTxDelegate { get; set; }
		
		public J_SerialPort()
		{
		}

		public void Dispose()
		{
		}

		public void SimplRxSerialMessage(SimplSharpString msg)
		{
			dataReceived(msg.ToString());
		}

		private void dataReceived(string rx)
		{
			// Each listener gets a byte array from its own encode call, so a change one makes is
			// not seen by the other.
			if(_DataRX != null) {
				byte[] theData = Comms.BYTE_ENCODING.GetBytes(rx);
				_DataRX(this, theData);
			}
			
			if(onReceivedFromNetwork != null) {
				byte[] theData = Comms.BYTE_ENCODING.GetBytes(rx);
				onReceivedFromNetwork(theData);
			}
		}

		public void SendData(byte[] msg)
		{
			DBG.d("Serial send: " + msg.Length);
            // If SerialTxDelegate was never set, the message is dropped and only an error is
            // logged.
            if (SerialTxDelegate != null)
            {
                SerialTxDelegate(Comms.BYTE_ENCODING.GetString(msg, 0, msg.Length));
            }
            else
            {
                DBG.e("Please call SetSerialTxDelegate before sending serial message");
            }
		}

		public bool IsConnected => true;

		public void Connect()
		{
			if(onConnectionStatusChanged != null) {
				onConnectionStatusChanged(true);
			}
		}

		public void Disconnect()
		{
			if(onConnectionStatusChanged != null) {
				onConnectionStatusChanged(false);
			}
		}

		public delegate void J_SerialPortRXEventHandler(J_SerialPort j_Socket, byte[] theData);
	}
}
