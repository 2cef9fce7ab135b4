/*
 * Wraps a Crestron WebSocketClient as a CommsInterface. Initialise sets a wss URL and a port,
 * Connect starts an asynchronous connect, and the client's four callbacks report back. A
 * successful connect raises onConnectionStatusChanged with true and starts a receive loop:
 * ReceiveCallback and SendCallback each call ReceiveAsync again, and received frames go to
 * onReceivedFromNetwork. A close frame, a lost connection on send, or Disconnect ends the session,
 * and a successful disconnect raises the status event with false.
 */
using System;
using System.Linq;
using System.Text;

using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronWebSocketClient;
using Crestron.SimplSharp.CrestronXmlLinq;
using Crestron.SimplSharp.Cryptography;
using Crestron.SimplSharp.CrestronSockets;


using Janus.Xml;
using Janus.Utils;
using Janus.Debug;


// Comms interfaces

namespace Janus.Comms
{
	// SSharp Web Socket Implementation
	////////////////////////////////////////////////////////////////////////

	/// <summary>
	/// Web socket class for connecting and communicating with a server.
	/// </summary>
	class WebSocket : CommsInterface, IDisposable
	{
		private readonly Debug.Debug DBG;

		public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
		public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

		// IP WS/WSS socket object.
		private WebSocketClient cws;

		private string _urlFormat = "wss://{0}{1}";

		/// <summary>
		/// Websocket Constructor
		/// </summary>
		public WebSocket()
		{
			DBG = new Debug.Debug(this, true);
		
			// The callbacks are wired here, before any connect, so every result from the client
			// comes back into this instance.
			cws = new WebSocketClient();
			cws.ReceiveCallBack = new WebSocketClient.WebSocketClientAsyncReceiveCallback(ReceiveCallback);
			cws.SendCallBack = new WebSocketClient.WebSocketClientAsyncSendCallback(SendCallback);
			cws.ConnectionCallBack = new WebSocketClient.WebSocketClientAsyncConnectCallback(ConnectionCallBack);
			cws.DisconnectCallBack = new WebSocketClient.WebSocketClientAsyncDisconnectCallback(DisconnectCallBack);
		}

		/// <summary>
		/// Clean up junk and garbage.
		/// </summary>
		public void Dispose()
		{
			// Uses the client's blocking Disconnect rather than DisconnectAsync, so teardown does
			// not wait on a later callback.
			if(this.cws != null)
				cws.Disconnect();
		}

		/// <summary>
		/// ssl methods
		/// </summary>
		public bool SSL
		{
			get
			{
				return cws.SSL;
			}
			set
			{
				// SSL is set on the client only; the URL scheme stays wss, fixed by _urlFormat.
				cws.SSL = value;
			}
		}

		#region CommsInterface Members

		/// <summary>
		/// Returns true of connected othewise false if not connected. This only returns valid results if readyToReceive is enabled.
		/// </summary>
		public bool IsConnected
		{
			get
			{
				return cws.Connected;
			}
		}

		public int Port
		{
			get
			{
				// Convert.ToInt32 throws OverflowException for an unsigned client port above
				// int.MaxValue.
				return Convert.ToInt32(cws.Port);
			}
		}

        [Obsolete("Method1 is deprecated, please use Method2 instead.")]
		public string RemoteAddress
		{
			get
			{
				// Always empty, since this class does not track addresses.
				return "";
			}
		}

        [Obsolete("Method1 is deprecated, please use Method2 instead.")]
		public string LocalAddress
		{
			get
			{
				return "";
			}
		}

		/// <summary>
		/// Called from the connect and disconnect callbacks, and logs even when nobody subscribes.
		/// </summary>
		private void _updateConnectionStatus(bool status)
		{
			DBG.d(string.Format("_updateConnectionStatus : {0}", status));

			if (onConnectionStatusChanged != null)
				onConnectionStatusChanged(status);
		}

		/// <summary>
		/// initialise interface
		/// </summary>
		/// <param name="host"></param>
		/// <param name="port"></param>
		/// <param name="path"></param>
		public void Initialise(string host, int port, string path)
		{
			DBG.i(string.Format("Initialise ip = {0}, Port = {1}, Path={2}", host, port, path));

			// On a missing host or path, or a zero port, the method logs and returns. Any earlier
			// URL and port stay on the client, so a later Connect uses the old target.
			if(string.IsNullOrEmpty(host) || string.IsNullOrEmpty(path))
			{
				DBG.e(string.Format("IP Address or Path Not set"));
				return;
			}

			if(port == 0)
			{
				DBG.e(string.Format("Port not set"));
				return;
			}

			String URL = String.Format(_urlFormat, host, path);

			DBG.v(string.Format("Websocket URL = {0}", URL));

			cws.URL = URL;
			cws.Port = (uint)port;
		}

        /// <summary>
        /// initialise interface
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="bufferSize"></param>
        /// <param name="path"></param>
        [Obsolete("This is deprecated, please use Initialise(String host, int port , String path).")]
        public void Initialise(string host, int port, int bufferSize, String path)
        {
            // bufferSize is dropped; only host, port and path reach the client.
            Initialise(host, port, path);
		}

		/// <summary>
		/// Connect interface - connection to a SSL socket requires additional methods.
		/// </summary>
		public void Connect()
		{
			DBG.d("Connect Called");

			// The code is only logged; whether the connection succeeded is reported through
			// ConnectionCallBack.
			WebSocketClient.WEBSOCKET_RESULT_CODES result = cws.ConnectAsync();

			DBG.d(String.Format("Connect() Status : {0}", result.ToString()));
		}

        /// <summary>
        /// Connect to a specified host.
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="bufferSize"></param>
        /// <param name="path"></param>
        public void ConnectTo(String host, int port, int bufferSize, String path)
        {
            // bufferSize is ignored. If Initialise rejects its arguments, Connect still runs
            // against whatever target the client already holds.
            Initialise(host, port, path);
            Connect();
        }

		/// <summary>
		/// Connect to a specified host.
		/// </summary>
		/// <param name="host"></param>
		/// <param name="port"></param>
		/// <param name="path"></param>
		public void ConnectTo(String host, int port, String path)
        {
			Initialise(host, port, path);    
			Connect();
        }

		/// <summary>
		/// Disconnect from a remote host.
		/// </summary>
		public void Disconnect()
		{
			DBG.d("Connect DisconnectSocket");
			// The status event comes later, from DisconnectCallBack, and only if the client
			// reports success.
			cws.DisconnectAsync(null);
		}


		/// <param name="theData"></param>
		public void SendData(Byte[] theData)
		{
			// Nothing is sent on a closed socket, and every payload goes as a binary frame
			// whatever its content.
			if (cws.Connected)
			{
				DBG.vbin("SendData", theData);

				cws.Send(theData, (uint)theData.Length, WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__BINARY_FRAME);
			}
			else
				DBG.d("SendData - Cannot send not connected");
		}


		/// <param name="theData"></param>
		public void SendDataASync(Byte[] theData)
		{
			if (cws.Connected)
			{
				DBG.vbin("SendData", theData);

				// Completion comes back through SendCallback, which also calls ReceiveAsync.
				WebSocketClient.WEBSOCKET_RESULT_CODES result = cws.SendAsync(theData, (uint)theData.Length, WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__BINARY_FRAME);
				DBG.d(String.Format("SendDataASync Result - {0}", result));
			}
			else
				DBG.d("SendData - Cannot send not connected");
		}


		/// <summary>
		/// Send a Ping to the server.
		/// </summary>
		public void SendPing()
		{
			DBG.d("Sending Ping");

			// The four ASCII bytes of "ping" go as the ping payload. When not connected nothing is
			// sent, though the log line above still appears.
			Byte[] bytes = System.Text.Encoding.ASCII.GetBytes("ping");

			if (cws.Connected)
			{
				cws.SendAsync(bytes, (uint)bytes.Length, WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__PING);
			}
		}

		#endregion


		/// <summary>
		/// Called by the client for each received frame; it returns 0 normally and -1 after an
		/// exception.
		/// </summary>
		private int ReceiveCallback(byte[] data, uint datalen, WebSocketClient.WEBSOCKET_PACKET_TYPES opcode, WebSocketClient.WEBSOCKET_RESULT_CODES result)
		{
			DBG.v(String.Format("ReceiveCallback WEBSOCKET_PACKET_TYPES : {0}", opcode.ToString()));
			DBG.v(String.Format("ReceiveCallback WEBSOCKET_RESULT_CODES : {0}", result.ToString()));

			try
			{

				// A close frame disconnects and returns without calling ReceiveAsync, which ends
				// the receive loop.
				if (opcode == WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__CLOSE)
				{
					Disconnect();
					return 0;
				}

				// Frames with a non-success result, or with no subscriber, are dropped, but the
				// loop still continues below. A subscriber gets the data array as the client
				// delivered it.
				if (onReceivedFromNetwork != null && result == WebSocketClient.WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS)
				{
					DBG.vbin("ReceiveCallback", data);
				
					onReceivedFromNetwork(data);
				}
			}
			catch (Exception e)
			{
				Debug.Debug.LogException(e);
				DBG.e(String.Format("ReceiveCallback Exception : {0}", e.ToString()));				
				cws.ReceiveAsync(); // the socket stays open, so keep receiving
				return -1;
			}

			// Each handled frame requests the next read here.
			cws.ReceiveAsync();
			
			return 0;
		}


		private int SendCallback(WebSocketClient.WEBSOCKET_RESULT_CODES result)
		{
			DBG.d(String.Format("SendCallback : {0}", result.ToString()));

			try
			{
				// A lost connection starts a disconnect, but ReceiveAsync is still called after
				// it.
				if (result == WebSocketClient.WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SOCKET_CONNECTION_LOST)
				{
					Disconnect();
				}

				cws.ReceiveAsync();
			}
			catch (Exception e)
			{
				Debug.Debug.LogException(e);
				return -1;
			}

			return 0;
		}

		private int ConnectionCallBack(WebSocketClient.WEBSOCKET_RESULT_CODES result)
		{
			DBG.d(String.Format("ConnectionCallBack {0}", result.ToString()));

			// Only a successful connect starts receiving. Any other result reports false, so
			// subscribers see a failed attempt the same as a drop.
			if (result == WebSocketClient.WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS)
			{
				_updateConnectionStatus(true);

				cws.ReceiveAsync();
			}
			else
			{
				_updateConnectionStatus(false);
			}


			return 0;
		}

		private int DisconnectCallBack(WebSocketClient.WEBSOCKET_RESULT_CODES result, object obj)
		{
			DBG.d(String.Format("DisconnectCallBack {0}", result));

			// A disconnect with a non-success result raises no status event, so subscribers keep
			// the last status they saw.
			if (result == WebSocketClient.WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS)
			{
				_updateConnectionStatus(false);
			}

			return 0;
		}
	}

}
