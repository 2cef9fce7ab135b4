/*
 * Pairs a Crestron client response, which may be null, with the underlying failure.
 * HTTPCrestronRequest.send catches it and falls back to that response.
 */
using System;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net.Http;

namespace Janus.Comms
{
    internal class HTTPCrestronException : Exception 
    {
        public ICrestronClientResponse Response { get; private set; }
        public HTTPCrestronException(ICrestronClientResponse response, Exception innerException) : base(innerException.Message, innerException) {
            Response = response;
        }
    }
}
