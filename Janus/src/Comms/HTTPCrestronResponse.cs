/*
 * Wraps a Crestron client response as an HTTPCommsResponse. The status code, the client's
 * FirstHeader field and the headers are copied at construction, while the content is read lazily.
 * getBytes fetches and caches the raw bytes, and getBody shares that cache. getBody decodes the
 * bytes once, using the charset named in Content-Type when the platform knows it and
 * Comms.BYTE_ENCODING otherwise. It then caches the text; when there are no bytes or decoding
 * fails it returns null and retries on the next call.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using Crestron.SimplSharp.Net.Http;

namespace Janus.Comms
{
    internal class HTTPCrestronResponse : HTTPCommsResponse 
    {
        protected PrintDebug _debug;
        protected ICrestronClientResponse _httpResp;
        protected byte[] _bytes;
        protected string _body;

        public HTTPCrestronResponse(PrintDebug debug, HTTPCommsRequest req, ICrestronClientResponse httpResp) : base(req) {
            _debug = debug;
            _httpResp = httpResp;
            StatusCode = httpResp.Code;
            StatusMessage = httpResp.FirstHeader; // TechDoc 2100-494 v1.4 in fact suggests that this field contains the 
                                                  // HTTP status message. However in reality it seems to give us the 
                                                  // first header. Not sure - but we do need to know the status message
            httpResp.GetHeaders(Headers);  
        }

        public override byte[] getBytes() {
            // The fetch happens once and is shared with getBody through the same _bytes field.
            if (_bytes == null) {
                _bytes = _httpResp.ContentBytes;
            }
            return _bytes;
        }
      
        public override string getBody() {
            if (_body == null) {
                if (_bytes == null) {
                    _bytes = _httpResp.ContentBytes;
                }
                if (_bytes != null) {
                    Encoding enc = Comms.BYTE_ENCODING;
                    string contentType;
                    // Headers uses the default case-sensitive comparer, so only these three
                    // spellings are tried; "CONTENT-TYPE", for example, would be missed.
                    if (Headers.TryGetValue("Content-Type", out contentType) || 
                        Headers.TryGetValue("Content-type", out contentType) || 
                        Headers.TryGetValue("content-type", out contentType)) {
                        // A content type has been found, check for a character set. This will override the default encoding
                        Match m = Regex.Match(contentType, "charset\\s*=\\s*([^;]+)");
                        // The lookup only finds a lower-case "charset" key, and the capture runs
                        // up to the next semicolon.
                        if (m.Success) {
                            string newEnc = m.Groups[1].Value;
                            // Turns a hyphenless name into its hyphenated form: "UTF8" matches
                            // here and becomes "utf-8", while "utf-8" itself is left as is.
                            m = Regex.Match(newEnc, "^utf([0-9]+)$", RegexOptions.IgnoreCase);
                            if (m.Success) {
                                newEnc = "utf-" + m.Groups[1].Value;
                            }
                            // An encoding name the platform rejects is logged, and the default
                            // encoding stays in effect.
                            try {
                                enc = Encoding.GetEncoding(newEnc);
                            } catch(Exception e) {
#pragma warning disable CS0618
                                Debug.Debug.LogException(e);
#pragma warning restore CS0618
                                _debug("Unsupported encoding: " + newEnc);
                            }
                        }
                    }
                    // If decoding throws, _body stays null, so this call returns null and a later
                    // call tries again.
                    try {
                        _body = enc.GetString(_bytes, 0, _bytes.Length);
                    } catch(Exception e) {
#pragma warning disable CS0618
                        Debug.Debug.LogException(e);
#pragma warning restore CS0618
                        _debug("Unable to decode data: " + e.ToString());
                    }
                }
            }
            return _body;
        }
    }
}
