/*
 * Wraps a failure from sending an HTTP request. It keeps the inner exception's message and any
 * response the transport had, which may be null.
 */
using System;
using Crestron.SimplSharp;

namespace Janus.Comms
{
    internal class HTTPCommsException : Exception 
    {
        public HTTPCommsResponse Response { get; private set; }
        public HTTPCommsException(HTTPCommsResponse response, Exception innerException) : base(innerException.Message, innerException) {
            Response = response;
        }
    }
}
