/*
 * Wraps a Crestron HttpServer listening on one port. Requests go either straight to a caller's
 * OnHttpRequestHandler or, through a private callback, to an IServerRequestHandler. Initialise
 * sets the port, subscribes the handler and opens the server, so it must come before any request;
 * StopListener closes it.
 */
using Crestron.SimplSharp;                          				// For Basic SIMPL# Classes
using Crestron.SimplSharp.CrestronSockets;
using Crestron.SimplSharp.Net;
using Crestron.SimplSharp.Net.Http;
using Janus;
using Janus.Debug;

namespace Janus.Comms
{
    public class HTTPServer
	{
        protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(HTTPServer).FullName);

		IServerRequestHandler _requestHandler;
		HttpServer _server;

		public HTTPServer() {
		    _server = new HttpServer();
		}
		
		public void Initialise(int portNum, OnHttpRequestHandler handler) {
		    _server.Port = portNum;
		    // Each Initialise call adds one more subscription to OnHttpRequest, and none is
		    // removed here.
		    _server.OnHttpRequest += handler;
		    _server.Open();
		}

	    private void OnLocalRequestHandler(object sender, OnHttpRequestArgs e) {
	        _requestHandler.HandleResponse(e);
	    }
	    
		public void Initialise(int portNum, IServerRequestHandler handler) {
		    _server.Port = portNum;
		    _requestHandler = handler;
		    // The handler is stored before subscribing and opening, so it is in place when the
		    // first request arrives.
		    _server.OnHttpRequest += OnLocalRequestHandler;
		    _server.Open();
		}
		
		public void StopListener() {
		    _server.Close();
		}
	}
}
