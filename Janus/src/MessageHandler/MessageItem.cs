/*
 * Describes one queued outgoing message. It carries a payload, tag, tag block position, timeout,
 * retry count, priority and a response-handler slot typed as object. Subclasses and
 * ResponseExpectedWithFunction read that slot back as their own delegate or map type. Every
 * shorter constructor chains to the seven-argument one, filling in -1 for timeout and retries, 0
 * for priority and BlockTagsType.NONE. markAsQueued and getQueueAge track how long the message has
 * waited.
 */
using System.Collections.Generic;

namespace Janus.MessageHandler
{
	public class MessageItem : System.ICloneable
	{
		public object Message { get; set; }

		public string Tag { get; set; }

		public int Timeout { get; set; }

		public BlockTagsType TagBlock { get; set; }
		
		public object ResponseHandler { get; set; }

		/// <summary>
		/// A view of ResponseHandler: null when the slot holds another type, and setting it
		/// replaces any other handler.
		/// </summary>
		public Dictionary<string, System.Action<string>> ResponseExpectedWithFunction {
			get { return ResponseHandler as Dictionary<string, System.Action<string>>; }
			set { ResponseHandler = value; }
		}

		public int Priority { get; set; }

		public int Retries = -1;

		public MessageItem()
		{

		}

		private long _queueTimestamp = -1;
		
		public MessageItem(object message, string tag, BlockTagsType position, int timeout, object responseHandler, int retries, int priority)
		{
			this.Message = message;
			this.Tag = tag;
			this.TagBlock = position;
			this.ResponseHandler = responseHandler;
			this.Retries = retries;
			this.Priority = priority;
			this.Timeout = timeout;
		}
		
		/// <summary>
		/// Copies references, so the copy shares its Message and handler objects. The queue
		/// timestamp is not copied and starts again at -1.
		/// </summary>
		public MessageItem(MessageItem messageItem) : this(messageItem.Message, messageItem.Tag, messageItem.TagBlock, messageItem.Timeout, messageItem.ResponseHandler, messageItem.Retries, messageItem.Priority)
		{
			this.InhibitTimer = messageItem.InhibitTimer;
		}
		
		public MessageItem(object message) : this(message, null, BlockTagsType.NONE, -1, null, -1, 0)
		{
            
		}

		public MessageItem(object message, int timeout) : this(message, null, BlockTagsType.NONE, timeout, null, -1, 0)
		{

		}

		public MessageItem(object message, int timeout, int retries) : this(message, null, BlockTagsType.NONE, timeout, null, retries, 0)
		{
			
		}

		public MessageItem(object message, string tag) : this(message, tag, BlockTagsType.NONE, -1, null, -1, 0)
		{

		}

		public MessageItem(object message, string tag, int timeout) : this(message, tag, BlockTagsType.NONE, timeout, null, -1, 0)
		{

		}

		public MessageItem(object message, string tag, int timeout, int retries) : this(message, tag, BlockTagsType.NONE, timeout, null, retries, 0)
		{
			
		}

		public MessageItem(object message, string tag, BlockTagsType position, int timeout) : this(message, tag, position, timeout, null, -1, 0)
		{

		}

		public MessageItem(object message, string tag, BlockTagsType position, int timeout, int retries) : this(message, tag, position, timeout, null, retries, 0)
		{
			
		}

		public MessageItem(object message, string tag, BlockTagsType position, int timeout, int retries, int priority) : this(message, tag, position, timeout, null, retries, priority)
		{
			
		}

		public MessageItem(object message, string tag, BlockTagsType position, int timeout, object responseHandler) : this(message, tag, position, timeout, responseHandler, -1, 0)
		{
			
		}

		public MessageItem(object message, object responseHandler)
            : this(message, null, BlockTagsType.NONE, -1, responseHandler, -1, 0)
		{
			
		}
		
		public virtual object Clone()
		{
			return new MessageItem(this);
		}

		public void markAsQueued()
		{
			_queueTimestamp = System.DateTime.Now.Ticks;
		}

		/// <summary>
		/// Whole seconds since markAsQueued, or 0 if the message was never queued. Ticks are 100
		/// ns, so 25,000,000 ticks gives 2.
		/// </summary>
		public long getQueueAge()
		{
			if (_queueTimestamp < 0) return 0;
            return (System.DateTime.Now.Ticks - _queueTimestamp) / 10000000;
		}

		public bool InhibitTimer = false;
	}
}
