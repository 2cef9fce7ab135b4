// Stand-in for Crestron's SIMPL# SDK (Crestron.SimplSharp.CrestronSockets): TCP and UDP over
// .NET sockets. SecureTCPClient is only the plainest stand-in that compiles: no job reaches it.
using System;
using System.Net;
using System.Net.Sockets;

namespace Crestron.SimplSharp.CrestronSockets
{
	/// <summary>
	/// This stub has only these five states; Crestron's SocketStatus also has others, such as
	/// broken locally and link lost, which code built on this stub never receives.
	/// </summary>
	public enum SocketStatus
	{
		SOCKET_STATUS_NO_CONNECT,
		SOCKET_STATUS_WAITING,
		SOCKET_STATUS_CONNECTED,
		SOCKET_STATUS_CONNECT_FAILED,
		SOCKET_STATUS_BROKEN_REMOTELY,
	}

	public enum SocketErrorCodes
	{
		SOCKET_OK,
		SOCKET_OPERATION_OK = SOCKET_OK,
		SOCKET_CONNECTION_IN_PROGRESS,
		SOCKET_NOT_CONNECTED,
		SOCKET_OPERATION_FAILED,
	}

	public delegate void TCPClientSocketStatusChangeEventHandler(TCPClient client, SocketStatus status);
	public delegate void TCPClientConnectCallback(TCPClient client);
	public delegate void TCPClientReceiveCallback(TCPClient client, int numberOfBytesReceived);
	public delegate void TCPClientSendCallback(TCPClient client, int numberOfBytesSent);

	public class TCPClient : IDisposable
	{
		private readonly string _host;
		private System.Net.Sockets.Socket _socket;
		private SocketStatus _status = SocketStatus.SOCKET_STATUS_NO_CONNECT;

		public event TCPClientSocketStatusChangeEventHandler SocketStatusChange;

		public TCPClient(string host, int port, int bufferSize)
		{
			_host = host;
			PortNumber = port;
			IncomingDataBuffer = new byte[bufferSize];
		}

		public int PortNumber { get; private set; }
		public byte[] IncomingDataBuffer { get; private set; }
		public SocketStatus ClientStatus { get { return _status; } }
		public string AddressClientConnectedTo { get { return _status == SocketStatus.SOCKET_STATUS_CONNECTED ? _host : "0.0.0.0"; } }

		public SocketErrorCodes ConnectToServerAsync(TCPClientConnectCallback callback)
		{
			var socket = new System.Net.Sockets.Socket(SocketType.Stream, ProtocolType.Tcp);
			_socket = socket;
			_setStatus(socket, SocketStatus.SOCKET_STATUS_WAITING);
			socket.ConnectAsync(_host, PortNumber).ContinueWith(t => {
				_setStatus(socket, t.IsFaulted ? SocketStatus.SOCKET_STATUS_CONNECT_FAILED : SocketStatus.SOCKET_STATUS_CONNECTED);
				callback(this);
			});
			return SocketErrorCodes.SOCKET_CONNECTION_IN_PROGRESS;
		}

		public SocketErrorCodes DisconnectFromServer()
		{
			var socket = _socket;
			_socket = null;
			_status = SocketStatus.SOCKET_STATUS_NO_CONNECT;
			if (socket != null) socket.Close();
			return SocketErrorCodes.SOCKET_OK;
		}

		/// <summary>Calls back once with the number of bytes now in IncomingDataBuffer; a closed link reports 0 and its status.</summary>
		public SocketErrorCodes ReceiveDataAsync(TCPClientReceiveCallback callback)
		{
			var socket = _socket;
			if (socket == null) return SocketErrorCodes.SOCKET_NOT_CONNECTED;
			socket.ReceiveAsync(new ArraySegment<byte>(IncomingDataBuffer), SocketFlags.None).ContinueWith(t => {
				int received = t.IsFaulted || t.IsCanceled ? 0 : t.Result;
				if (received == 0) _setStatus(socket, SocketStatus.SOCKET_STATUS_BROKEN_REMOTELY);
				callback(this, received);
			});
			return SocketErrorCodes.SOCKET_OK;
		}

		public SocketErrorCodes SendData(byte[] data, int length)
		{
			try
			{
				_socket.Send(data, 0, length, SocketFlags.None);
				return SocketErrorCodes.SOCKET_OK;
			}
			catch (Exception)
			{
				return SocketErrorCodes.SOCKET_NOT_CONNECTED;
			}
		}

		/// <summary>
		/// This stub sends synchronously and runs the callback on the calling thread before it
		/// returns, unlike Crestron's TCPClient, which returns first and calls back when the send
		/// completes.
		/// </summary>
		public SocketErrorCodes SendDataAsync(byte[] data, int length, TCPClientSendCallback callback)
		{
			SocketErrorCodes result = SendData(data, length);
			if (result == SocketErrorCodes.SOCKET_OK) callback(this, length);
			return result;
		}

		public void Dispose() { DisconnectFromServer(); }

		// Reports a status of the socket in use only: one that was closed or replaced stays silent.
		private void _setStatus(System.Net.Sockets.Socket socket, SocketStatus status)
		{
			if (socket != _socket) return;
			_status = status;
			if (status == SocketStatus.SOCKET_STATUS_CONNECT_FAILED || status == SocketStatus.SOCKET_STATUS_BROKEN_REMOTELY)
			{
				_socket = null;
				socket.Close();
			}
			if (SocketStatusChange != null) SocketStatusChange(this, status);
		}
	}

	public delegate void UDPServerReceiveCallback(UDPServer server, int numberOfBytesReceived);
	public delegate void UDPServerSendCallback(UDPServer server, int numberOfBytesSent);

	/// <summary>Sends to the address and port it is given, from a port of its own, and receives what comes back to that port.</summary>
	public class UDPServer : IDisposable
	{
		private readonly IPEndPoint _remote;
		private UdpClient _udp;

		public UDPServer(string addressToAcceptConnectionFrom, int portNumber, int bufferSize)
		{
			AddressToAcceptConnectionFrom = addressToAcceptConnectionFrom;
			PortNumber = portNumber;
			_remote = new IPEndPoint(IPAddress.Parse(addressToAcceptConnectionFrom), portNumber);
			IncomingDataBuffer = new byte[bufferSize];
		}

		public string AddressToAcceptConnectionFrom { get; private set; }
		public int PortNumber { get; private set; }
		public byte[] IncomingDataBuffer { get; private set; }
		public string IPAddressLastMessageReceivedFrom { get; private set; }
		public SocketStatus ServerStatus { get { return _udp == null ? SocketStatus.SOCKET_STATUS_NO_CONNECT : SocketStatus.SOCKET_STATUS_CONNECTED; } }

		public SocketErrorCodes EnableUDPServer()
		{
			// This stub binds any free local port, unlike Crestron's UDPServer, which listens on
			// PortNumber itself; replies reach it only when they are sent back to the port that
			// sent.
			if (_udp == null) _udp = new UdpClient(0, _remote.AddressFamily);
			return SocketErrorCodes.SOCKET_OK;
		}

		public SocketErrorCodes DisableUDPServer()
		{
			var udp = _udp;
			_udp = null;
			if (udp != null) udp.Close();
			return SocketErrorCodes.SOCKET_OK;
		}

		public SocketErrorCodes ReceiveDataAsync(UDPServerReceiveCallback callback)
		{
			var udp = _udp;
			if (udp == null) return SocketErrorCodes.SOCKET_NOT_CONNECTED;
			udp.ReceiveAsync().ContinueWith(t => {
				if (t.IsFaulted || t.IsCanceled) return;
				int length = Math.Min(t.Result.Buffer.Length, IncomingDataBuffer.Length);
				Array.Copy(t.Result.Buffer, IncomingDataBuffer, length);
				IPAddressLastMessageReceivedFrom = t.Result.RemoteEndPoint.Address.ToString();
				callback(this, length);
			});
			return SocketErrorCodes.SOCKET_OK;
		}

		public SocketErrorCodes SendData(byte[] data, int length)
		{
			if (_udp == null) return SocketErrorCodes.SOCKET_NOT_CONNECTED;
			_udp.Send(data, length, _remote);
			return SocketErrorCodes.SOCKET_OK;
		}

		public SocketErrorCodes SendDataAsync(byte[] data, int length, UDPServerSendCallback callback)
		{
			SocketErrorCodes result = SendData(data, length);
			if (result == SocketErrorCodes.SOCKET_OK) callback(this, length);
			return result;
		}

		public void Dispose() { DisableUDPServer(); }
	}

	public delegate void SecureTCPClientSocketStatusChangeEventHandler(SecureTCPClient client, SocketStatus status);
	public delegate void SecureTCPClientConnectCallback(SecureTCPClient client);
	public delegate void SecureTCPClientReceiveCallback(SecureTCPClient client, int numberOfBytesReceived);
	public delegate void SecureTCPClientSendCallback(SecureTCPClient client, int numberOfBytesSent);

	/// <summary>Never connects: nothing here needs a TLS socket.</summary>
	public class SecureTCPClient : IDisposable
	{
		public SecureTCPClient(string host, int port, int bufferSize) { PortNumber = port; IncomingDataBuffer = new byte[bufferSize]; }

		public event SecureTCPClientSocketStatusChangeEventHandler SocketStatusChange;
		public int PortNumber { get; private set; }
		public byte[] IncomingDataBuffer { get; private set; }
		public string AddressClientConnectedTo { get { return "0.0.0.0"; } }
		public SocketStatus ClientStatus { get { return SocketStatus.SOCKET_STATUS_NO_CONNECT; } }

		/// <summary>
		/// This stub returns at once and never calls back or raises SocketStatusChange, unlike
		/// Crestron's SecureTCPClient, which opens a TLS link and calls back when it connects or
		/// fails.
		/// </summary>
		public SocketErrorCodes ConnectToServerAsync(SecureTCPClientConnectCallback callback) { return SocketErrorCodes.SOCKET_NOT_CONNECTED; }
		public SocketErrorCodes DisconnectFromServer() { return SocketErrorCodes.SOCKET_OK; }
		public SocketErrorCodes ReceiveDataAsync(SecureTCPClientReceiveCallback callback) { return SocketErrorCodes.SOCKET_NOT_CONNECTED; }
		public SocketErrorCodes SendData(byte[] data, int length) { return SocketErrorCodes.SOCKET_NOT_CONNECTED; }
		public SocketErrorCodes SendDataAsync(byte[] data, int length, SecureTCPClientSendCallback callback) { return SocketErrorCodes.SOCKET_NOT_CONNECTED; }
		public void Dispose() { }
	}
}
