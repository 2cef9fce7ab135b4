/*
 * Sends queued messages over a CommsInterface and passes received bytes through overridable parse
 * hooks that decide when a response is complete. Initialize(comms) must run before any send; it
 * swaps in the new comms object and detaches, disconnects and disposes any previous one. Received
 * text builds up in _inputBuffer, goes through the special-case hook, then through OnHandleInput
 * repeatedly; a handled response, with the current message unchanged, advances the queue. With
 * character spacing, a text message goes out one character at a time, the rest sent on each
 * received echo or, without echo, on the echo timer.
 */
using System;
using System.Linq;
using System.Text;
using Janus.Comms; using Janus.Debug; using Janus.Timer;

namespace Janus.MessageHandler {
	public class MessageHandler :MessageHandlerBase {
		#region Constants
		protected int ECHO_CHAR_CONNECTION_TIMEOUT; // if zero, no timeout.
		protected int SPACING_CHAR_CONNECTION_RETRY = 1; // number of retries per message
		#endregion

		#region Static fields
		protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(MessageHandler).FullName);
	    #endregion
		#region instance fields
		/// <summary>
		/// Received text not yet consumed by the parse hooks; emptied on connect and by
		/// ClearInputBuffer.
		/// </summary>
		private String _inputBuffer;
		private bool _hasSerialEcho;
		private bool _characterSpacing;
		/// <summary>
		/// Characters of the current spaced message still to send; _spacedChar holds the last one
		/// sent, which an echo timeout resends.
		/// </summary>
		private String _spacedData;
		AsyncTimer _echoTimer;
		int _spacedTimeout;
		int _spacedRetry;
		char _spacedChar;

		private CommsInterface _comms;
		#endregion

		public virtual void Initialize(CommsInterface comms) {
			DBG.d("Initialized message handler");
			this.Initialize();
			if (_comms != null) {
				// Unsubscribing before Disconnect keeps status events from the old comms object
				// out of this handler.
				_comms.onConnectionStatusChanged -= OnConnectionStatusChanged;
				_comms.onReceivedFromNetwork -= OnReceivedFromNetwork;
				_comms.Disconnect();
				_comms.Dispose();
			}
			_comms = comms;
			_comms.onConnectionStatusChanged += OnConnectionStatusChanged;
			_comms.onReceivedFromNetwork += OnReceivedFromNetwork;
		}

		public void Initialize(CommsInterface comms, bool serialecho, bool characterSpacing) {
			this.Initialize(comms);
			this._hasSerialEcho = serialecho;
			this._characterSpacing = characterSpacing;
		}

		#region Implementation of IDisposable
		protected override void Dispose(bool disposing) {	
			DBG.d(this.ToString()+"#"+this.GetHashCode().ToString("X8")+".Dispose, _comms: "+_comms);
			if (_comms != null) {
				_comms.onConnectionStatusChanged -= OnConnectionStatusChanged;
				_comms.onReceivedFromNetwork -= OnReceivedFromNetwork;
				_comms.Disconnect();
				_comms.Dispose();
			}
			base.Dispose(disposing);
		}
		#endregion

		#region Virtual methods for derived class
		/// <summary>
		/// Returning null leaves the buffer as is; any other string replaces it before the regular
		/// parse loop.
		/// </summary>
		protected virtual String OnHandleSpecialCaseInput(String inputBuffer, MessageItem lastSent) {
			return null;
		}

		/// <summary>
		/// Must return the unconsumed rest of inputBuffer, or null to stop; each call must consume
		/// something, or the loop repeats on the same text. Setting more or async means this call
		/// did not complete the outstanding response.
		/// </summary>
		protected virtual String OnHandleInput(String inputBuffer, MessageItem lastSent, out bool more, out bool async) {
			more = false;
			async = false;
			return "";
		}

		/// <summary>
		/// Returning null keeps the buffer and forces the unanswered messages to be requeued;
		/// otherwise the string replaces the buffer and retryLastSent decides.
		/// </summary>
		protected virtual String OnHandleInputOnClose(String inputBuffer, MessageItem lastSent, out bool retryLastSent) {
			retryLastSent = false;
			return null;
		}

		protected void ClearInputBuffer() {
			_inputBuffer = "";
		}
		#endregion

		#region ---MessageHandler Queue overrides---

		/// <summary>
		/// Forward the messages to the comms object.
		/// </summary>
		protected override void SendToNetwork(MessageItem msg) {
			if (_comms == null) {
				DBG.w("Message sent before comms initialised: "+msg+", "+(msg==null?"":msg.Message));
				return;
			}
	        // With character spacing, the queue timer is started in the spaced branch below, for
	        // text messages only.
	        if (!msg.InhibitTimer && !_characterSpacing) {
	            this.StartQueueTimer(msg.Timeout, msg.Retries);
	        }
			if (msg.Message.GetType() == typeof(byte[])) {
				DBG.dbin("COMMS > ", (byte[])msg.Message, "COMMS");
				_comms.SendData((byte[])msg.Message);
			} else if (msg.Message is HTTPMsg) {
				DBG.d("COMMS > Use of MessageHandler for HTTP[S] is deprecated", "COMMS");
				ExtendedCommsInterface httpComms = _comms as ExtendedCommsInterface;
				httpComms.SendData(msg.Message);
			} else {
				byte[] data;
				if (!_characterSpacing) {
					data = ENCODING.GetBytes(msg.Message.ToString().ToCharArray());
					DBG.dbin("COMMS > ", data, "COMMS");
					_comms.SendData(data);
				} else {
					String cmd = msg.Message.ToString();
					this.StartQueueTimer(msg.Timeout, msg.Retries);
					this.StartEchoTimer();
					// Message text must be non-empty; for "ABC", 'A' goes now and _spacedData
					// becomes "BC".
					_spacedChar = cmd[0];
					data = ENCODING.GetBytes(_spacedChar.ToString().ToCharArray());
					DBG.dbin("COMMS > ", data, "COMMS");
					_comms.SendData(data);
					_spacedData = cmd.Substring(1);
					_spacedTimeout = msg.Timeout;
					_spacedRetry = msg.Retries;
				}
			}
		}

		protected override void _connect() {
			_inputBuffer = "";
			_comms.Connect();
		}

		protected override void _disconnect() {
			if (_echoTimer != null) {
				_echoTimer.Stop();
			}
			_comms.Disconnect();
		}

		protected override void OnConnectionStatusChanged(bool connected) {
			if ( !connected ) {
				MessageItem lastMsg = _currentMessage;
				bool retryLastSent;
				String keep = OnHandleInputOnClose(_inputBuffer, lastMsg, out retryLastSent);
				if (keep == null) {
					retryLastSent = true;
				} else {
					_inputBuffer = keep;
				}
				// Requeueing happens only when a message awaits a response; RequeueSent puts block
				// messages back at the front in their original order.
				if (_currentMessage != null) {
					_currentMessage = null;
					if (retryLastSent) { //resend the last sent message?
						int requeued = 0;
						while (_lstRetry.Count > 0) {
							MessageItem meta = _lstRetry.First();
							_lstRetry.RemoveAt(0);
							try {
								_messagesLock.Lock();
								RequeueSent(meta, ref requeued);
							} finally {
								_messagesLock.Unlock();
							}
						}
					}
				}
			}
			base.OnConnectionStatusChanged(connected);
		}

		protected void OnReceivedFromNetwork(byte[] rxData) {
			MessageItem lastMsg = _currentMessage;
			DBG.dbin("COMMS < ", rxData, "COMMS");
			this._inputBuffer += ENCODING.GetString(rxData, 0, rxData.Length);
			DBG.v("OnReceivedFromNetwork inputBuffer = " + _inputBuffer, "INPUT_BUFFER");
			// Any received data counts as the echo of the last spaced character, so the next one
			// goes out before parsing.
			if (_hasSerialEcho && _characterSpacing) {
				StopEchoTimer();
				SendNextSpacedChar();
			}
			String keep = this.OnHandleSpecialCaseInput(_inputBuffer, lastMsg);
			if (keep != null) {
				_inputBuffer = keep;
				DBG.v("_onReceivedFromNetwork special case, inputBuffer = " + _inputBuffer, "INPUT_BUFFER");
			}
			if (_inputBuffer.Length > 0) {
				MessageItem sentLastMessage = _currentMessage;
				bool handled = false;
				bool exception = false;
				for (keep = _inputBuffer; keep != null && keep.Length > 0;) { // until nothing is left or more is needed
					bool moreHandled = false;
					bool actualMoreHandled = false;
					bool async = false;
					try {
						keep = this.OnHandleInput(_inputBuffer, lastMsg, out moreHandled, out async);
						actualMoreHandled = moreHandled;
						if (keep == null) {
							DBG.d("_onReceivedFromNetwork nothing more to process (handled = " + handled + 
									", moreComing = " + moreHandled + ")");
						} else {
							// handled latches true on the first synchronous call that reports the
							// response complete: more=true gives false, then a later more=false
							// gives true.
							if (!async && !handled) {
								handled = !actualMoreHandled;
							}
							_inputBuffer = keep;
							DBG.d("_onReceivedFromNetwork complete message, handled = " + handled + " more = " + actualMoreHandled +
									" async = " + async + 
									" input len = " + (_inputBuffer == null ? 0 : _inputBuffer.Length) +
									" inputBuffer = " + _inputBuffer);
						}
					} catch (Exception ex) {
						Janus.Debug.Debug.LogException(ex);
						DBG.e("Exception in OnReceivedFromNetwork: " + ex);
						// The buffer is dropped and the queue advanced, so a throwing handler
						// cannot stall sending.
						_inputBuffer = "";
						keep = null;
						exception = true;
					}
				}
				// If _currentMessage changed during handling, something else already sent, so the
				// queue is not advanced twice.
				if (exception || (handled && _currentMessage == sentLastMessage)) {
					if (!DelayNextMessage()) {
						SendNextMessage();
					}
				}
			}
		}


		private void StartEchoTimer() {
			if (ECHO_CHAR_CONNECTION_TIMEOUT > 0) {
				StopEchoTimer();
				_echoTimer = new AsyncTimer("EchoTimer");
				_echoTimer.Callback = EchoTimeOut;
				_echoTimer.CreateTimer(ECHO_CHAR_CONNECTION_TIMEOUT);
			}
		}

		/// <summary>
		/// With echo, the timeout means the character was not echoed in time, so it is resent and
		/// the timer restarted.
		/// </summary>
		private void EchoTimeOut(AsyncTimer firedBy) {
			if (!_hasSerialEcho) { // no echo comes back: the timer spaces the characters
				SendNextSpacedChar();
				return;
			}
			StartEchoTimer();
			byte[] data = ENCODING.GetBytes(_spacedChar.ToString().ToCharArray());
			_comms.SendData(data);
		}

		private void StopEchoTimer() {
			if (_echoTimer != null) {
				_echoTimer.Stop();
			}
		}

		private void SendNextSpacedChar() {
			DBG.d("_sendNextSpacedChar ");
			if (_spacedData != null && _spacedData.Length > 0) {
				_spacedChar = _spacedData[0];
				_spacedData = _spacedData.Substring(1);
				// The timer is armed only while characters remain: "BC" sends 'B' and arms it,
				// then sends 'C' without it.
				if (_spacedData != "") {
					StartEchoTimer();
				}
				byte[] data = ENCODING.GetBytes(_spacedChar.ToString().ToCharArray());
				_comms.SendData(data);
			}
		}
		#endregion
	}
}
