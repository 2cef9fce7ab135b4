/*
 * Parses ASCII replies from a switcher and runs an idle heartbeat for it on top of the
 * MessageHandler base. Outgoing items are queued through SendMessage. OnHandleInput receives
 * buffered input along with the last sent item, strips the echoed command, and passes either a
 * system info/status block or each CRLF-terminated line to the parent SwitcherDirector.
 * SendNextPoll arms a timer that asks the parent to send a heartbeat when it fires.
 */
namespace Janus.Crestron.AudioControl.DirectorAndCM
{
    using System;
    using global::Crestron.SimplSharp.CrestronIO;
    using Janus.Debug;
    using Janus.MessageHandler;
    using Janus.Timer;
    /// <summary>
    /// Message handler for ASCII messages over the network or serial bus
    /// </summary>
    internal class MsgHandlerDirector : MessageHandler
    {
        protected static readonly Debug DBG = new Debug(typeof(MsgHandlerDirector).FullName);

        private SwitcherDirector _parent;
        private AsyncTimer _pollTimer = null;
        /// <summary>
        /// Value is in milliseconds; zero or less leaves the poll timer created but never started,
        /// so no heartbeat follows.
        /// </summary>
        public int PollTime = 60000; // 60 seconds

        /// <summary>
        /// Instance Constructor
        /// </summary>
        public MsgHandlerDirector(SwitcherDirector parent)
        {
            _parent = parent;
            PING_TIME_PERIOD = 0;
            ENCODING = BYTE_ENCODING;
        }

        protected override void Dispose(bool disposing)
        {
            if(_pollTimer != null)
            {
                _pollTimer.Stop();
                _pollTimer.Dispose();
                _pollTimer = null;
            }
            base.Dispose(disposing);
        }

        internal void SendMessage(MessageItem messageItem)
        {
            AddMessage(messageItem);
        }

        protected override void SendNextPoll()
        {
            // Any earlier timer is stopped and disposed before being replaced, so each call
            // restarts the wait instead of stacking timers.
            if(_pollTimer != null)
            {
                _pollTimer.Stop();
                _pollTimer.Dispose();
            }
            _pollTimer = new AsyncTimer("Poll");
            _pollTimer.Callback = PollTimeOut;
            if (PollTime > 0)
                _pollTimer.CreateTimer(this.PollTime);
        }

        private void PollTimeOut(AsyncTimer firedBy)
        {
            DBG.i("_pollTimeOut()");
            // The timer is released before the heartbeat, leaving _pollTimer null until
            // SendNextPoll arms a new one.
            if(_pollTimer != null)
            {
                _pollTimer.Stop();
                _pollTimer.Dispose();
                _pollTimer = null;
            }
            _parent.MessageSendHeartbeat();
        }

        private void printChars(string name, string toPrint)
        {
            foreach (char c in toPrint)
            {
                DBG.v(name + "::" + System.Convert.ToInt32(c).ToString("x"));
            }
        }

        protected override string OnHandleInput(string inputBuffer, MessageItem lastSent, out bool more, out bool async)
        {
            // A null lastSent marks the input as unrequested; outRespData then stays empty.
            async = lastSent == null;
            more = false;
            string outRespData = "";
            if(!async)
                outRespData = lastSent.Message.ToString();

            if((inputBuffer == null) || inputBuffer.Length == 0)
                return null; //buffer is empty...get more data


            // "xx" anywhere marks a command error and the buffer is dropped; an unsolicited error
            // returns null, while an error to a sent command still counts as its response.
            if(inputBuffer.IndexOf("xx") != -1)
            {
                DBG.e("OnHandleInput Command Error :: " + inputBuffer);
                inputBuffer = "";
                if(lastSent == null)
                {
                    return null; //we are not expecting any messages, so report no message report
                }
                NetworkResponseReceived();
                return "";
            }

            // Only the first copy of the echoed command is removed; when outRespData is empty,
            // IndexOf returns 0 and Remove(0, 0) leaves the buffer as it was.
            int index = inputBuffer.IndexOf(outRespData);
            if(index != -1)
            {
                inputBuffer = inputBuffer.Remove(index, outRespData.Length);
            }

            int shortMessage = inputBuffer.IndexOf("\r\n\r\n");
            // A blank line in a buffer longer than 32 chars marks a two-part reply; for a 40-char
            // buffer with the separator at 20, chars 0-19 go to ParseSystemInfo and chars from 24
            // on go to ParseSystemStat.
            if (shortMessage != -1 && inputBuffer.Length > 32)
            {
                _parent.ParseSystemInfo(inputBuffer.Substring(0, shortMessage));
                inputBuffer = inputBuffer.Remove(0, shortMessage + 4);
                _parent.ParseSystemStat(inputBuffer);
            }
            else
            {
                //get the return data
                int safetyCheck = 0;
                // Each CRLF-ended line goes to the parent with the last sent item's tag, or an
                // empty tag when unsolicited; trailing text with no CRLF is not passed on.
                while(inputBuffer.IndexOf("\r\n") != -1)
                {
                    int endOfCommand = inputBuffer.IndexOf("\r\n");
                    string returnData = inputBuffer.Substring(0, endOfCommand);

                    _parent.OnCompleteMessageReceived(returnData, async ? "" : lastSent.Tag);

                    inputBuffer = inputBuffer.Remove(0, endOfCommand+2);

                    // Handles at most ten lines per call; after the tenth, the rest of the buffer
                    // is cleared and the loop exits.
                    if(++safetyCheck >= 10)
                    {
                        inputBuffer = "";
                        DBG.e("OnHandleInput :: While Excape running");
                        break;
                    }
                }
            }
            NetworkResponseReceived();
            return "";
        }
    }
}
