/*
 * Sends line-based commands and matches each reply to the command that produced it. A command with
 * a response handler is bracketed: once reply text arrives without the trailer, one extra "janus"
 * command is sent, and the expected text back for it marks where the reply ends. OnHandleInput
 * then takes the text between the command's echo and that trailer. It passes this text to the
 * handler unless it has the xx...xx error form, and returns what follows. A poll timer, rebuilt on
 * each SendNextPoll, asks the parent for a heartbeat when it runs out.
 */
using System;
using Crestron.SimplSharp;
using Janus.Debug;
using System.Text.RegularExpressions;
using Janus.Timer;
using Janus.MessageHandler;

namespace Janus.Crestron.AudioControl.DirectorAndCM
{
    public class MsgItemCM : MessageItem
    {
		/// <summary>
		/// Only messages with a handler get the end bracket.
		/// </summary>
		public bool BracketNeeded { 
			get { return ResponseHandler != null; }
		}

		/// <summary>Set once the end bracket is sent for this message, whatever parts its response comes in</summary>
		public bool BracketSent;

		public System.Action<string, MsgItemCM> ResponseCM
		{
			// Returns null when ResponseHandler holds some other type.
			get { return ResponseHandler as System.Action<string, MsgItemCM>; }
			set { ResponseHandler = value; }
		}

		public MsgItemCM(MessageItem m) : base (m)
		{
			
		}
		
		public MsgItemCM(string msg, string tag) : base(msg, tag)
		{

		}

		public MsgItemCM(string msg, string tag, System.Action<string, MsgItemCM> responseHandler) : base(msg, tag)
		{
			this.ResponseCM = responseHandler;
		}
		
		/// <summary>
		/// The copy is made through MessageItem's copy constructor, so BracketSent starts false
		/// again.
		/// </summary>
		public override object Clone()
		{
			return new MsgItemCM(this);
		}
    }
    
	internal class MsgHandlerCM : MessageHandler.MessageHandler
	{
		protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(MsgHandlerCM).FullName);
	    /// <summary>
	    /// Expected echo of END_BRACKET plus the following line; that second line has the xx...xx
	    /// form ERROR_RESPONSE matches.
	    /// </summary>
	    private const string END_BRACKET_RESPONSE = "janus\r\nxxjanusxx\r\n";
		private static readonly MsgItemCM END_BRACKET = new MsgItemCM("janus\r\n", "janus");
		private static readonly Regex ERROR_RESPONSE = new Regex("xx\\S*?xx\\r\\n");
	    private SwitcherCM _parent;
	    private AsyncTimer _pollTimer;

		public int PollTime = 30000;

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if(_pollTimer != null)
			{
				_pollTimer.Dispose();
				_pollTimer = null;
			}
		}
		
		public MsgHandlerCM(SwitcherCM parent)
        {
            _parent = parent;
            PING_TIME_PERIOD = 0;
            ENCODING = BYTE_ENCODING;
        }

		internal void SendMessage(string msg, string tag)
		{
			SendMessage(msg, tag, null);
		}

		internal void SendMessage(string msg, string tag, System.Action<string, MsgItemCM> responseHandler)
		{
			DBG.d("SendMessage " + msg);
			// The line end becomes part of Message, so the echo match in OnHandleInput includes
			// it.
			MsgItemCM newMsgItem = new MsgItemCM(msg + "\r\n", tag, responseHandler);
			this.AddMessage(newMsgItem);
		}

        protected override void SendNextPoll()
        {
            if (_pollTimer != null)
            {
                _pollTimer.Stop();
                _pollTimer.Dispose();
            }

            // Each call replaces the timer, so a poll fires only after PollTime passes with no
            // newer SendNextPoll.
            _pollTimer = new AsyncTimer("Poll");
            _pollTimer.Callback = PollTimeOut;
            // Zero or less builds the timer but never starts it, which turns polling off.
            if (PollTime > 0)
            {
                _pollTimer.CreateTimer(this.PollTime);
            }
        }

		private void PollTimeOut(AsyncTimer firedBy)
		{
			DBG.d("_pollTimeOut()");
			if (_pollTimer != null)
			{
                _pollTimer.Stop();
                _pollTimer.Dispose();
                _pollTimer = null;
			}
			_parent.MessageSendHeartbeat();
		}

	    protected override string OnHandleInput(string inputBuffer, MessageItem lastSent, out bool more, out bool async)
        {
            // Every message sent through this handler must be a MsgItemCM or this cast throws; a
            // null lastSent casts to null.
            MsgItemCM lastSentCM = (MsgItemCM)lastSent;

			more = false;
            async = false;
            if (lastSent == null)
            {
                DBG.v("Ignoring asynchronous message: " + inputBuffer);
                // Unsolicited text is dropped: an empty string is returned when there was text,
                // null when the buffer was empty.
                inputBuffer = inputBuffer.Length > 0 ? "" : null;
				async = true;
            }
			else if (lastSent.ResponseHandler == null )
			{
				DBG.v("Ignoring unneeded response: " + inputBuffer);
				NetworkResponseReceived();
				inputBuffer = inputBuffer.Length > 0 ? "" : null;
			}
			else if (inputBuffer.Length > 0 && lastSentCM.BracketNeeded && inputBuffer.IndexOf(END_BRACKET_RESPONSE) == -1)
			{
				if (!lastSentCM.BracketSent)
				{
					lastSentCM.BracketSent = true;
					SendToNetwork(END_BRACKET);
				}
				inputBuffer = null;
			}
			else
            {
                // Singleline lets (.*?) span lines, and the lazy group stops at the first trailer.
                // For example, sent get\r\n with buffer get\r\nvol 5\r\njanus\r\nxxjanusxx\r\n
                // gives group 1 vol 5\r\n.
                string pattern = Regex.Escape((string)lastSent.Message) + "(.*?)janus\r\nxxjanusxx\r\n";
                Regex r = new Regex(pattern, RegexOptions.Singleline | RegexOptions.CultureInvariant);

                Match response = r.Match(inputBuffer);
                DBG.d("Try to match pattern: " + pattern + " in buffer " + inputBuffer + " = " + response.Success);
                
                if (!response.Success)
                {
                    inputBuffer = null;
                }
                else
                {
                    string value = response.Groups[1].Value;

                    Match error = ERROR_RESPONSE.Match(value);

                    // An error reply still counts as received; only the handler call is skipped.
                    NetworkResponseReceived();
                    if (error.Success)
                    {
                        DBG.w("Error response " + value + " to " + lastSent.Message);
                    }
                    else if ( lastSent.ResponseHandler != null )
                    {
                        DBG.d("onHandleInput: response = " + value + " lastSent: " + lastSent.Message);
                        lastSentCM.ResponseCM(value, lastSentCM);
                    }
                    // Text after the trailer is kept and returned for the next message.
                    inputBuffer = inputBuffer.Substring(response.Index + response.Length);
                }
            }
            return inputBuffer;
        }
    }
}
