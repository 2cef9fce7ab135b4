using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Janus.Comms; using Janus.Debug; using Janus.Timer; using Janus.Utils;

namespace Janus.MessageHandler {
	/// <summary>
	/// MessageHandlerBase provides message queueing facilities and timing for a MessageInterface.
	///
	/// A compatible MessageInterface must be implemented for use with MessageHandlerBase.
	/// The MessageInterface is responsible for converting objects to/from messages at the comms layer.
	/// Subclasses are not required to be cognizant of the comms layer functionality.
	/// </summary>
	public abstract class MessageHandlerBase : IDisposable {
		#region Constants
	    protected int CONNECTION_TIMEOUT = 30000; // if zero, no timeout. Never gives up trying to send message
	    protected int PING_TIME_PERIOD = 30000; //if zero, no ping
	    protected int DEFERRED_CONNECT_TIME = 3000; // if zero, no retry on close or connect failed
	    protected int CONNECTION_RETRY = 0; // number of retries per message
	    protected int DELAY_BETWEEN_MESSAGES = 0; // if zero, no delay
	    protected Encoding ENCODING = Encoding.UTF8;
	    protected Encoding BYTE_ENCODING = Encoding.GetEncoding(28591); // includes 0x7F-0xFF
	    #endregion

		#region Public constants
		public delegate void ConnectStateChangedEventHandler(int newState, int oldState);
		public const int NOT_CONNECTED = 0; /// state may be followed by a further delay then change to one of the following states
		public const int CREATING_CONNECTION = 1;
		/// <summary>state indicates that the MessageHandlerBase has created connection but cannot rely on the MessageInterface to detect connection or disconnection</summary>
		public const int CONNECTED = 2;
		public const int FIRST_DERIVED_CONNECTION_STATE = 3;

		public const int OPERATIONAL = 0x7FFF;
		public const int OPERATIONAL_CONFIRMED = 0x8000;

		public const int EXPECT_NO_RESPONSE = -2; /// value for MessageItem.retries which indicates that the response timeout is not relevant to this particular message
		#endregion

		#region Static fields and constants
		protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(MessageHandlerBase).FullName);
		#endregion

		#region Protected Properties
		/// <summary>
		/// indicates if the transport layer is expected to be connected
		/// </summary>
		protected bool CommsOpen { get { return _commsOpen; } }
		/// <summary>
		/// the transport layers state
		/// </summary>
		protected int ConnectState { get { return _connectState; } }
		#endregion

		#region Public Events
		public event ConnectStateChangedEventHandler onConnectStateChanged;
		#endregion

		#region Public Methods
		public void SetConfirmConnectionStatus(bool confirm) { _confirmConnectionStatus = confirm; }
		#endregion

		#region Protected/internal properties, delegates, fields, constructor etc

	    private Janus.Timer.AsyncTimer _delayBetweenMessagesTimer;
	    protected internal MessageItem _currentMessage;
	    protected internal bool _confirmConnectionStatus;
		private AsyncTimer _connectingFailedTimer;
	    private bool _commsOpen;
	    private bool disposed;
	    private int _connectState;
		/// tracks state of Transport layer
		AsyncTimer _deferredConnectTimer = new AsyncTimer("DeferredConnectTimer");
		protected internal List<MessageItem> _lstMessages = new List<MessageItem>();
		protected internal Sync _messagesLock = new Sync();
		protected internal List<MessageItem> _lstRetry = new List<MessageItem>();
		AsyncTimer _queueTimer = new AsyncTimer("QueueTimeOut");
		AsyncTimer _pingTimer = new AsyncTimer("PingTimer");

		/// <summary>
		/// MessageHandlerBase Constructor
		/// 
		/// Subclasses are not required to be cognizant of the comms layer functionality.
		/// </summary>
		protected MessageHandlerBase() {
			DBG.d("Created message handler");
			this.Initialize();
		}
		
		abstract protected void SendToNetwork(MessageItem msg);
		
		/// <summary>
		/// initialize the Queue with a comms object
		/// </summary>
		public void Initialize() {
			DBG.d("message handler Initialize");
			_deferredConnectTimer.Callback = DeferredConnect;
			_queueTimer.Callback = QueueTimeOut;
			_pingTimer.Callback = _onSendHeartbeat;
        }

		/// <summary>
		/// Open comms if not open already.  
		/// </summary>
		public void OpenComms() {
			DBG.d("openComms() " + _connectState);
			_commsOpen = true;
			if (_connectState == NOT_CONNECTED) {
				Connect();
			}
		}

		/// <summary>
		/// Close comms if not closed already.  Remove any unsent messages.
		/// Any message awaiting a response will be that response will be lost 
		/// without indication on the queueTimer.
		/// </summary>
		public void CloseComms() {
			DBG.d("closing connection");
			if (this._commsOpen) {
				this._commsOpen = false;
				this.DiscardAllMessages();
				DBG.v("Disconnect false 1");
				this.Disconnect(false);
				this.SetConnectState(NOT_CONNECTED);
			}
		}

		protected abstract void _connect();
		protected abstract void _disconnect();

		/// <summary>
		/// Discards all messages from the message queue.
		/// </summary>
		protected void DiscardAllMessages() {
			try {
				_messagesLock.Lock();
				_lstMessages.Clear();
			} finally {
				_messagesLock.Unlock();
			}
			_lstRetry.Clear();
			_currentMessage = null;
		}

		protected virtual void Reconnect() {
			if (this._commsOpen) {
				DBG.v("Disconnect false 2");
				this.Disconnect(false);
				this.Connect();
			}
		}

		public void RemoveTaggedBlocks(String tag) {
			bool removeBlock = false;
			try {
				_messagesLock.Lock();
				foreach (MessageItem meta in _lstMessages) {
					if (meta.Message != null && meta.Tag == tag) {
						removeBlock = removeBlock || 
							meta.TagBlock == BlockTagsType.BLOCKSTART || meta.TagBlock == BlockTagsType.SINGLE;
						if (removeBlock) {
							DBG.d("Queue:removeTaggedBlocks(), removing: { value="+meta.Message.ToString()+", blockState="+meta.TagBlock.ToString()+" }");
							meta.Message = null;
						}
						removeBlock = removeBlock && meta.TagBlock != BlockTagsType.BLOCKEND && meta.TagBlock != BlockTagsType.SINGLE;
					} else {
						removeBlock = false;
					}
				}
			} finally {
				_messagesLock.Unlock();
			}
		}

		public void AddMessageSequence(MessageItem[] msgItems, String blockTag) {
			if (blockTag != null) {
				int iLen = msgItems.Length;
				for (int i = 0; i < msgItems.Length; i++) {
					msgItems[i].Tag = blockTag;
					if (i == 0) {
						msgItems[i].TagBlock = BlockTagsType.BLOCKSTART;
					} else if (i == (iLen - 1)) {
						msgItems[i].TagBlock = BlockTagsType.BLOCKEND;
					} else {
						msgItems[i].TagBlock = BlockTagsType.INBLOCK;
					}
				}
			}
			try {
				DBG.v("Locking queue to add message sequence");
				_messagesLock.Lock();
				foreach (MessageItem msg in msgItems) {
					this.AddMessage(msg);
				}
			} finally {
				_messagesLock.Unlock();
				DBG.v("Unlocked queue after adding message sequence");
			}
		}

		/// <summary>
		/// Use AddMessage to add messages to the queue
		/// 
		/// AddMessage attempts to send the first message.  
		/// More messages are sent as responses are received.
		/// </summary>
		public void AddMessage(MessageItem msgItm) {
			if (msgItm == null || msgItm.Message == null) {
				DBG.w("AddMessage called with null item!");
				return;
			}
			if (msgItm.Tag != null) {
				if (msgItm.TagBlock == BlockTagsType.BLOCKSTART || msgItm.TagBlock == BlockTagsType.NONE)
				{
					DBG.d("Adding: " + msgItm.Message.ToString() + " and removing all previous with tag: " + msgItm.Tag);
					this.RemoveTaggedBlocks(msgItm.Tag);
				}
			}
			if (msgItm.TagBlock == BlockTagsType.NONE) { //avoid singletons without blocking
				msgItm.TagBlock = BlockTagsType.SINGLE;
			}
			try {
				DBG.v("Locking queue to add message");
				_messagesLock.Lock();
					MessageItem clone = msgItm.Clone() as MessageItem;
					int inspos = clone.Priority;
					int at = _lstMessages.Count;
					while (at > 0 && (inspos > _lstMessages.ElementAt(at - 1).Priority))
						--at;
					clone.markAsQueued();
					_lstMessages.Insert(at, clone);
					DBG.d("Message added to queue [" + msgItm.Tag + "] at " + at + " of " + _lstMessages.Count + ": " + _safeMsg(clone.Message));
			} finally {
				_messagesLock.Unlock();
				DBG.v("Unlocked queue after add message");
			}
			DBG.d("AddMessage _connectState  " + _connectState + "   _commsOpen " + _commsOpen);
            bool stuck;
            try {
                _messagesLock.Lock(); // the network thread may take the first message meanwhile
                stuck = _currentMessage != null && (_lstMessages.Count > 0) && _lstMessages.First().getQueueAge() > 120;
            } finally {
                _messagesLock.Unlock();
            }
            if (stuck) //is it stuck?
            {
        		DBG.w("Queue has been blocked for 2 minutes. Cancelling wait for response to ["+_currentMessage.Tag+"]: "+_safeMsg(_currentMessage.Message));
                _currentMessage = null;
            }
			if (_connectState >= OPERATIONAL && _currentMessage == null) {
				SendIfIdle();
			} else if (_commsOpen) {
				this.Connect();
			}
		}

		protected virtual void OnConnected() {
			SetConnectState(OPERATIONAL);
			if (PING_TIME_PERIOD > 0) {
				_pingTimer.Stop();
				_pingTimer.CreateTimer(PING_TIME_PERIOD);
			}
			// Messages queued while connecting go out now
			SendIfIdle();
		}

		/// Sends the next queued message unless one awaits its response. The caller's thread and the
		/// network's may both try, so the check and the send hold the queue lock.
		private void SendIfIdle() {
			try {
				_messagesLock.Lock();
				if (_currentMessage == null && _lstMessages.Count > 0) {
					SendNextMessage();
				}
			} finally {
				_messagesLock.Unlock();
			}
		}

		/// <summary>
		/// 
		/// Try to reconnect on socket close.
		/// 
		/// If keepDisconnected is true then reconnection will be made after 
		/// sending a message.  This overrides DEFERRED_CONNECT_TIME but once
		/// connected, a closure will be treated normally.
		/// 
		/// If keepDisconnected is false, then reconnectTime takes priority.  
		/// If reconnectTime is 0 then DEFERRED_CONNECT_TIME is used as default
		/// 
		/// Closure longer than reconnectTime or DEFERRED_CONNECT_TIME result in 
		/// being put into keepDisconnected
		/// </summary>
		protected virtual void OnDisconnected(out bool keepDisconnected, out int reconnectTime) {
			keepDisconnected = false;
			reconnectTime = 0; // use default
		}

		/// If the heartbeat request has not been send then send it.
		/// else call HeartbeatReceived to reset heartbeat period
		protected virtual void OnSendHeartbeat() {
			HeartbeatReceived();
		}

		protected virtual void OnSendMessageNow(MessageItem msg) {
			SendToNetwork(msg);
		}
		protected void SendImmediateMessage(MessageItem msg) {
			DBG.d("Sending [" + msg.Tag + "]: " + _safeMsg(msg.Message));
			if (_currentMessage != null) {
				if (_currentMessage.TagBlock == BlockTagsType.BLOCKEND || _currentMessage.TagBlock == BlockTagsType.SINGLE || _currentMessage.TagBlock == BlockTagsType.NONE) {
					_lstRetry.Clear();
				}
			}
			_lstRetry.Add((MessageItem)msg.Clone());
			_currentMessage = msg;
			this.OnSendMessageNow(msg);
		}

		/// Puts a message sent but not answered back in the queue, under the queue lock: the messages of
		/// a block go first, in their order, so the block stays whole; a single one goes by its priority,
		/// as AddMessage places it. requeued counts the places taken at the front.
		protected internal void RequeueSent(MessageItem meta, ref int requeued) {
			int at = _lstMessages.Count;
			while (at > requeued && (meta.TagBlock != BlockTagsType.SINGLE || meta.Priority > _lstMessages.ElementAt(at - 1).Priority))
				--at;
			meta.markAsQueued();
			_lstMessages.Insert(at, meta);
			requeued = at + 1;
		}

		protected void SetConnectState(int connectState) {
			DBG.d("SetConnectState: " +connectState);
			int oldState = _connectState;
			_connectState = connectState;
			if (onConnectStateChanged != null) {
				onConnectStateChanged(connectState, oldState);
			}
		}

		protected void HeartbeatReceived() {
			DBG.d("heartbeatReceived");
			_pingTimer.Stop();
			if (PING_TIME_PERIOD > 0) {
				_pingTimer.CreateTimer(PING_TIME_PERIOD);
			}
		}

		protected void NetworkResponseReceived() {
			StopQueueTimer();
			if (_confirmConnectionStatus && _connectState == OPERATIONAL) {
				SetConnectState(OPERATIONAL_CONFIRMED);
			}
		}

		protected internal bool DelayNextMessage() {
			bool delayed = DELAY_BETWEEN_MESSAGES > 0;
			if (delayed) {
				if (_delayBetweenMessagesTimer != null) {
					this._delayBetweenMessagesTimer.Stop();
					this._delayBetweenMessagesTimer = null;
				}
				this._delayBetweenMessagesTimer = new AsyncTimer("DelayBetweenMessagesTimer");
				this._delayBetweenMessagesTimer.Callback = DelayBetweenMessagesTimeOut;
				this._delayBetweenMessagesTimer.CreateTimer(DELAY_BETWEEN_MESSAGES);
			}
			return delayed;
		}

		#endregion

		#region Private methods
		/// <summary>
		/// Attempt to open the comms.
		/// </summary>
		void Connect() {
			DBG.d("Connect() " + _connectState);
			if (_connectState == NOT_CONNECTED) {
				DBG.d("_connect()");
				this._currentMessage = null;
				SetConnectState(CREATING_CONNECTION);
				this._connect();
				if (CONNECTION_TIMEOUT > 0 && _connectState < CONNECTED) {
					if (_connectingFailedTimer != null) _connectingFailedTimer.Stop();
					_connectingFailedTimer = new AsyncTimer("ConnectingFailedTimer");
					_connectingFailedTimer.Callback = OnConnectingFailedCallback;
					_connectingFailedTimer.Start(CONNECTION_TIMEOUT);
				}
			}
		}

		private void OnConnectingFailedCallback(AsyncTimer timer) {
			DBG.v("Check if failed to connect");
			_connectingFailedTimer = null;
			if ( _connectState == CREATING_CONNECTION ) {
				DBG.i("Failed to connect after trying for " + CONNECTION_TIMEOUT + "ms.  Disconnecting");
				this.Disconnect(false);
				this.OnConnectionStatusChanged(false);
			}
		}

		/// <summary>
		/// Close the comms.
		/// </summary>
		/// <param name="discardRetryQueue">if true then clear _currentMessage after reenqueueing</param>
		protected virtual void Disconnect(bool discardRetryQueue) {
			DBG.d("Disconnect()");
			if (_connectState > NOT_CONNECTED) {
				if ((_connectState >= OPERATIONAL && _currentMessage != null)) { //send pending responses first
					int requeued = 0;
					while (_lstRetry.Count > 0) {
						MessageItem meta = _lstRetry.First();
						DBG.v(delegate () {
							return "Meta: " + _safeMsg(meta.Message);
						});
						_lstRetry.RemoveAt(0);
						if (!discardRetryQueue) {
							try {
								_messagesLock.Lock();
								RequeueSent(meta, ref requeued);
							} finally {
								_messagesLock.Unlock();
							}
						}
					}
				}
				DBG.d("comms disconnect");
				_disconnect();
				SetConnectState(NOT_CONNECTED);

				bool keepDisconnected; int reconnectTime;
				OnDisconnected(out keepDisconnected, out reconnectTime);

				StopQueueTimer();
				_deferredConnectTimer.Stop();
				_pingTimer.Stop();
				if (_delayBetweenMessagesTimer != null) {
					this._delayBetweenMessagesTimer.Stop();
					this._delayBetweenMessagesTimer = null;
				}
				if (discardRetryQueue) {
					this._currentMessage = null;
				}
			}
		}

		/// <summary>
		/// Event concerning the status of the comms object.  
		/// 
		/// When a connection is obtained, a message will be sent if one is ready.
		/// 
		/// When a connection is lost, requests being with a response will be reenqueued
		/// and the comms queue will try to reestablish connection.
		/// 
		/// </summary>
		/// <param name="connected">true id connected, false if not connected</param>
		
		protected virtual void OnConnectionStatusChanged(bool connected) {
			DBG.d("OnConnectionStatusChanged(" + connected + ")");
			if (connected) {
				SetConnectState(CONNECTED);
				if (_connectingFailedTimer != null) {
					_connectingFailedTimer.Stop();
					_connectingFailedTimer = null;
				}
				this._deferredConnectTimer.Stop();
				this.OnConnected();
			} else {
				bool keepDisconnected; int reconnectTime;
				OnDisconnected(out keepDisconnected, out reconnectTime);

				SetConnectState(NOT_CONNECTED);

				DBG.d("defer connect? _commsOpen " + _commsOpen + " keepDisconnected " + keepDisconnected);
				if (_commsOpen && !keepDisconnected) {
					reconnectTime = reconnectTime > 0 ? reconnectTime : DEFERRED_CONNECT_TIME;
					this._deferredConnectTimer.Start(reconnectTime);
				}
			}
		}

		private void DeferredConnect(AsyncTimer from) {
			DBG.d("DeferredConnect timeout");
			this._deferredConnectTimer.Stop();
			this.Connect();
		}

		private void _onSendHeartbeat(AsyncTimer firedBy) {
			DBG.d("_onSendHeartbeat() called");
			this._pingTimer.Stop();
			OnSendHeartbeat();
		}
		#endregion

		#region Private send methods
		protected internal void SendNextMessage() {
			SendNextMessage(false);
		}

		protected internal void SendNextMessage(bool immediatePoll) {
			try {
				_messagesLock.Lock(); // one sender at a time, see SendIfIdle
				_sendNextMessage(immediatePoll);
			} finally {
				_messagesLock.Unlock();
			}
		}

		private void _sendNextMessage(bool immediatePoll) {
			if (this._delayBetweenMessagesTimer != null) {
				DBG.d("SendNextMessage() - delaying between Messages");
				return;
			}
			DBG.d("SendNextMsg()");
			DBG.d("Number in QUEUE " + _lstMessages.Count);

			if (_lstMessages.Count == 0) {
				DBG.d("No more messages to send");
				this.DiscardAllMessages();
				this.StopQueueTimer();
				this.SendNextPoll(immediatePoll);
				return;
			}

			MessageItem msgItm = new MessageItem();
			try {
				DBG.v("Locking queue to remove message");
				_messagesLock.Lock();
				while (msgItm.Message == null && _lstMessages.Count > 0) {//Change because of removing of the items
					msgItm = _lstMessages.First();
					_lstMessages.RemoveAt(0);
				}
			} finally {
				_messagesLock.Unlock();
				DBG.v("Unlocked queue, removed message (" + _lstMessages.Count + " remaining) [" + msgItm.Tag + "]: " + _safeMsg(msgItm.Message));
			}
			if (msgItm.Message == null) {
				this.SendNextMessage(immediatePoll);
			} else {
				this.SendImmediateMessage(msgItm);
			}
		}

		protected virtual void SendNextPoll() { }
		protected virtual void SendNextPoll(bool immediatePoll) {
			this.SendNextPoll();
		}

		private void DelayBetweenMessagesTimeOut(AsyncTimer firedBy) {
			DBG.d("_delayBetweenMessagesTimeOut()");
			if (this._delayBetweenMessagesTimer != null) {
				this._delayBetweenMessagesTimer.Stop();
				this._delayBetweenMessagesTimer = null;
			}
			this.SendNextMessage();
		}

		protected internal void StartQueueTimer(int timeout, int retry) {
			this.StopQueueTimer();
			timeout = timeout != -1 ? timeout : CONNECTION_TIMEOUT;
			retry = retry != -1 ? retry : CONNECTION_RETRY;
			if (timeout > 0) {
				DBG.d("_startQueueTimer  " + timeout);
			} else {
				timeout = 1;
				DBG.d("_startQueueTimer - to pace ");
			}
			if (_currentMessage != null) {
				_currentMessage.Retries = retry;
				DBG.d("_startQueueTimer retry num = " + retry);
			}
			this._queueTimer.Stop();
			this._queueTimer.CreateTimer(timeout);
		}

		private void QueueTimeOut(AsyncTimer firedBy) {
			DBG.d("_queueTimeOut timer timeout  " + _currentMessage);
			if (_currentMessage != null) {
				if (_currentMessage.Retries > 0) {
					_currentMessage.Retries = _currentMessage.Retries - 1;
					Janus.Debug.Debug.MsgRetried();
					DBG.d("retry (" + _currentMessage.Retries + ") " + _currentMessage);
					this.OnSendMessageNow(_currentMessage);
				} else {
					this.StopQueueTimer();
					if (_currentMessage.Retries == EXPECT_NO_RESPONSE) {
						this._currentMessage = null;
						this.SendNextMessage();
					} else if (_currentMessage.Retries < 0) {
						this.SendNextMessage();
					} else {
						Janus.Debug.Debug.RetryLimitExceeded();
						this.Reconnect();
					}
				}
			} else {
				this.Reconnect();
			}
		}

		protected internal void StopQueueTimer() {
			DBG.d("Stopping queue timer");
			this._queueTimer.Stop();
		}
		#endregion

		#region IDisposable

		/// <summary>
		/// Implementation of IDisposable
		/// </summary>
		public void Dispose() {
			// Dispose of managed resources.
			Dispose(true);
			// Suppress finalization of this disposed instance.
			GC.SuppressFinalize(this);
		}
		#endregion

		#region Utility code

		#region safe converter for debugging messages
		protected string _safeMsg(object msg) {
			if (msg == null) return "";
			string str;
			if (msg.GetType() == typeof(byte[])) {
				byte[] bytes = (byte[])msg;
				try {
					str = ENCODING.GetString(bytes, 0, bytes.Length);
				} catch (Exception ex) {
					Janus.Debug.Debug.LogException(ex);
					str = Janus.Debug.Debug.hexify(bytes);
				}
			} else {
				str = msg.ToString();
			}
			return DBG.SafeString(str);
		}
		#endregion
		#endregion

		#region Implementation of IDisposable
		protected virtual void Dispose(bool disposing) {
			if (!this.disposed) {
				if (_deferredConnectTimer != null) {
					_deferredConnectTimer.Stop();
					_deferredConnectTimer.Dispose();
				}
				if (_delayBetweenMessagesTimer != null) {
					_delayBetweenMessagesTimer.Stop();
					_delayBetweenMessagesTimer.Dispose();
				}
				if (_pingTimer != null) {
					_pingTimer.Stop();
					_pingTimer.Dispose();
				}
				if (_queueTimer != null) {
					_queueTimer.Stop();
					_queueTimer.Dispose();
				}
				if (_connectingFailedTimer != null) {
					_connectingFailedTimer.Stop();
					_connectingFailedTimer.Dispose();
				}
				this.disposed = true;
			}
		}
		#endregion

	}
}
