/*
 * Adapts the Crestron HTTPS client to the ICrestronClient request and response interfaces, so the
 * shared HTTP base class can drive HTTPS traffic. CreateRequest gives each HTTPCrestronRequest the
 * same CrestronClientHTTPS, plus the username, password and a debug printer. A request is built
 * with NewRequest, filled through the request wrapper's setters, then passed back to Dispatch,
 * which unwraps the underlying HttpsClientRequest. When a dispatch fails, the wrapper replaces its
 * HttpsClient with a fresh copy of the same settings before rethrowing. An HttpsException is
 * turned into an HTTPCrestronException that still exposes any response.
 */
namespace Janus.Comms
{
    using System;
    using System.Collections.Generic;
    using global::Crestron.SimplSharp.CrestronIO;
    using global::Crestron.SimplSharp.Net;
    using global::Crestron.SimplSharp.Net.Http;
    using global::Crestron.SimplSharp.Net.Https;
    using Janus.Debug;
    using Janus.Timer;
    using Janus.Utils;

    /// <summary>
    /// Comms class representing a client HTTPS connection
    /// </summary>
    public class HTTPSClient : HTTPClientBase
    {
        /// <summary>
        /// One wrapper is created per HTTPSClient and shared by every request this client creates.
        /// </summary>
        private ICrestronClient _client;

        /// <summary>
        /// Default Constructor
        /// </summary>
        public HTTPSClient()
        {
            _client = new CrestronClientHTTPS();
        }

        /// <summary>
        /// Wrapper around Crestron HTTPS client, but support reported response codes without an exception
        /// </summary>
        protected class CrestronClientHTTPS : ICrestronClient
        {
            private HttpsClient _client;
            public CrestronClientHTTPS()
            {
                 _client = new HttpsClient();
                 // Both verifications start enabled, and the rebuild in Dispatch carries them over
                 // to any replacement client.
                 _client.HostVerification = true;
                 _client.PeerVerification = true;
            }

            #region ICrestronClient Members

            /// <summary>
            /// A null is written only when a name is already set, so null clears an existing name
            /// but is skipped when there is none; Password below follows the same rule.
            /// </summary>
            public string UserName { set { if (value != null || _client.UserName != null) { _client.UserName = value; } } }

            public string Password { set { if (value != null || _client.Password != null) { _client.Password = value; } } }

            public string UserAgent { set { _client.UserAgent = value; } }

            public bool KeepAlive { set { _client.KeepAlive = value; } }

            public string Accept { set { _client.Accept = value; } }

            public int Timeout { set { _client.Timeout = value; } }

            public bool TimeoutEnabled { set { _client.TimeoutEnabled = value; } }

            public ICrestronClientRequest NewRequest()
            {
                return new CrestronClientRequestHTTPS();
            }

            public ICrestronClientResponse Dispatch(ICrestronClientRequest request)
            {
                try
                {
                    // The cast requires a request made by NewRequest; any other
                    // ICrestronClientRequest throws InvalidCastException, which lands in the catch
                    // and also triggers the rebuild.
                    return new CrestronClientResponseHTTPS(_client.Dispatch(((CrestronClientRequestHTTPS) request).Request));
                }
                catch (Exception e)
                {
                    Janus.Debug.Debug.LogException(e);

                    // After any exception the HttpsClient is discarded for a new one carrying the
                    // same credentials, agent, keep-alive, accept, timeout and verification
                    // settings, so later dispatches do not reuse the client that failed.
                    HttpsClient clientNew = new HttpsClient();

                    // Credentials are copied only when non-null, matching the setters above.
                    if (_client.UserName != null)
                    {
                        clientNew.UserName = _client.UserName;
                    }

                    if (_client.Password != null)
                    {
                        clientNew.Password = _client.Password;
                    }
                    clientNew.UserAgent = _client.UserAgent;
                    clientNew.KeepAlive = _client.KeepAlive;
                    clientNew.Accept = _client.Accept;
                    clientNew.Timeout = _client.Timeout;
                    clientNew.TimeoutEnabled = _client.TimeoutEnabled;
                    clientNew.HostVerification = _client.HostVerification;
                    clientNew.PeerVerification = _client.PeerVerification;

                    _client = clientNew;

                    if (e is HttpsException)
                    {
                        var httpsException = e as HttpsException;
                        // The wrapped exception keeps the server's response available to callers;
                        // when the HttpsException has no response, null is passed instead.
                        e = new HTTPCrestronException(httpsException.Response == null ? null : new CrestronClientResponseHTTPS(httpsException.Response), httpsException);
                    }

                    throw e;
                }
            }

            #endregion
        }

        protected class CrestronClientRequestHTTPS : ICrestronClientRequest
        {
            public UrlParser Url { get { return Request.Url; } set { Request.Url = value; } }
            public string RequestType { set
            {
                // Matching is exact and case-sensitive, so "post", "PATCH" or null all fall to the
                // default and send GET.
                switch (value)
                {
                    case "POST":
                        Request.RequestType = global::Crestron.SimplSharp.Net.Https.RequestType.Post;
                        return;

                    case "PUT":
                        Request.RequestType = global::Crestron.SimplSharp.Net.Https.RequestType.Put;
                        return;

                    case "DELETE":
                        Request.RequestType = global::Crestron.SimplSharp.Net.Https.RequestType.Delete;
                        return;
                    default:
                        Request.RequestType = global::Crestron.SimplSharp.Net.Https.RequestType.Get;
                        return;                        
                }
            }}
            public byte[] ContentBytes { set { Request.ContentBytes = value; }}
            public string ContentString { set {Request.ContentString = value; }}
            public string ContentType { set { Request.Header.ContentType = value; }}
            public void  SetHeaderValue(string key, string value) { Request.Header.SetHeaderValue(key, value); }

            /// <summary>
            /// Each wrapper owns its own HttpsClientRequest, created with it, and every setter
            /// above writes into it.
            /// </summary>
            public readonly HttpsClientRequest Request = new HttpsClientRequest();
        }

        protected class CrestronClientResponseHTTPS : ICrestronClientResponse
        {

            private HttpsClientResponse _response;

            public CrestronClientResponseHTTPS(HttpsClientResponse response)
            {
                _response = response;
            }
            public int Code { get { return _response.Code; }}
            public string FirstHeader { get { return _response.Header.FirstHeader; } }
            public byte[] ContentBytes { get { return _response.ContentBytes; } }
            public string ContentString { get { return _response.ContentString; } }
            /// <summary>
            /// Headers are stored by name in the caller's dictionary, so a repeated header name
            /// keeps its last value and overwrites any entry already there.
            /// </summary>
            public void GetHeaders(Dictionary<string, string> outHeaders)
            {
                foreach (HttpsHeader h in _response.Header)
                {
                    outHeaders[h.Name] = h.Value;
                }
            }
        }


        /// <summary>
        /// Creates the request object used to dispatch the given HTTPS request
        /// </summary>
        /// <param name="request">The originating HTTPS request</param>
        protected override HTTPCommsRequest CreateRequest(HTTPReq request)
        {
            // Passing the shared _client means requests reuse one HttpsClient until a failed
            // dispatch replaces it.
            return new HTTPCrestronRequest(new PrintDebug(this.Debug), Username, Password, _client, request);
        }
    }
}
