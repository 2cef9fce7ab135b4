/*
 * Supplies the concrete HTTPClient that turns HTTPClientBase requests into Crestron SIMPL#
 * HttpClient calls. CreateRequest wraps each HTTPReq in an HTTPCrestronRequest bound to one shared
 * CrestronClientHTTP, whose Dispatch makes a fresh library HttpClient per request, copies its
 * settings onto it and registers it with a deadline. A repeating cleanup timer, started by the
 * first dispatch, disposes the clients whose deadline has passed and stops itself once none are
 * tracked. A single lock guards the client list across the timer, Dispatch and Dispose. The
 * request and response classes are thin adapters over the library's HttpClientRequest and
 * HttpClientResponse.
 */
namespace Janus.Comms
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Janus.Timer;
    using Janus.Utils;
    
    using CrestronSimplSharpNetHTTP = global::Crestron.SimplSharp.Net.Http;

    /// <summary>
    /// Pairs a dispatched library client with the time from which the cleanup timer may dispose it;
    /// DateTime.MaxValue means only Dispose removes it.
    /// </summary>
    public struct HTTPClientTimeout
    {
        public DateTime Timeout { get; set; }
        public global::Crestron.SimplSharp.Net.Http.HttpClient Client { get; set; }

        public HTTPClientTimeout(DateTime d, global::Crestron.SimplSharp.Net.Http.HttpClient c)
            : this()
        {
            Timeout = d;
            Client = c;
        }
    }

    // Provide this class to the base class to set the client to use something else, e.g. a box server HTTP over TCP.
    public class HTTPClient : HTTPClientBase
    {
        /// <summary>
        /// One CrestronClientHTTP serves every request made through this instance, so its timer and
        /// client list live as long as the HTTPClient.
        /// </summary>
        public HTTPClient()
        {
            _client = new CrestronClientHTTP();
        }

        /// <summary>
        /// Gets or sets the client.
        /// </summary>
        /// <value>
        /// The client.
        /// </value>
        private ICrestronClient _client;

        /////////////////////
        // HTTP Extenders //
        ////////////////////

        protected override HTTPCommsRequest CreateRequest(HTTPReq request)
        {
            // Each request gets the credentials from Initialise and the Debug method along with
            // the shared client.
            return new HTTPCrestronRequest(Debug, Username, Password, _client, request);
        }

        /// <summary>
        /// Disposes the shared client once and logs, rather than rethrows, any failure; the base
        /// then sets _disposed so a second call skips this.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                DBG.d("Dispose() - HTTPClient");
                try
                {
                    (_client as CrestronClientHTTP)?.Dispose();
                }
                catch
                {
                    DBG.e("HttpCommsClean - Could not Dispose");
                }
            }
            base.Dispose(disposing);
        }

        protected class CrestronClientHTTP : ICrestronClient
        {
            /// <summary>
            /// Guards httpClients, which the timer callback, Dispatch and Dispose all change.
            /// </summary>
            protected Janus.Utils.Locker _clientsLock = new Janus.Utils.Locker();

            /// <summary>
            /// Holds each library client made by Dispatch that has not yet been disposed, together
            /// with its deadline.
            /// </summary>
            protected List<HTTPClientTimeout> httpClients = new List<HTTPClientTimeout>();

            private Janus.Timer.AsyncTimer _httpCommsCleanup = new Janus.Timer.AsyncTimer("HttpCommsClearout");

            /// <summary>
            /// Initializes a new instance of the <see cref="CrestronClientHTTP"/> class.
            /// </summary>
            public CrestronClientHTTP()
            {
                // On each tick the timer stops when nothing is tracked, and otherwise disposes and
                // removes every client whose deadline is now or past; the next Dispatch starts the
                // timer again because it checks Running.
                _httpCommsCleanup.Callback = it =>
                {
                    using (_clientsLock.Acquire())
                    {
                        if (httpClients.Count == 0)
                        {
                            DBG.v($"_httpCommsCleanup.Callback - Stopping Timer No more connections");
                            _httpCommsCleanup.Stop();
                            return;
                        }

                        // Walking backwards keeps the indices of unvisited entries valid while
                        // RemoveAt shifts the later ones down.
                        for (var i = httpClients.Count - 1; i >= 0; i--)
                        {
                            var client = httpClients[i];
                            DBG.v("_httpCommsCleanup.Callback - existing httpClient: " + client.Timeout.Ticks);
                            if (DateTime.Compare(client.Timeout, System.DateTime.Now) <= 0)
                            {
                                DBG.v($"_httpCommsCleanup.Callback - Disposing Connection from {client.Timeout.ToString()}");
                                client.Client?.Dispose();

                                DBG.v("httpClients remove: " + client.Timeout.Ticks);
                                httpClients.RemoveAt(i);
                            }
                        }
                    }
                };
            }

            /// <summary>
            /// Disposes every tracked client whatever its deadline, including those with no
            /// timeout, then stops and disposes the timer.
            /// </summary>
            public void Dispose()
            {
                using (_clientsLock.Acquire())
                {
                    if (httpClients.Count == 0)
                    {
                        DBG.v($"_httpCommsCleanup.Callback - Stopping Timer No more connections");
                        _httpCommsCleanup.Stop();
                    }
                    else
                    {
                        for (var i = httpClients.Count - 1; i >= 0; i--)
                        {
                            var client = httpClients[i];
                            DBG.v($"httpClients - Disposing Connection from {client.Timeout.ToString()}");
                            client.Client?.Dispose();

                            DBG.v("httpClients remove: " + client.Timeout.Ticks);
                            httpClients.RemoveAt(i);
                        }
                    }
                    if (_httpCommsCleanup != null)
                    {
                        _httpCommsCleanup.Stop();
                        _httpCommsCleanup.Dispose();
                    }
                }
            }

            /// <summary>
            /// Sets the name of the user.
            /// </summary>
            /// <value>
            /// The name of the user.
            /// </value>
            public string UserName { private get; set; }

            /// <summary>
            /// Sets the password.
            /// </summary>
            /// <value>
            /// The password.
            /// </value>
            public string Password { private get; set; }

            /// <summary>
            /// Sets the user agent.
            /// </summary>
            /// <value>
            /// The user agent.
            /// </value>
            public string UserAgent { private get; set; }

            /// <summary>
            /// Sets a value indicating whether [keep alive].
            /// </summary>
            /// <value>
            ///   <c>true</c> if [keep alive]; otherwise, <c>false</c>.
            /// </value>
            public bool KeepAlive { private get; set; }

            /// <summary>
            /// Sets the accept.
            /// </summary>
            /// <value>
            /// The accept.
            /// </value>
            public string Accept { private get; set; }

            /// <summary>
            /// Sets the timeout.
            /// </summary>
            /// <value>
            /// The timeout.
            /// </value>
            public int Timeout { private get; set; }

            /// <summary>
            /// Sets a value indicating whether [timeout enabled].
            /// </summary>
            /// <value>
            ///   <c>true</c> if [timeout enabled]; otherwise, <c>false</c>.
            /// </value>
            public bool TimeoutEnabled { private get; set; }

            /// <summary>
            /// Returns the adapter type that Dispatch casts to; a request of any other
            /// ICrestronClientRequest type makes Dispatch throw InvalidCastException.
            /// </summary>
            public ICrestronClientRequest NewRequest()
            {
                return new CrestronClientRequestHTTP();
            }

            public ICrestronClientResponse Dispatch(ICrestronClientRequest request)
            {
                // Each call builds a new library client, so settings changed on this object apply
                // from the next Dispatch on; UserName and Password are copied only when non-null,
                // so otherwise the new client keeps its own values.
                var httpClient = new CrestronSimplSharpNetHTTP.HttpClient();
                if (this.UserName != null) httpClient.UserName = this.UserName;
                if (this.Password != null) httpClient.Password = this.Password;
                httpClient.UserAgent = this.UserAgent;
                httpClient.KeepAlive = this.KeepAlive;
                httpClient.Accept = this.Accept;
                httpClient.Timeout = this.Timeout;
                httpClient.TimeoutEnabled = this.TimeoutEnabled;

                // Starts the cleanup timer lazily, with the values labelled every and repeat every
                // both set to 1000.
                if (!_httpCommsCleanup.Running)
                {
                    DBG.v($"_httpCommsCleanup - Starting");
                    _httpCommsCleanup.CreateTimerWithRepeat(/*every*/(1000), /*repeat every*/(1000));
                }

                // Example: with TimeoutEnabled and a Timeout of 30, a dispatch at time T gets the
                // deadline T plus 30 seconds, and the first tick at or after it disposes the
                // client; a Timeout of 0 or a disabled timeout gets DateTime.MaxValue.
                var now = System.DateTime.Now;
                // A request with no timeout may run on, so its client is left for Dispose
                var d = httpClient.TimeoutEnabled && httpClient.Timeout > 0 ? now.AddSeconds(httpClient.Timeout) : DateTime.MaxValue;
                // The client is registered before it is used, so it is tracked even when the
                // dispatch throws.
                using(_clientsLock.Acquire()) {
                    foreach (var client in httpClients)
                    {
                        DBG.v("(Dispatch) existing httpClient: " + client.Timeout.Ticks);
                    }
                    DBG.v("httpClients adding: " + d.Ticks);
                    httpClients.Add(new HTTPClientTimeout(d, httpClient));
                    DBG.v("httpClients count: " + httpClients.Count);
                }

                // A library HttpException is rewrapped as HTTPCrestronException, carrying the
                // error response when there is one so the caller can read its code and body.
                try
                {
                    return new CrestronClientResponseHTTP(httpClient.Dispatch(((CrestronClientRequestHTTP)request).Request));
                }
                catch (CrestronSimplSharpNetHTTP.HttpException ex)
                {
                    throw new HTTPCrestronException(ex.Response == null ? null : new CrestronClientResponseHTTP(ex.Response), ex);
                }
            }

            public void _debug(string str)
            {
            }
        }

        protected class CrestronClientRequestHTTP : ICrestronClientRequest
        {
            /// <summary>
            /// Every setter below writes into this library request, and Dispatch hands it to the
            /// library client.
            /// </summary>
            public readonly CrestronSimplSharpNetHTTP.HttpClientRequest Request = new CrestronSimplSharpNetHTTP.HttpClientRequest();
            public CrestronSimplSharpNetHTTP.HttpClient client;

            public CrestronSimplSharpNetHTTP.UrlParser Url
            {
                get
                {
                    return this.Request.Url;
                }
                set
                {
                    this.Request.Url = value;
                }
            }

            public string RequestType
            {
                set
                {
                    // Exact, case-sensitive match; any other value, including null or a lowercase
                    // name, sends a GET.
                    if (value == "POST")
                        this.Request.RequestType = CrestronSimplSharpNetHTTP.RequestType.Post;
                    else if (value == "PUT")
                        this.Request.RequestType = CrestronSimplSharpNetHTTP.RequestType.Put;
                    else if (value == "DELETE")
                        this.Request.RequestType = CrestronSimplSharpNetHTTP.RequestType.Delete;
                    else
                        this.Request.RequestType = CrestronSimplSharpNetHTTP.RequestType.Get;
                }
            }

            public byte[] ContentBytes
            {
                set
                {
                    this.Request.ContentBytes = value;
                }
            }

            public string ContentString
            {
                set
                {
                    this.Request.ContentString = value;
                }
            }

            public string ContentType
            {
                set
                {
                    this.Request.Header.ContentType = value;
                }
            }

            public void SetHeaderValue(string key, string value)
            {
                this.Request.Header.SetHeaderValue(key, value);
            }
        }

        protected class CrestronClientResponseHTTP : ICrestronClientResponse
        {
            private CrestronSimplSharpNetHTTP.HttpClientResponse _response;

            /// <summary>
            /// Read-only view over a library response; every getter reads straight through to it.
            /// </summary>
            public CrestronClientResponseHTTP(CrestronSimplSharpNetHTTP.HttpClientResponse response)
            {
                this._response = response;
            }

            public int Code
            {
                get
                {
                    return this._response.Code;
                }
            }

            public string FirstHeader
            {
                get
                {
                    return this._response.Header.FirstHeader;
                }
            }

            public byte[] ContentBytes
            {
                get
                {
                    return this._response.ContentBytes;
                }
            }

            public string ContentString
            {
                get
                {
                    return this._response.ContentString;
                }
            }

            /// <summary>
            /// Copies headers into the caller's dictionary by name; a name repeated in the
            /// response, such as several Set-Cookie lines, keeps only its last value.
            /// </summary>
            public void GetHeaders(Dictionary<string, string> outHeaders)
            {
                foreach (CrestronSimplSharpNetHTTP.HttpHeader httpHeader in this._response.Header)
                    outHeaders[httpHeader.Name] = httpHeader.Value;
            }
        }
    }
}
