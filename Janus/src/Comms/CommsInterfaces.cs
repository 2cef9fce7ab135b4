using System;
using System.Collections.Generic;

using Crestron.SimplSharp;
using Crestron.SimplSharp.Net.Http;


namespace Janus.Comms {
    /// <summary>
    /// Interface for comms components
    /// </summary>
    public interface CommsInterface
        : IDisposable
	{
        void Connect();
        void Disconnect();
        bool IsConnected { get; }
        void SendData(byte[] data);

		event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
		event ReceivedFromNetworkEventHandler onReceivedFromNetwork;
	}

	/// <summary>
	/// Delegate handler for connection status change.
	/// </summary>
	public delegate void ConnectionStatusChangedEventHandler(bool isConnected);

	/// <summary>
	/// Delegate handler for receiving data from the network.
	/// </summary>
	public delegate void ReceivedFromNetworkEventHandler(byte[] data);

	/// <summary>
	/// Delegate handler for receiving HTTP response from a HttpComms.
	/// </summary>
	public delegate void ReceivedFromHTTPEventHandler(HTTPResp response);

	/// <summary>
	/// Delegate handler for receiving HTTP error response from a HttpComms.
	/// </summary>
	public delegate void ErrorFromHTTPEventHandler(HTTPReq request, int statusCode, string content);

	/// <summary>
	/// Delegate for writing debug messages.
	/// </summary>
	internal delegate void PrintDebug(string str);

	/// <summary>
	/// Delegate taking a single string parameter.
	/// </summary>
	internal delegate void StringParamDelegate(SimplSharpString str);

	/// <summary>
	/// Interface for Http clients.
	/// </summary>
	public interface HttpCommsInterface {
		void Connect();
		void Disconnect();
		bool IsConnected { get; }
		void SendRequest(HTTPReq request, int timeout);

		event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
		event ReceivedFromHTTPEventHandler onReceivedFromServer;
		event ErrorFromHTTPEventHandler onReceivedHttpError;
	}

	/// <summary>
	/// Interface for HTTP responses.
	/// </summary>
	public interface HTTPResp {
		HTTPReq Request { get; }
		int StatusCode { get; }
		string StatusMessage { get; }
		Dictionary<string, string> Headers { get; }
		byte[] getBytes();
		string getBody();		
	}

	public interface IServerRequestHandler {
        void HandleResponse(OnHttpRequestArgs e);
    }

	/// <summary>
	/// Private interface defining a Crestron collection socket implementations for server sockets.
	/// </summary>
	internal interface SocketClient : CommsInterface {
		int Port { get; }
		string RemoteAddress { get; }
		string LocalAddress { get; }

		event Socket.J_SocketStatusChangeEventHandler SocketStatusChange;
		event Socket.J_SocketRXEventHandler DataRX;
		event Socket.J_SocketTXEventHandler DataTX;
		void SendDataASync(byte[] theData);
		void ConnectTo(string host, int port, int bufferSize);
		void ConnectTo(string host, int port);
	}

	/// <summary>
	/// Private interface defining an abritrary data sender.
	/// </summary>
	internal interface ExtendedCommsInterface : CommsInterface {
		void SendData(object msg);
	}

	/// <summary>
	/// Private interface defining the CrestronClient used by HTTP communications.
	/// </summary>
	internal interface ICrestronClient
	{
		string UserName { set; }
		string Password { set; }
		string UserAgent { set; }
		bool KeepAlive { set; }
		string Accept { set; }
		int Timeout { set; }
		bool TimeoutEnabled { set; }
		ICrestronClientRequest NewRequest();
		ICrestronClientResponse Dispatch(ICrestronClientRequest request);
	}

	/// <summary>
	/// Interface defining outgoing HTTP requests.
	/// </summary>
	public interface ICrestronClientRequest
	{
		UrlParser Url { get; set; }
		string RequestType { set; }
		byte[] ContentBytes { set; }
		string ContentString { set; }
		string ContentType { set; }
		void SetHeaderValue(string key, string value);
	}

	/// <summary>
	/// Interface defining incoming HTTP responses.
	/// </summary>
	public interface ICrestronClientResponse
	{
		int Code { get; }
		string FirstHeader { get; }
		byte[] ContentBytes { get; }
		string ContentString { get; }
		void GetHeaders(Dictionary<string, string> outHeaders);
	}
}
