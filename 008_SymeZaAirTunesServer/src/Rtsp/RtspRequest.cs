/*
 * Parses an RTSP request's lines into a method, a URI and a case-insensitive header map; the body
 * is attached afterwards through the Body property. The first line is split on spaces, and each
 * later line containing ': ' becomes a header, with a repeated key keeping its last value.
 * GetHeaderValue returns null rather than throwing when a header is absent, which RtspConnection
 * relies on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SymeZa.AirTunes.Server;

namespace SymeZa.AirTunes.Server.Rtsp {
    class RtspRequest {
        String mMethod;
        String mURI;
        IDictionary<String, String> mHeaders;
        byte[] mBody;
        
        public RtspRequest (IList<String> lines) {
            if (lines == null || lines.Count < 1) 
                throw new ProtocolException ("Not enough lines for RTSP request");
            String line = lines[0];
            String[] firstLineComponents = line.Split (new char[] { ' ' });
            // Example: "OPTIONS * RTSP/1.0" gives method OPTIONS and URI *, while a line with a
            // single word throws.
            if (firstLineComponents.Length < 2) throw new ProtocolException ("invalid RTSP request");
            String method = firstLineComponents[0];
            String uri = firstLineComponents[1];
            Dictionary<String, String> headers = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Count; i++) {
                line = lines[i];
                // The split is at the first ': ', so a value may contain more of them; a line such
                // as "Foo:bar" with no space is skipped.
                int colonIndex = line.IndexOf (": ", StringComparison.OrdinalIgnoreCase);
                if (colonIndex >= 0) {
                    String key = line.Substring (0, colonIndex);
                    String value = line.Substring (colonIndex + 2);
                    headers[key] = value;
                }
            }
            
            mMethod = method;
            mURI = uri;
            mHeaders = headers;

        }
        
        /// <summary>
        /// The headers are used as given, so lookups are case-insensitive only if the caller's
        /// dictionary is.
        /// </summary>
        public RtspRequest (String method, String URI, IDictionary<String, String> headers) {
            mMethod = method;
            mURI = URI;
            mHeaders = headers;
        }
        public String ContentType {
            get {
                if (mHeaders != null)
                    return GetHeaderValue ("Content-Type");
                return null;
            }
        }
        public String Method {
            get { return mMethod; }
        }
        public String URI {
            get { return mURI; }
        }
        public String GetHeaderValue (String key) {
            try {
                return mHeaders[key];
            } catch (System.Collections.Generic.KeyNotFoundException) {
                return null;
            }
        }
        public byte[] Body {
            get { return mBody; }
            set { mBody = value; }
        }
        public String BodyString {
            // Decodes the whole body as UTF-8; callers check Body for null first, as
            // RtspConnection does.
            get { return System.Text.Encoding.UTF8.GetString (mBody); }
        }
    }
}
