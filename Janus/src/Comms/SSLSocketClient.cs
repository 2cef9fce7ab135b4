using System;
using System.Linq;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;

namespace Janus.Comms {
#if CRESTRON

	/// <summary>
	/// Implementation of a Socket in Crestron C#.
	/// </summary>
	internal class SSLSocketClient : Socket, SocketClient {

		public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
		public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

		/// <summary>
		/// Debug handling
		/// </summary>
        protected readonly Janus.Debug.Debug DBG;

		SecureTCPClient _client;
		string _host;
		int _port;
		int _bufferSize;

		/// <summary>
		/// Constructor
		/// </summary>
		public SSLSocketClient() {
            DBG = new Janus.Debug.Debug(this, true);
		}

		public void Initialise(string host, int port, int bufferSize) {
			_host = host;
			_port = port;
			_bufferSize = bufferSize;
		}

		public void Dispose() {
			if (_client != null) {
				_client.DisconnectFromServer();
				_client.Dispose();
			}
		}

		public bool IsConnected {
			get {
				return _client != null && _client.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED;
			}
		}

		public int Port {
			get {
				if (_client != null) {
					return _client.PortNumber;
				}

				return 0;
			}
		}

		public string RemoteAddress {
			get {
				if (_client != null) {
					return _client.AddressClientConnectedTo;
				}

				return "0.0.0.0";
			}
		}

		public string LocalAddress {
			get {
                // crestron doesn't supply the local address
                return "1.2.3.4";
			}
		}

		public void Connect() {
			if (_client == null) {
				ConnectTo(_host, _port, _bufferSize);
			} else {

				_client.ConnectToServerAsync(
					new SecureTCPClientConnectCallback(delegate(SecureTCPClient arg1) {
				                                   	// inline function (does nothing)
				                                   }));
			}
		}

		public override void ConnectTo(string host, int port, int bufferSize) {
			DBG.d("SSL Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");

			if (_client == null) {
				_client = new SecureTCPClient(host, port, bufferSize);
				_client.SocketStatusChange += new SecureTCPClientSocketStatusChangeEventHandler(_onCrestronSocketChange);

				// just in case...
				_client.DisconnectFromServer();

				// Connect to the server
				// Create an inline delegate to avoid exception on connect
				_client.ConnectToServerAsync(new SecureTCPClientConnectCallback(delegate(SecureTCPClient arg1) { }));
			} else {
				// Force disconnect prior to reconnecting if one exists
				_client.DisconnectFromServer();

				// Connect to the server
				// Create an inline delegate to avoid exception on connect
				_client.ConnectToServerAsync(new SecureTCPClientConnectCallback(delegate(SecureTCPClient arg1) { }));
			}
		}

		public override void ConnectTo(string host, int port) {
			ConnectTo(host, port, DEFAULT_BUFFERSIZE);
		}

		public override void Disconnect() {
			DBG.d("Disconnecting: " + RemoteAddress + ":" + Port);

			if (_client != null) {
				_client.DisconnectFromServer();
			}

			Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);

			if (onConnectionStatusChanged != null) {
				onConnectionStatusChanged(false);
			}
		}

		public override void SendData(byte[] theData) {
			int bytesSent = 0;

			DBG.d("Attempting synchronous send of " + theData.Length + " bytes");
			SocketErrorCodes result = _client.SendData(theData, theData.Length);
			if (result == SocketErrorCodes.SOCKET_OPERATION_OK) {
				bytesSent = theData.Length;
			} else {
				DBG.w(string.Format("Synchronous send error {0}", result));
			}

			DBG.d("Synchronous sent " + bytesSent + " bytes");

			Raise_TX(this, bytesSent);
		}

		public override void SendDataASync(byte[] theData) {
			bool sentData = true;

			DBG.d("Attempting asynchronous send of " + theData.Length + " bytes");
			SocketErrorCodes result = _client.SendDataAsync(theData, theData.Length, new SecureTCPClientSendCallback(_onCrestronSocketSend));
			if (result != SocketErrorCodes.SOCKET_OPERATION_OK) {
				sentData = false;
			}

			if (!sentData) {
				DBG.d("Asynchronous send failed");
				Raise_TX(this, 0);
			}
		}

		private void _onCrestronSocketChange(SecureTCPClient myTCPClient, SocketStatus clientSocketStatus) {

			J_SocketStatus skStatus;
			bool tcpConnected = false;

			DBG.d("_onCrestronSocketChange() - " + clientSocketStatus);

			switch (clientSocketStatus) {

				case SocketStatus.SOCKET_STATUS_CONNECTED:
					skStatus = J_SocketStatus.CONNECTED;
					tcpConnected = true;
					break;
				case SocketStatus.SOCKET_STATUS_WAITING:
					skStatus = J_SocketStatus.CONNECTING;
					break;
				default:
					skStatus = J_SocketStatus.DISCONNECTED;
					myTCPClient.Dispose();
					if (_client == myTCPClient) {
						_client = null; // Connect makes a new client
					}
					break;
			}

			Raise_SocketStatusChange(this, skStatus);
			if (onConnectionStatusChanged != null) {
				onConnectionStatusChanged(tcpConnected);
			}

			if (J_SocketStatus.CONNECTED == skStatus) {
				// Set the socket listening
				_client.ReceiveDataAsync(new SecureTCPClientReceiveCallback(_onCrestronSocketReceive));
			}
		}

		private void _onCrestronSocketReceive(SecureTCPClient myTCPClient, int numberOfBytesReceived) {
			DBG.d("_onCrestronSocketReceive() - " + numberOfBytesReceived);

			if (numberOfBytesReceived > 0) {
				// Only get what we received
				byte[] receivedData = myTCPClient.IncomingDataBuffer.Take(numberOfBytesReceived).ToArray();

				try {
					Raise_RX(this, receivedData);
					if (onReceivedFromNetwork != null) {
						onReceivedFromNetwork(receivedData);
					}
				} catch (Exception e) {
					Debug.Debug.LogException(e);
					DBG.e("Raise ex: " + e);
				}

				// Set the socket listening
				myTCPClient.ReceiveDataAsync(new SecureTCPClientReceiveCallback(_onCrestronSocketReceive));
			}
		}

		private void _onCrestronSocketSend(SecureTCPClient myTCPClient, int numberOfBytesSent) {
			DBG.d("Asynchronous sent " + numberOfBytesSent + " bytes");
			Raise_TX(this, numberOfBytesSent);
		}

		public override string ToString() {
			if (IsConnected) {
				return LocalAddress + " is connected to " + RemoteAddress + ":" + Port;
			}

			return "Not Connected";
		}
	}

#endif
}
