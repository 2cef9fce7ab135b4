/*
 * Adapts an HTTPReq to the Crestron HTTP client. The constructor copies the URL, method, content,
 * credentials and headers into a new client request, and send dispatches it with a timeout. Some
 * settings live on the passed-in client rather than on the request: credentials, user agent,
 * keep-alive and accept. These stay on that client for anything it dispatches until another
 * request changes them. If dispatch throws an HTTPCrestronException that carries a response, that
 * response is returned like a normal one; without a response it becomes an HTTPCommsException.
 */
using System;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net.Http;

namespace Janus.Comms
{
    internal class HTTPCrestronRequest : HTTPCommsRequest {
        private PrintDebug _debug;
        private ICrestronClient _client;
        private ICrestronClientRequest _request;

        public HTTPCrestronRequest(PrintDebug debug, string username, string password, ICrestronClient client, HTTPReq request) : base(request) {
            _debug = debug;
            _client = client;
            client.TimeoutEnabled = true;
            _request = client.NewRequest();
            _request.Url = new UrlParser(request.Url);
            _debug($"HTTPCrestronRequest - Parsed URL = {_request.Url.ToString()}");
            _request.RequestType = request.Method;
            // Raw bytes take priority over Body when both are set; with neither set, no content is
            // attached.
            if (request.Bytes != null) {
                _request.ContentBytes = request.Bytes;
            } else 
            if (request.Body != null) {
                _request.ContentString = request.Body;
            } 
            // Credentials are used only when both are given and the caller has not set its own
            // Authorization header. Otherwise they are cleared on the client so values from an
            // earlier request are not reused.
            if (username != null && password != null && !request.Headers.ContainsKey("Authorization")) {
                _client.UserName = username;
                _client.Password = password;
            } else {
                _client.UserName = null;
                _client.Password = null;
            }
            // Set the headers
            _debug("Request headers:");
            foreach (KeyValuePair<string,string> header in request.Headers) {
                _debug("Adding header: " + header.Key + ": " + (header.Key == "Authorization" ? "****" : header.Value));
                // These four keys are also mapped onto the matching client or request properties,
                // and every header, these included, is still set as a raw header below. KeepAlive
                // becomes true only for the exact string "true".
                if (header.Key == "User-Agent") {
                    _client.UserAgent = header.Value;
                } else if (header.Key == "Content-Type") {
                    _request.ContentType = header.Value;
                } else if (header.Key == "KeepAlive") {
                    _client.KeepAlive = (header.Value == "true");
                } else if (header.Key == "Accept") {
                    _client.Accept = header.Value;
                }
                _request.SetHeaderValue(header.Key, header.Value);
            }
        }

        public override HTTPCommsResponse send(int timeout) {
            ICrestronClientResponse resp;
            try {
                if (timeout > 0) {
                    // The timeout is treated as milliseconds and rounded to the nearest second:
                    // 1499 gives 1 and 1500 gives 2, while a positive value below 500 gives 0.
                    // Zero or a negative timeout means 60 seconds.
                    _client.Timeout = (timeout + 500)/1000;
                } else {
                    _client.Timeout = 60;
                }
                resp = _client.Dispatch(_request);
            } catch(HTTPCrestronException e) {
                resp = e.Response;
                if (resp == null) {
                    throw new HTTPCommsException(null, e.InnerException);
                }
                Janus.Debug.Debug.LogException(e);
            }
            return new HTTPCrestronResponse(_debug, this, resp);
        }
    }
}
