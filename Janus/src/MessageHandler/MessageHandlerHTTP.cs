/*
 * Connects MessageHandlerBase's queue to an HttpCommsInterface. Each queued HTTPReq is sent, with
 * a queue timer unless the message inhibits it. Each server response is reported to the base
 * through NetworkResponseReceived, then routed by status class to an overridable hook. After that
 * the next queued message is sent unless DelayNextMessage asks for a pause. Transport errors from
 * the comms go only to OnGeneralError. Initialize must run with the comms before any send, connect
 * or disconnect, since those use _comms directly.
 */
using Janus.Comms;
using Janus.Debug;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Janus.MessageHandler
{
	public class MessageHandlerHTTP : MessageHandlerBase
	{

		protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(MessageHandlerHTTP).FullName);

		private HttpCommsInterface _comms;

		public MessageHandlerHTTP() { }

		public virtual void Initialize(HttpCommsInterface comms)
		{
			DBG.d($"Initialized message handler");
			Initialize();
			_comms = comms;
			// Every Initialize call subscribes these three handlers again, and nothing here
			// removes them.
			_comms.onConnectionStatusChanged += new ConnectionStatusChangedEventHandler(this.OnConnectionStatusChanged);
			_comms.onReceivedFromServer += new ReceivedFromHTTPEventHandler(this.OnReceivedFromServer);
			_comms.onReceivedHttpError += new ErrorFromHTTPEventHandler(this.OnReceivedHttpError);
		}

		protected virtual void OnHttpRedirect(MessageItem lastSent, HTTPResp response)
		{
			DBG.d($"OnHttpRedirect: {response.StatusCode}");
			//Left upto inheriting MessageHandlers to implement.
		}

		protected virtual void OnHttpClientError(MessageItem lastSent, HTTPResp response)
		{
			DBG.e($"OnHttpClientError: {response.StatusCode}");
			//Left upto inheriting MessageHandlers to implement.
		}

		protected virtual void OnHttpOk(MessageItem lastSent, HTTPResp response)
		{
			DBG.d($"OnHttpOk");
			//Left upto inheriting MessageHandlers to implement.
		}

		protected virtual void OnHttpServerError(MessageItem lastSent, HTTPResp response)
		{
			DBG.e($"OnHttpServerError: {response.StatusCode}");
			//Left upto inheriting MessageHandlers to implement.
		}

		/// <summary>
		/// Builds a multi-line log entry from the method, URL, each header and the body when it is
		/// non-empty; a null request logs a fixed note instead.
		/// </summary>
		protected virtual void OnGeneralError(MessageItem lastSent, HTTPReq request, int statusCode, string content) {
			string details;
			if (request == null) {
				details = "New OnGeneralError with no current request";
			} else {
				details = "New OnGeneralError for " + request.Method + " " + request.Url + "\r\n";
				if (request.Headers != null) {
					foreach(KeyValuePair<string, string> entry in request.Headers) {
						details = details + entry.Key + ": " + entry.Value + "\r\n";
					}
				}
				if (request.Body != null && request.Body.Length > 0) {
					details = details + "\r\n" + request.Body + "\r\n";
				}
			}
			DBG.e($"{details}: {statusCode}, {content}");
			//Left upto inheriting MessageHandlers to implement.
		}

		protected override void SendToNetwork(MessageItem msg)
		{
			// Messages with InhibitTimer set are sent without starting the queue timer.
			if (!msg.InhibitTimer) {
				StartQueueTimer(msg.Timeout, msg.Retries);
			}
			// Message is cast to HTTPReq, so any other object queued here throws
			// InvalidCastException.
			_comms.SendRequest((HTTPReq)msg.Message, msg.Timeout);
		}

		protected override void _connect()
		{
			_comms.Connect();
		}

		protected override void _disconnect()
		{
			_comms.Disconnect();
		}

		protected void OnReceivedFromServer(HTTPResp response)
		{
			// Captured before NetworkResponseReceived runs, so the hooks get the message that was
			// current when the response arrived.
			MessageItem lastSent = _currentMessage;
			int statusCode = response.StatusCode;

			NetworkResponseReceived();

			// Dividing by 100 gives the status class: 404 gives 4 and goes to OnHttpClientError.
			// 1xx counts as success along with 2xx. Codes outside 100-599, such as 99 or 600, go
			// to OnGeneralError with the status message.
			switch ((int)Math.Floor(((double)statusCode)/100)) {
				case 1:
				case 2:
					OnHttpOk(lastSent, response);
					break;
				case 3:
					OnHttpRedirect(lastSent, response);
					break;
				case 4:
					OnHttpClientError(lastSent, response);
					break;
				case 5:
					OnHttpServerError(lastSent, response);
					break;
				default:
					DBG.d($"Unexpected HTTP response code: {statusCode}");
					OnGeneralError(lastSent, response.Request, statusCode, response.StatusMessage);
					break;
			}
			// The next queued message goes out at once unless DelayNextMessage returns true.
			if(!DelayNextMessage()) {
				SendNextMessage();
			}
		}

		/// <summary>
		/// Unlike a server response, this path neither calls NetworkResponseReceived nor sends the
		/// next message; it only reports to OnGeneralError with the current message.
		/// </summary>
		protected void OnReceivedHttpError(HTTPReq request, int statusCode, string content)
		{
			// Is this an error for a current request?
			OnGeneralError(_currentMessage, request, statusCode, content);
		}
	}
}
