/*
 * Drives the message handler against a loopback line server and against a serial port fed by hand:
 * messages are queued and sent one at a time, and each reply, found by the subclass's newline
 * parsing, lets the next one go. The server records every line with its arrival time and counts
 * connections, which lets the tests see ordering, retries, reconnects and spacing. Each test
 * builds one handler, through Handler or directly into _handler, and Dispose closes it and stops
 * the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Janus.Comms;
using Janus.MessageHandler;
using Xunit;

namespace Janus.Tests
{
	public class MessageHandlerTests : IDisposable
	{
		/// <summary>A line server: "ok:LINE" for each line, nothing for "silent…", and "close" ends the link.</summary>
		private class LineServer
		{
			/// <summary>
			/// Port 0 lets the system pick a free port, which Port reads back.
			/// </summary>
			private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
			public readonly List<(string line, DateTime at)> Lines = new List<(string, DateTime)>();
			public int Connections;

			public LineServer()
			{
				_listener.Start();
				new Thread(() => {
					try
					{
						while (true)
						{
							// AcceptTcpClient throws once Stop closes the listener, and the catch
							// below ends the loop.
							TcpClient client = _listener.AcceptTcpClient();
							Interlocked.Increment(ref Connections);
							new Thread(() => Serve(client)) { IsBackground = true }.Start();
						}
					}
					catch (Exception) { }
				}) { IsBackground = true }.Start();
			}

			public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }
			public string[] Received { get { lock (Lines) return Lines.Select(l => l.line).ToArray(); } }
			public void Stop() { _listener.Stop(); }

			private void Serve(TcpClient client)
			{
				using (client)
				{
					var reader = new StreamReader(client.GetStream());
					var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
					string line;
					try
					{
						while ((line = reader.ReadLine()) != null)
						{
							lock (Lines) Lines.Add((line, DateTime.Now));
							// "close" returns before any reply; leaving the using block disposes
							// the client, so the handler's link ends.
							if (line == "close") return;
							if (!line.StartsWith("silent")) writer.WriteLine("ok:" + line);
						}
					}
					catch (IOException) { }
				}
			}
		}

		/// <summary>A handler of newline-ended replies.</summary>
		private class LineHandler : MessageHandler.MessageHandler
		{
			public readonly List<string> Replies = new List<string>();

			public LineHandler(int delayBetweenMessages)
			{
				// The echo timeout of 20 ms is what spaces characters in the no-echo serial test;
				// the ping period is 0 and the deferred connect is 100 ms.
				DELAY_BETWEEN_MESSAGES = delayBetweenMessages;
				DEFERRED_CONNECT_TIME = 100;
				PING_TIME_PERIOD = 0;
				ECHO_CHAR_CONNECTION_TIMEOUT = 20;
			}

			protected override string OnHandleInput(string inputBuffer, MessageItem lastSent, out bool more, out bool async)
			{
				more = false;
				async = false;
				int end = inputBuffer.IndexOf('\n');
				// Without a complete line, null is returned. With one, the line is recorded, the
				// reply is signalled, and the text after the newline is returned: "ok:a\nok:b"
				// gives back "ok:b".
				if (end < 0) return null;
				lock (Replies) Replies.Add(inputBuffer.Substring(0, end));
				NetworkResponseReceived();
				return inputBuffer.Substring(end + 1);
			}
		}

		private readonly LineServer _server = new LineServer();
		private LineHandler _handler;

		private LineHandler Handler(int delayBetweenMessages = 0)
		{
			_handler = new LineHandler(delayBetweenMessages);
			var tcp = new TCPSocketClient();
			tcp.Initialise("127.0.0.1", _server.Port, 4096);
			_handler.Initialize(tcp);
			return _handler;
		}

		public void Dispose()
		{
			if (_handler != null) _handler.Dispose();
			_server.Stop();
		}

		private static MessageItem Msg(string text, string tag = null, int priority = 0)
		{
			// Each message ends in the newline that the server reads lines by; priority is 0
			// unless given.
			return new MessageItem(text + "\n", tag, BlockTagsType.NONE, -1, -1, priority);
		}

		[Fact]
		public void SendsTheQueueInOrderOfPriorityAndReplacesTaggedMessages()
		{
			LineHandler handler = Handler();
			// Everything is queued before OpenComms, so the queue sets the send order: urgent by
			// priority, then first, the later VOL in place of the earlier one, the BLOCK sequence,
			// and nothing of GONE.
			handler.AddMessage(Msg("first"));
			handler.AddMessage(Msg("volume 10", "VOL"));
			handler.AddMessage(Msg("volume 20", "VOL"));                           // replaces the queued one of its tag
			handler.AddMessage(Msg("urgent", null, 1));                            // a higher priority goes first
			handler.AddMessageSequence(new[] { Msg("b1"), Msg("b2"), Msg("b3") }, "BLOCK");
			handler.AddMessageSequence(new[] { Msg("x1"), Msg("x2") }, "GONE");
			handler.RemoveTaggedBlocks("GONE");
			handler.OpenComms();
			Wait.Until(() => { lock (handler.Replies) return handler.Replies.Count == 6; });
			Assert.Equal(new[] { "urgent", "first", "volume 20", "b1", "b2", "b3" }, _server.Received);
			Assert.Equal("ok:b3", handler.Replies.Last());
		}

		[Fact]
		public void RetriesAMessageWithoutReplyThenReconnects()
		{
			LineHandler handler = Handler();
			handler.OpenComms();
			handler.AddMessage(new MessageItem("silent\n", "S", 200, 2));
			// The server never answers "silent", so the message is resent and the link is then
			// reopened: at least four sends over two connections.
			Wait.Until(() => _server.Received.Count(l => l == "silent") >= 4 && _server.Connections == 2);
			Assert.Equal("silent", _server.Received[0]);                          // sent, retried twice, then sent again on a new link
		}

		[Fact]
		public void LeavesAMessageThatInhibitsItsTimerWaiting()
		{
			LineHandler handler = Handler();
			handler.OpenComms();
			handler.AddMessage(new MessageItem("silent\n", "S", 250, 2) { InhibitTimer = true });
			Thread.Sleep(1500);
			// With InhibitTimer the same unanswered message is sent once and keeps one connection
			// for 1.5 s.
			Assert.Equal(new[] { "silent" }, _server.Received);
			Assert.Equal(1, _server.Connections);
		}

		[Fact]
		public void ReconnectsAfterTheLinkClosesAndSpacesMessages()
		{
			LineHandler handler = Handler(150);
			handler.OpenComms();
			handler.AddMessage(new MessageItem("close\n", "C", 300, 0));
			// The server ends the link on "close", and the handler connects again by itself.
			Wait.Until(() => _server.Connections == 2);
			handler.AddMessage(Msg("after1"));
			handler.AddMessage(Msg("after2"));
			Wait.Until(() => { lock (handler.Replies) return handler.Replies.Contains("ok:after2"); });
			lock (_server.Lines)
			{
				// The arrival times of after1 and after2 must be at least 140 ms apart, 10 ms
				// under the configured 150.
				var at = _server.Lines.Where(l => l.line.StartsWith("after")).Select(l => l.at).ToArray();
				Assert.True((at[1] - at[0]).TotalMilliseconds >= 140, "DELAY_BETWEEN_MESSAGES spaces the messages");
			}
		}

		[Fact]
		public void RunsOverASerialPort()
		{
			var sent = new List<string>();
			var port = new J_SerialPort();
			port.SerialTxDelegate = text => { lock (sent) sent.Add(text.ToString()); };
			_handler = new LineHandler(0);
			_handler.Initialize(port);
			_handler.OpenComms();
			_handler.AddMessage(Msg("one"));
			_handler.AddMessage(Msg("two"));
			Assert.Equal(new[] { "one\n" }, sent);                                 // the second waits for the reply
			// The reply is handled within SimplRxSerialMessage: the second message has gone out
			// before the call returns.
			port.SimplRxSerialMessage("ok:one\n");
			Assert.Equal(new[] { "one\n", "two\n" }, sent);
			Assert.Equal(new[] { "ok:one" }, _handler.Replies);

			port.SimplRxSerialMessage("ok:two\n");
			_handler.AddMessageSequence(new[] { Msg("b1"), Msg("b2"), Msg("b3") }, "BLOCK");
			port.SimplRxSerialMessage("ok:b1\n");
			port.Disconnect();                                                     // the link drops while b2 waits
			Wait.Until(() => { lock (sent) return sent.Count == 5; });             // reconnected: the block starts again
			// sent holds one, two, b1, b2, then b1 again after the drop.
			Assert.Equal(new[] { "b1\n", "b2\n", "b1\n" }, sent.Skip(2));
		}

		[Fact]
		public void SpacesCharactersWithoutAnEchoAndAPlainHandlerTakesInput()
		{
			var sent = new List<string>();
			var port = new J_SerialPort { SerialTxDelegate = text => { lock (sent) sent.Add(text.ToString()); } };
			_handler = new LineHandler(0);
			_handler.Initialize(port, false, true);                               // no echo: the echo timer spaces them
			_handler.OpenComms();
			_handler.AddMessage(Msg("ab"));
			Wait.Until(() => { lock (sent) return sent.Count >= 3; });
			Thread.Sleep(100);
			// Each character goes out as its own send, including the newline.
			Assert.Equal(new[] { "a", "b", "\n" }, sent);

			var plain = new MessageHandler.MessageHandler();
			var plainPort = new J_SerialPort();
			plain.Initialize(plainPort);
			plain.OpenComms();
			// A MessageHandler with no input override takes unasked input without blocking the
			// caller; the 2 second bound fails the test instead of hanging it.
			Assert.True(Task.Run(() => plainPort.SimplRxSerialMessage("unasked\n")).Wait(2000));
			plain.Dispose();
		}

		[Fact]
		public void ConnectToAnotherEndpointMovesTheLink()
		{
			var other = new LineServer();
			var tcp = new TCPSocketClient();
			tcp.Initialise("127.0.0.1", _server.Port, 4096);
			tcp.Connect();
			Wait.Until(() => tcp.IsConnected);
			// ConnectTo moves the client to the other server; the first server still counts one
			// connection, so no reconnect went back to it.
			tcp.ConnectTo("127.0.0.1", other.Port);
			Wait.Until(() => other.Connections == 1);
			Assert.Equal(1, _server.Connections);
			tcp.Dispose();
			other.Stop();
		}
	}
}
