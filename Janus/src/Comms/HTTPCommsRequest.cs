/*
 * Base class for platform-specific HTTP requests. It holds the HTTPReq to send and leaves
 * send(timeout) to subclasses.
 */
namespace Janus.Comms
{
    public abstract class HTTPCommsRequest {
        public readonly HTTPReq Request;
        
        public abstract HTTPCommsResponse send(int timeout);

        public HTTPCommsRequest(HTTPReq request) {
            Request = request;
        }
    }
}
