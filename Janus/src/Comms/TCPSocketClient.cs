/*
 * Wraps a Crestron TCPClient so one host and port can be connected, watched and used for sending
 * and receiving. Initialise stores the endpoint that Connect later uses, and ConnectTo creates the
 * Crestron client when there is none or when the endpoint changes. ConnectTo hooks the client's
 * status event and starts an async connect. When the status callback reports a connection it arms
 * ReceiveDataAsync, and each receive callback raises Raise_RX and onReceivedFromNetwork, then
 * re-arms itself. Status events are raised only through _setStatus, which drops repeats using
 * _lastStatus, and sends report byte counts through Raise_TX.
 */
using System;
using System.Linq;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;
using Janus.Debug;

namespace Janus.Comms {
	internal sealed class TCPSocketClient : Socket, SocketClient, CommsInterface
	{
		// PUBLIC

		public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;

		// PRIVATE

		private readonly Debug.Debug DBG;

		/// <summary>
		/// Null until the first ConnectTo, and replaced when ConnectTo is given a different host or
		/// port.
		/// </summary>
		private global::Crestron.SimplSharp.CrestronSockets.TCPClient _client;				
		/// <summary>
		/// _host, _port and _bufferSize are stored by Initialise; Connect uses them to build a
		/// client when none exists.
		/// </summary>
		private string _host;
		private int _port;
		private int _bufferSize;
		/// <summary>
		/// Last status passed on by _setStatus, kept so that repeated reports of the same status
		/// can be dropped.
		/// </summary>
		private Socket.J_SocketStatus _lastStatus;

        public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

		public TCPSocketClient()
			: base() {
			DBG = new Debug.Debug( this, true );
		}

		/// <summary>
		/// Only stores the endpoint; no connection is attempted until Connect is called.
		/// </summary>
		public void Initialise( string host, int port, int bufferSize ) {
			_host = host;
			_port = port;
			_bufferSize = bufferSize;
		}

		/// <summary>
		/// Disconnect runs first so DISCONNECTED can be reported while the client still exists. The
		/// status handler is then unhooked before the client is disposed.
		/// </summary>
		public void Dispose() {
			Disconnect();

            DBG.v($"{ToString()}.Dispose, _client: {_client}#{(_client == null ? "null" : _client.GetHashCode().ToString("X8"))}");
			if( _client != null ) {
				_client.SocketStatusChange -= _onCrestronSocketChange;
				_client.Dispose();
			}
		}

		public bool IsConnected {
			get { return _client != null && _client.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED; }
		}


		public int Port
		{
			get { return _client == null ? 0 : _client.PortNumber; }
		}

		public string RemoteAddress {
			get { 
				return _client == null ? "0.0.0.0" : _client.AddressClientConnectedTo;
			}
		}

		public string LocalAddress {
			get {
				return "1.2.3.4";
			}
		}


		/// <summary>
		/// With no client, ConnectTo builds one from the stored endpoint. Otherwise the existing
		/// client reconnects directly, without the DisconnectFromServer call that ConnectTo makes
		/// first.
		/// </summary>
		public void Connect() {
			if( _client == null ) ConnectTo(_host, _port, _bufferSize);
			else _client.ConnectToServerAsync( (t) => {
			});
		}

		// Crestron SocketChange, will call _onCrestronSocketChange when complete
		public override void ConnectTo( string host, int port, int bufferSize ) {

			DBG.d( "TCP Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes" );

			if( _client != null && ( host != _host || port != _port ) ) {    // another endpoint needs a client of its own
				_client.SocketStatusChange -= _onCrestronSocketChange;
				_client.DisconnectFromServer( );
				_client.Dispose();
				_client = null;
			}

			if( _client == null ) {
				_host = host;    // Connect reconnects here
				_port = port;
				// The status handler is attached before the connect starts, so the first status
				// change is caught.
				_client = new global::Crestron.SimplSharp.CrestronSockets.TCPClient( host, port, bufferSize );
                DBG.v($" TCP Connect to: {host}:{port} created new client {Debug.Debug.ObjectID(_client)}");
                _client.SocketStatusChange += _onCrestronSocketChange;
				_client.DisconnectFromServer( );     // Ensure that we are disconnected first
				_client.ConnectToServerAsync( (t) => {
				});
			}
			else {
                DBG.v($" TCP Connect to: {host}:{port} using existing client {Debug.Debug.ObjectID(_client)}");
                _client.DisconnectFromServer( );     // Ensure that we are disconnected first
				_client.ConnectToServerAsync( (t) => {
				});
			}
		}

		public override void ConnectTo( string host, int port ) {
			// DEFAULT_BUFFERSIZE comes from the Socket base class.
			ConnectTo( host, port, DEFAULT_BUFFERSIZE );
		}

        public override void Disconnect()
        {
            DBG.d( $"Disconnecting: {RemoteAddress}:{Port}");
            // When there is no client, or it is already in NO_CONNECT, nothing is sent to the
            // server and no status is set.
            var shouldChangeStatus = false;
            if( _client != null && _client.ClientStatus != SocketStatus.SOCKET_STATUS_NO_CONNECT ) {
                DBG.v($"Disconnecting from client for {RemoteAddress}:{Port}");
                _client.DisconnectFromServer();
                shouldChangeStatus = true;
			}

            if( shouldChangeStatus ) _setStatus( J_SocketStatus.DISCONNECTED );
		}

		/// <summary>
		/// Maps Crestron CONNECTED to CONNECTED and WAITING to CONNECTING. Every other Crestron
		/// status, for example NO_CONNECT, maps to DISCONNECTED.
		/// </summary>
		private void _onCrestronSocketChange( TCPClient myTCPClient, SocketStatus clientSocketStatus ) {
			DBG.d( $" _onCrestronSocketChange() - {clientSocketStatus} client: {Debug.Debug.ObjectID(_client)}" );

			// JanusSocketStatus.DISCONNECTED = 0x01, JanusSocketStatus.CONNECTING = 0x02, SocketStatus.CONNECTED = 0x04
			var status = clientSocketStatus == SocketStatus.SOCKET_STATUS_CONNECTED ? 
				Socket.J_SocketStatus.CONNECTED :
					( clientSocketStatus == SocketStatus.SOCKET_STATUS_WAITING ? 
						Socket.J_SocketStatus.CONNECTING : Socket.J_SocketStatus.DISCONNECTED 
					);

			_setStatus( status );

			// The receive loop is only started here. Each receive callback re-arms it, so no
			// further call is needed while the connection holds.
			if( Socket.J_SocketStatus.CONNECTED == status ) 
				_client.ReceiveDataAsync( _onCrestronSocketReceive );  // setup a callback to _onCrestronSocketReceive
		}

		/// <summary>
		/// A count of zero or less raises nothing and does not re-arm the receive loop; receiving
		/// resumes only after the next CONNECTED status.
		/// </summary>
		private void _onCrestronSocketReceive( TCPClient myTCPClient, int numberOfBytesReceived ) {
			DBG.d( "_onCrestronSocketReceive() - " + numberOfBytesReceived );

			if( numberOfBytesReceived > 0 ) {
				// Turn the incoming data into a byte array
                byte[] rx = myTCPClient.IncomingDataBuffer.Take( numberOfBytesReceived ).ToArray();

				// Report what we're seeing via the Janus event mechanism
				try {
					// Handler exceptions are caught and logged so the re-arm below still runs and
					// receiving continues.
					Raise_RX( this, rx );
                    if ( onReceivedFromNetwork != null )
					    onReceivedFromNetwork( rx );
				}
                catch ( Exception e )
                {
                    Janus.Debug.Debug.LogException( e );
					DBG.e("Raise ex: " + e.ToString() );
				}

				// Set up another callback for the next packet
				myTCPClient.ReceiveDataAsync( _onCrestronSocketReceive );
			}
		}

        /// <summary>
        /// Completion callback for SendDataASync; it passes on the byte count the Crestron client
        /// reports.
        /// </summary>
        private void _onCrestronSocketSend( TCPClient myTCPClient, int numberOfBytesSent )
        {
			DBG.d( "Asynchronous sent " + numberOfBytesSent + " bytes" );
			Raise_TX( this, numberOfBytesSent );

		}

		public override void SendData( byte[] theData ) {

			int numberOfBytesSent = 0;
			DBG.d( "Attempting synchronous send of " + theData.Length + " bytes" );
			var result = _client.SendData( theData, theData.Length );   // i,e 'abc', 3
			// Any result other than SOCKET_OK leaves the count at 0, so listeners always get
			// exactly one Raise_TX per call, even on failure.
			if( result == SocketErrorCodes.SOCKET_OK ) numberOfBytesSent = theData.Length;
			DBG.d( "Synchronous sent " + numberOfBytesSent + " bytes" );
			Raise_TX( this, numberOfBytesSent );
		}

		public override void SendDataASync( byte[] theData ) {
			bool success = true;

			DBG.d( "Attempting asynchronous send of " + theData.Length + " bytes" );
			// On success the byte count is reported later by _onCrestronSocketSend. Only an
			// immediate failure is reported here, as 0 bytes.
			var result = _client.SendDataAsync( theData, theData.Length, _onCrestronSocketSend );
			if( result != SocketErrorCodes.SOCKET_OK ) success = false;
			if( !success ) {
				DBG.d( "Asynchronous send failed" );
				Raise_TX( this, 0 );
			}
		}

		private void _setStatus( J_SocketStatus status ) {
			// The same status twice in a row raises nothing.
			if( _lastStatus == status ) {
				DBG.v( "Ignoring already reported connection status: " + status );
				return;
			}

			DBG.d( "Socket connection status changed from " + _lastStatus + " to " + status );
			_lastStatus = status;
			Raise_SocketStatusChange( this, status );    // handles the event SocketStatusChanged events
			// CONNECTING reaches Raise_SocketStatusChange but not this bool event. For example,
			// DISCONNECTED then CONNECTING then CONNECTED produces three status events, but only a
			// single true here.
			if( onConnectionStatusChanged != null && status != Socket.J_SocketStatus.CONNECTING ) 
				onConnectionStatusChanged( status == Socket.J_SocketStatus.CONNECTED );
		}

		public override string ToString () {
			// Appends the object's hash as eight hex digits, for example "#0012AB34", so instances
			// can be told apart in logs.
			var result = base.ToString() + "#" + GetHashCode().ToString("X8");
			if( IsConnected ) result += ": " + LocalAddress + " is connected to " + RemoteAddress + ":" + Port;
			else result += ": Not Connected";   

			return result;
		}

	}
}
