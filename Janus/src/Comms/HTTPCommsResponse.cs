/*
 * Base class for HTTP responses that stay tied to the request that produced them. Subclasses fill
 * in StatusCode, StatusMessage and Headers, and supply the content as raw bytes or decoded text.
 */
using System.Collections.Generic;

namespace Janus.Comms
{
    public abstract class HTTPCommsResponse : HTTPResp {
        public readonly HTTPCommsRequest CommsRequest;
	    public HTTPReq Request { get {
            return CommsRequest.Request;
        } }
	    public int StatusCode { get; protected set; }
	    public string StatusMessage { get; protected set; }
	    public Dictionary<string,string> Headers { get; protected set; }

        public abstract byte[] getBytes();

        public abstract string getBody();
        
        public HTTPCommsResponse(HTTPCommsRequest request) {
            CommsRequest = request;
            // The base constructor runs before any subclass constructor body, so Headers is
            // already an empty dictionary, never null, when a subclass starts filling it.
            Headers = new Dictionary<string,string>();
        }
    }
}
