/*
 * Implements a synchronous HTTP client on top of an abstract request factory: each call builds an
 * HTTPReq, and _sendRequest adds any stored session cookie, sends the request through the
 * HTTPCommsRequest that the subclass's CreateRequest returns, and answers a digest challenge by
 * resending once with an Authorization header from GenerateDigestHeaders. A session_id found in a
 * Set-Cookie response header is kept in SessionId and attached to later requests, so the client
 * carries state from call to call. Results come back either as the returned body (the
 * Get/Post/Put/Delete helpers) or through onReceivedFromServer (SendRequest), and failures are
 * routed to both error events. Initialise sets the credentials, switches digest handling on and
 * clears the session; until it runs, AutomaticallyProcessDigest stays false.
 */
namespace Janus.Comms
{
    using Debug = Janus.Debug.Debug;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using global::Crestron.SimplSharp.Cryptography;
    using Janus.Debug;
    using System.Net;

    public abstract class HTTPClientBase : ExtendedCommsInterface, HttpCommsInterface
    {
        /// <summary>
        /// Receives the HTTP status code, 0 for a null comms response or -1 for an exception with
        /// no response, plus the body or the exception text.
        /// </summary>
        public delegate void HttpErrorEventHandler(int statusCode, string content);
        // Use this DBG and pass a string to produce debug text in the HTTPClientX debug output. The argument can be changed to
        // callers' class name for more specific filtering
        protected static readonly Debug DBG = new Debug(typeof(HTTPClientBase).FullName);
        /// <summary>
        /// Set by Dispose(bool); overrides check it so their own cleanup runs only on the first
        /// dispose.
        /// </summary>
        protected bool _disposed = false;

        // Subclasses must define this. The default option can be found in HTTPCrestronRequest, but this abstraction exists because those
        // might not always be the ideal option.
        protected abstract HTTPCommsRequest CreateRequest(HTTPReq request);
        
        internal void Debug(string str) { DBG.d(str); }
        internal void Verbose(string str) { DBG.v(str); }

        /* Authentication and Authorization */
        protected string Username { get; private set; }
        protected string Password { get; private set; }
        protected string ContentType { get; private set; }
        /// <summary>
        /// Every Initialise overload sets this to true; while it is false, digest challenges are
        /// not answered and the challenge response is passed on as it is.
        /// </summary>
        public bool AutomaticallyProcessDigest { get; set; }
        /// <summary>
        /// Holds the session_id value taken from a Set-Cookie response; while it is non-null it is
        /// added to the Cookie header of each request, and it is cleared before a digest retry and
        /// by Initialise or ClearSessionCookie.
        /// </summary>
        protected string SessionId { get; set; }

        public void Initialise(string userName, string password)
        {
            Initialise(userName, password, null);
        }

        public void Initialise(string contentType)
        {
            Initialise(null, null, contentType);
        }

        /// <summary>
        /// Every overload ends here, so any call replaces all three values, turns digest processing
        /// back on and forgets the session; the shorter overloads set the values they do not take
        /// to null.
        /// </summary>
        public void Initialise(string userName, string password, string contentType)
        {
            Username = userName;
            Password = password;
            ContentType = contentType;
            AutomaticallyProcessDigest = true;
            SessionId = null;
        }

        /// <summary>
        /// Affects only the next request; a later Set-Cookie carrying session_id sets it again.
        /// </summary>
        public void ClearSessionCookie()
        {
            this.SessionId = null;
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The base implementation only records that disposal happened; overrides release their own
        /// resources and then call it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
            }
        }
        
        /* Public Methods */

        protected Dictionary<string, string> GenerateDigestHeaders(HTTPReq req, string realm, string nonce, string qop)
        {
            Uri u = new Uri(req.Url);
            string uri = u.PathAndQuery;

            MD5 md5 = MD5.Create();
            // HTTP Digest with qop: HA1 = MD5(user:realm:password), HA2 = MD5(method:uri),
            // response = MD5(HA1:nonce:nc:cnonce:qop:HA2), each hash joined as lowercase hex; a
            // null Method is hashed as GET.
            byte[] hash1 = md5.ComputeHash(UTF8Encoding.UTF8.GetBytes(Username + ":" + realm + ":" + Password));
            byte[] hash2 = md5.ComputeHash(UTF8Encoding.UTF8.GetBytes((req.Method ?? "GET") + ":" + uri));
            string cnonce = GenerateRandomNonce();
            // Each challenge is answered once with a fresh client nonce, so the nonce count is
            // always that of a first use.
            string nc = "00000001";
            byte[] hash3 = md5.ComputeHash(UTF8Encoding.UTF8.GetBytes(GetHexString(hash1) + ":" + nonce + ":" + nc + ":" + cnonce + ":" + qop + ":" + GetHexString(hash2)));
            string response = GetHexString(hash3);

            Dictionary<string, string> headers = new Dictionary<string, string>();
            // The request's headers are copied into a new dictionary before Authorization is set
            // over any existing one; _sendRequest then replaces req.Headers with the result.
            foreach (KeyValuePair<string, string> f in req.Headers)
                headers.Add(f.Key, f.Value);

            headers["Authorization"] = "Digest username=\"" + Username + "\",realm=\"" + realm + "\",nonce=\"" + nonce
                + "\",uri=\"" + uri + "\",qop=\"" + qop + "\",nc=" + nc + ",cnonce=\"" + cnonce + "\",response=\"" + response + "\"";
            headers["Xsess"] = "y";

            return headers;
        }

        /// <summary>
        /// Two lowercase hex digits per byte, e.g. {0x0A, 0xFF} gives "0aff", which is the form the
        /// digest calculation hashes and sends.
        /// </summary>
        protected string GetHexString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }
        /// <summary>
        /// Four random bytes are read as an unsigned integer and written as uppercase hex without
        /// padding, so the cnonce is 1 to 8 characters long, e.g. 255 gives "FF".
        /// </summary>
        protected string GenerateRandomNonce()
        {
            byte[] bytes = new byte[4];
            new RNGCryptoServiceProvider().GetBytes(bytes);
            return BitConverter.ToUInt32(bytes, 0).ToString("X");
        }
        /// <summary>
        /// The response goes out through onReceivedFromServer, no headers are returned, and
        /// failures reach only the error events.
        /// </summary>
        public void SendRequest(HTTPReq request, int timeout)
        {
            _sendRequest(request, timeout, true, out UNUSED_HEADERS);
        }

        /// <summary>
        /// Case-insensitive match on the header names whose values carry credentials or session
        /// ids; used only to print those values as *** in the verbose header dumps.
        /// </summary>
        private static bool IsSensitiveHeader(string key)
        {
            return string.Equals(key, "Authorization", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "Cookie", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "Set-Cookie", StringComparison.OrdinalIgnoreCase);
        }

        private static Dictionary<string, string> UNUSED_HEADERS = new Dictionary<string, string>();
        // Perform the request (sync)
        private string _sendRequest(HTTPReq request, int timeout, bool callbacks, out Dictionary<string, string> responseHeaders)
        {
            // With callbacks true, the response is raised on onReceivedFromServer and the method
            // returns resp, which is still null; with callbacks false, it returns the body and
            // hands out the response headers. Every failure returns null and leaves
            // responseHeaders as UNUSED_HEADERS.
            string resp = null;
            responseHeaders = UNUSED_HEADERS;

            try
            {
                // The cookie and digest changes below are made on this copy; error reports still
                // name the caller's request.
                HTTPReq req = request.Copy();

                // Use session cookie if present
                if (SessionId != null)
                {
                    // Adds the session only when the Cookie header lacks it: "a=1" becomes
                    // "a=1;session_id=X", while a header that starts with session_id= or contains
                    // ;session_id= is left alone, whatever value it holds.
                    if (!req.Headers.ContainsKey("Cookie"))
                        req.Headers.Add("Cookie", "session_id=" + SessionId);
                    else
                    {
                        string currentCookieString = req.Headers["Cookie"];
                        // Check if cookie already contains the session info
                        if (currentCookieString.IndexOf(";session_id=") < 0 && currentCookieString.IndexOf("session_id=") != 0)
                            req.Headers["Cookie"] = currentCookieString + ";session_id=" + SessionId;
                        // Else do nothing as we have the session cookie already
                    }
                    Debug("Set cookie header for existing session");
                }

                Verbose("To Fetch: " + req.Url);
                if (req.Headers.Count > 0)
                {
                    Verbose("Request headers:");
                    foreach (KeyValuePair<string, string> pair in req.Headers)
                        Verbose("Key=" + pair.Key + ", Value=" + (IsSensitiveHeader(pair.Key) ? "***" : pair.Value));
                }

                HTTPCommsRequest _request = CreateRequest(req);
                Verbose("About to send: " + req.Url);
                // The timeout is passed straight to send; the Get/Post/Put/Delete helpers always
                // pass 0.
                HTTPCommsResponse r = _request.send(timeout);
                Verbose("Response: " + (r == null ? "null" : r.StatusMessage));

                // A null response is reported with code 0 directly to both events rather than
                // through reportHttpError, since there is no exception text.
                if (r == null)
                {
                    if (onHttpError != null)
                        onHttpError(0, null);
                    if (onReceivedHttpError != null)
                        onReceivedHttpError(request, 0, "Null comms response");
                    return null;
                }

                if (r.Headers.Count > 0)
                {
                    Verbose("Response headers:");
                    foreach (KeyValuePair<string, string> pair in r.Headers)
                        Verbose("Key=" + pair.Key + ", Value=" + (IsSensitiveHeader(pair.Key) ? "***" : pair.Value));
                }

                // Authenticate with digest
                if (AutomaticallyProcessDigest)
                {
                    // A challenge is answered only when the response carries no Authorization
                    // header; the X-prefixed header wins when both are present.
                    if (r.Headers.ContainsKey("XWWW-Authenticate") ||
                        r.Headers.ContainsKey("WWW-Authenticate"))
                    {
                        // Perform authentication if not already and nothing went wrong that we can handle
                        if (!r.Headers.ContainsKey("Authorization"))
                        {
                            // Get WWW authentication values
                            string wwwAuthenticateValue;
                            if (r.Headers.ContainsKey("XWWW-Authenticate"))
                                wwwAuthenticateValue = r.Headers["XWWW-Authenticate"];
                            else
                                wwwAuthenticateValue = r.Headers["WWW-Authenticate"];
                            // Example: realm="cam", nonce="ab,c", qop="auth,auth-int" splits only
                            // on commas outside quotes, giving realm=cam, nonce=ab,c and
                            // qop=auth,auth-int, with keys trimmed and quotes stripped. A part
                            // without '=', a repeated key, or a missing realm, nonce or qop
                            // throws, and the general catch reports it as -1.
                            wwwAuthenticateValue = wwwAuthenticateValue.Replace("Digest ", "");
                            // Parse into key=value pairs
                            var digestValues = Regex
                               .Split(wwwAuthenticateValue, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)")      // Split string on each ',' outside quotes
                               .Select(value => value.Split(new char[] { '=' }, 2)) // Split on the first '=' to produce key, value pairs
                               .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Replace("\"", "")); // Convert to dictionary

                            // Resend request with digest
                            req = r.CommsRequest.Request;
                            // Make sure to not send old session cookie with new authentication request
                            SessionId = null;
                            req.Headers.Remove("Cookie");
                            // Only the first offered qop is used, e.g. auth,auth-int gives auth.
                            // The retry is sent once, and its response replaces r for the cookie
                            // and reporting steps without being checked for another challenge.
                            req.Headers = GenerateDigestHeaders(req, digestValues["realm"], digestValues["nonce"], digestValues["qop"].Split(',')[0].Trim()); // the first qop offered
                            Debug("Resending request with authentication");
                            _request = CreateRequest(req);
                            r = _request.send(timeout);
                        }
                    }
                }

                // Pick out cookie header and save
                if (r.Headers.ContainsKey("Set-Cookie"))
                {
                    // Example: "session_id=abc; Path=/" gives the keys session_id and " Path".
                    // Keys are not trimmed, and spaces are removed only from values, so session_id
                    // is found when it comes first or follows ';' with no space; a repeated name
                    // throws and is reported as -1.
                    string cookieFromServer = r.Headers["Set-Cookie"];
                    // Get cookies from set cookie header
                    var cookieData = cookieFromServer
                               .Split(';')      // Split string on ';'
                               .Select(value => value.Split(new char[] { '=' }, 2)) // Split on the first '=' to produce key, value pairs
                               .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1].Replace(" ", "") : ""); // Convert to dictionary
                    if (cookieData.ContainsKey("session_id"))
                    {
                        SessionId = cookieData["session_id"];
                        Verbose("Session cookie set");
                    }
                }


                // Report back to the client
                if (callbacks)
                {
                    if (onReceivedFromServer != null)
                        onReceivedFromServer(r);
                }
                else
                {
                    // This is the synchronous path, so onReceivedFromServer is not raised here.
                    responseHeaders = r.Headers;
                    return r.getBody();
                }

            }
            catch (HTTPCommsException e)
            {
                Janus.Debug.Debug.LogException(e);
                // A thrown HTTP error that has a response reports its status and body; one without
                // a response is reported like any other exception, as -1.
                if (e.Response == null)
                    reportHttpError(request, -1, null, e);
                else
                {
                    reportHttpError(request, e.Response.StatusCode, e.Response.getBody(), e);
                }
            }
            catch (Exception e)
            {
                // Any other failure, including a malformed challenge or Set-Cookie header, is
                // reported as -1 with the exception text.
                Janus.Debug.Debug.LogException(e);
                reportHttpError(request, -1, null, e);
            }
            return resp;
        }
        /// <summary>
        /// Synchronous GET with a timeout argument of 0; a null headers argument selects the
        /// HTTPReq constructor without headers.
        /// </summary>
        public string GetRequest(string url, Dictionary<string, string> headers)
        {
            Dictionary<string, string> _;
            return GetRequest(url, headers, out _);
        }
        public string GetRequest(string url, Dictionary<string, string> headers, out Dictionary<string, string> respHeaders)
        {
            return _sendRequest(headers == null ? new HTTPReq("GET", url) : new HTTPReq("GET", url, headers), 0, false, out respHeaders);
        }

        public string PostRequest(string url, string postData)
        {
            return PostPutRequest("POST", url, postData, null);
        }

        public string PostRequest(string url, string postData, Dictionary<string, string> headers)
        {
            return PostPutRequest("POST", url, postData, headers);
        }

        public string PutRequest(string url, string postData)
        {
            return PostPutRequest("PUT", url, postData, null);
        }

        public string PutRequest(string url, string postData, Dictionary<string, string> headers)
        {
            return PostPutRequest("PUT", url, postData, headers);
        }


        public string DeleteRequest(string url, Dictionary<string, string> headers)
        {
            Dictionary<string, string> _;
            return DeleteRequest(url, headers, out _);
        }
        public string DeleteRequest(string url, Dictionary<string, string> headers, out Dictionary<string, string> respHeaders)
        {
            return _sendRequest(headers == null ? new HTTPReq("DELETE", url) : new HTTPReq("DELETE", url, headers), 0, false, out respHeaders);
        }


        /// <summary>
        /// Builds the request from the method name and body and sends it synchronously; the
        /// response headers are not passed back to the caller.
        /// </summary>
        public string PostPutRequest(string type, string url, string postData, Dictionary<string, string> headers)
        {
            HTTPReq req = new HTTPReq(type, url, headers);
            req.Body = postData;

            return _sendRequest(req, 0, false, out UNUSED_HEADERS );
        }

        /* Client Hooks. HTTP doesn't actually need most of these yet but they exist for the time when they are needed. */

        public void Connect()
        {
            // Connect and Disconnect open nothing; they only raise onConnectionStatusChanged, and
            // IsConnected always reports true.
            if (onConnectionStatusChanged != null)
                onConnectionStatusChanged(true);
        }
        public void Disconnect()
        {
            if (onConnectionStatusChanged != null)
                onConnectionStatusChanged(false);
        }
        public bool IsConnected { get { return true; } }


        /* Implement the ExtendedCommsInterface. (And the HttpCommsInterface) */
        public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
        public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;
        [Obsolete("Please use onReceivedHttpError and MessageHandlerHTTP instead")]
        public event HttpErrorEventHandler onHttpError;
        public event ReceivedFromHTTPEventHandler onReceivedFromServer;
        public event ErrorFromHTTPEventHandler onReceivedHttpError;
        /// <summary>
        /// The bytes are decoded as ASCII and used as the URL of a GET without headers; a non-empty
        /// body is raised on onReceivedFromNetwork as ASCII bytes, so characters outside ASCII
        /// arrive as '?'.
        /// </summary>
        public void SendData(byte[] data)
        {
            // Not sure if ASCII is correct
            String url = Encoding.ASCII.GetString(data, 0, data.Length);

            string resp = GetRequest(url, null);
            if (resp != null && resp.Length > 0 && onReceivedFromNetwork != null)
                onReceivedFromNetwork(Encoding.ASCII.GetBytes(resp));
        }
        /// <summary>
        /// Sends an HTTPMsg according to its Method, matched exactly and case-sensitively against
        /// POST, PUT, GET and DELETE; any other method, or an object that is not an HTTPMsg, is
        /// ignored, and a null or empty body raises nothing.
        /// </summary>
        public void SendData(object data)
        {
            // Different protocol
            HTTPMsg msg = data as HTTPMsg;
            if (msg != null)
            {
                switch (msg.Method)
                {
                    case ("POST"):
                        {
                            string resp = PostRequest(msg.Url, msg.Data, msg.Headers);
                            if (resp != null && resp.Length > 0 && onReceivedFromNetwork != null)
                                onReceivedFromNetwork(Encoding.ASCII.GetBytes(resp));
                            break;
                        }
                    case ("PUT"):
                        {
                            string resp = PutRequest(msg.Url, msg.Data, msg.Headers);
                            if (resp != null && resp.Length > 0 && onReceivedFromNetwork != null)
                                onReceivedFromNetwork(Encoding.ASCII.GetBytes(resp));
                            break;
                        }
                    case ("GET"):
                        {
                            string resp = GetRequest(msg.Url, msg.Headers);
                            if (resp != null && resp.Length > 0 && onReceivedFromNetwork != null)
                                onReceivedFromNetwork(Encoding.ASCII.GetBytes(resp));
                            break;
                        }
                    case ("DELETE"):
                        {
                            string resp = DeleteRequest(msg.Url, msg.Headers);
                            if (resp != null && resp.Length > 0 && onReceivedFromNetwork != null)
                                onReceivedFromNetwork(Encoding.ASCII.GetBytes(resp));
                            break;
                        }
                }
            }
        }

        /* Debug/Support */
        private void reportHttpError(HTTPReq req, int code, string content, Exception e)
        {
            // A negative code marks an exception without a response, so the exception text
            // replaces the content; both error events then get the same code and content.
            if (code < 0)
            {
                content = e.ToString();
                Debug("HTTP Exception: Null response sent: " + content);
            }
            else
                Debug("HTTP " + code + " Exception: " + e.ToString());
            if (onHttpError != null)
                onHttpError(code, content);
            if (onReceivedHttpError != null)
                onReceivedHttpError(req, code, content);
            Debug("...in response to: " + req.Method + " " + req.Url);
        }
    }
}
