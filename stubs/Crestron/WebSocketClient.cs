// Stand-in for Crestron's SIMPL# SDK (Crestron.SimplSharp.CrestronWebSocketClient): only the
// plainest client that compiles, which never connects. No job here reaches a web socket.
namespace Crestron.SimplSharp.CrestronWebSocketClient
{
	public class WebSocketClient
	{
		public enum WEBSOCKET_RESULT_CODES { WEBSOCKET_CLIENT_SUCCESS, WEBSOCKET_CLIENT_ERROR, WEBSOCKET_CLIENT_SOCKET_CONNECTION_LOST }
		public enum WEBSOCKET_PACKET_TYPES { LWS_WS_OPCODE_07__BINARY_FRAME, LWS_WS_OPCODE_07__CLOSE, LWS_WS_OPCODE_07__PING }

		public delegate int WebSocketClientAsyncReceiveCallback(byte[] data, uint dataLength, WEBSOCKET_PACKET_TYPES opcode, WEBSOCKET_RESULT_CODES result);
		public delegate int WebSocketClientAsyncSendCallback(WEBSOCKET_RESULT_CODES result);
		public delegate int WebSocketClientAsyncConnectCallback(WEBSOCKET_RESULT_CODES result);
		public delegate int WebSocketClientAsyncDisconnectCallback(WEBSOCKET_RESULT_CODES result, object state);

		/// <summary>
		/// In this stub these callbacks are stored but never called, and ConnectAsync fails at
		/// once. Crestron's client connects to URL and reports through ConnectionCallBack and
		/// ReceiveCallBack.
		/// </summary>
		public WebSocketClientAsyncReceiveCallback ReceiveCallBack { get; set; }
		public WebSocketClientAsyncSendCallback SendCallBack { get; set; }
		public WebSocketClientAsyncConnectCallback ConnectionCallBack { get; set; }
		public WebSocketClientAsyncDisconnectCallback DisconnectCallBack { get; set; }

		public string URL { get; set; }
		public uint Port { get; set; }
		public bool SSL { get; set; }
		public bool Connected { get { return false; } }

		public WEBSOCKET_RESULT_CODES ConnectAsync() { return WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_ERROR; }
		public WEBSOCKET_RESULT_CODES DisconnectAsync(object state) { return WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS; }
		public WEBSOCKET_RESULT_CODES Disconnect() { return WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS; }
		public WEBSOCKET_RESULT_CODES Send(byte[] data, uint length, WEBSOCKET_PACKET_TYPES type) { return WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_ERROR; }
		public WEBSOCKET_RESULT_CODES SendAsync(byte[] data, uint length, WEBSOCKET_PACKET_TYPES type) { return WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_ERROR; }
		public WEBSOCKET_RESULT_CODES ReceiveAsync() { return WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_ERROR; }
	}
}
