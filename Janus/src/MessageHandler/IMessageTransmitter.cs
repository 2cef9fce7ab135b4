/*
 * Declares the callback that receives a MessageItem whose message timed out.
 */
using Newtonsoft.Json;

namespace Janus.MessageHandler
{
	internal delegate void MessageTimedOutDelegate(MessageItem msg);
}
