using System.Linq;
using Crestron.SimplSharp;

using SocketErrorCodes = Crestron.SimplSharp.CrestronSockets.SocketErrorCodes;
using UDPServer = Crestron.SimplSharp.CrestronSockets.UDPServer;
using UDPServerReceiveCallback = Crestron.SimplSharp.CrestronSockets.UDPServerReceiveCallback;
using UDPServerSendCallback = Crestron.SimplSharp.CrestronSockets.UDPServerSendCallback;
using SocketStatus = Crestron.SimplSharp.CrestronSockets.SocketStatus;

namespace Janus.Comms {
#if CRESTRON

	internal sealed class UDP : Socket {

		private static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(UDP).FullName);

		UDPServer _client;

		public UDP() {
		}

		public void Dispose() {
			Disconnect();

			if (_client != null) {
				_client.Dispose();
			}
		}

		public bool IsConnected {
			get {
				return _client != null && _client.ServerStatus == SocketStatus.SOCKET_STATUS_CONNECTED;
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
					return _client.AddressToAcceptConnectionFrom;
				}

				return "0.0.0.0";
			}
		}

		public string LocalAddress {
			get {
				if (_client != null) {
					return _client.IPAddressLastMessageReceivedFrom;
				}

				return "0.0.0.0";
			}
		}

		private void SetLocalEndPoint() {
		}

		public override void ConnectTo(string host, int port, int bufferSize) {
			DBG.d("Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");
			_client = new UDPServer(host, port, bufferSize);

			_client.EnableUDPServer();

			// Set the socket listening
			_client.ReceiveDataAsync(new UDPServerReceiveCallback(_onCrestronSocketReceive));

			// Raise the Connected status change, as there is no callback for this
			Raise_SocketStatusChange(this, J_SocketStatus.CONNECTED);
		}

		public override void ConnectTo(string host, int port) {
			ConnectTo(host, port, DEFAULT_BUFFERSIZE);
		}

		public override void Disconnect() {
			DBG.d("Disconnecting: " + RemoteAddress + ":" + Port);

			if (_client != null) {
				_client.DisableUDPServer();
			}

			Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);
		}

		public override void SendData(byte[] theData) {
			int bytesSent = 0;

			SocketErrorCodes result = _client.SendData(theData, theData.Length);
			if (result == SocketErrorCodes.SOCKET_OPERATION_OK) {
				bytesSent = theData.Length;
			} else {
				DBG.e("UDP Error: " + result.ToString());
			}

			DBG.d("Synchronous sent " + bytesSent + " bytes");

			Raise_TX(this, bytesSent);
		}

		public override void SendDataASync(byte[] theData) {
			bool sentData = true;

			DBG.d("Attempting asynchronous send of " + theData.Length + " bytes");
			SocketErrorCodes result = _client.SendDataAsync(theData, theData.Length, new UDPServerSendCallback(_onCrestronSocketSend));
			if (result != SocketErrorCodes.SOCKET_OPERATION_OK
			    && result != SocketErrorCodes.SOCKET_CONNECTION_IN_PROGRESS) {

				sentData = false;
				DBG.w("Asynchronous send failed " + result);
			}

			if (!sentData) {
				DBG.w("Asynchronous send failed");
				Raise_TX(this, 0);
			}
		}

		private void _onCrestronSocketReceive(UDPServer myUDPClient, int numberOfBytesReceived) {
			if (numberOfBytesReceived > 0) {

				// Only get what we received
				byte[] receivedData = myUDPClient.IncomingDataBuffer.Take(numberOfBytesReceived).ToArray();

				Raise_RX(this, receivedData);

				// Set the socket listening
				myUDPClient.ReceiveDataAsync(new UDPServerReceiveCallback(_onCrestronSocketReceive));

			}
		}

		private void _onCrestronSocketSend(UDPServer myUDPClient, int numberOfBytesSent) {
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
