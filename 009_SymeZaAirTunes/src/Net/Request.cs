/*
 * Builds an RTSP/1.0 request and turns it into wire bytes: a request line, one "Key: Value" line
 * per header, a blank line and the optional body. Setting a body also sets Content-Type and
 * Content-Length, so the header matches what Data writes. SetDigestAuth reads realm and nonce from
 * a server response's WWW-Authenticate header and adds an Authorization header. It hashes the
 * current Method and URI, so those must be set before it is called and not changed after.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SymeZa.AirTunes.Net {
    internal class Request {
        #region Fields

        /// <summary>
        /// Header lines are written in this dictionary's enumeration order.
        /// </summary>
        IDictionary<string,string> mHeaders;
        string mMethod;
        string mURI;
        byte[] mBody;
        
        #endregion

        #region Constructors

        public Request() {
            mHeaders = new Dictionary<string,string>();
        }

        public Request(string method, string URI) : this() {
            mMethod = method;
            mURI = URI;
        }

        /// <summary>
        /// The given dictionary is stored, not copied, so later SetHeaderValue and SetDigestAuth
        /// calls write into the caller's dictionary.
        /// </summary>
        public Request(string method, string URI, IDictionary<string,string> headers) {
            mMethod = method;
            mURI = URI;
            mHeaders = headers;
        }

        #endregion

        #region Properties

        public string Method {
            get { return mMethod; }
            set { mMethod = value; }
        }

        public string URI {
            get { return mURI; }
            set { mURI = value; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns null for an absent key instead of throwing, so callers test for null.
        /// </summary>
        public string GetHeaderValue(string key) {
            try {
                return mHeaders[key];
            } catch(KeyNotFoundException) {
                return null;
            }
        }

        /// <summary>
        /// Indexer assignment adds or overwrites, so setting a key twice keeps only the last value.
        /// </summary>
        public void SetHeaderValue(string key, string value) {
            mHeaders[key] = value;
        }

        public void SetBody(string strVal, string mimeType) {
            mBody = Encoding.UTF8.GetBytes(strVal);
            SetHeaderValue("Content-Type", mimeType);
            // The length counts UTF-8 bytes, not characters: "é" gives Content-Length 2.
            SetHeaderValue("Content-Length",mBody.Length.ToString(CultureInfo.InvariantCulture));
        }

        public void SetBody(byte[] byteVal, string mimeType) {
            mBody = byteVal;
            SetHeaderValue("Content-Type", mimeType);
            SetHeaderValue("Content-Length", mBody.Length.ToString(CultureInfo.InvariantCulture));
        }
        
        public byte[] Data {
            get {
                StringBuilder sb = new StringBuilder();
                string requestLine = string.Format(CultureInfo.InvariantCulture,
                                                   "{0} {1} {2}\r\n",
                                                   mMethod,
                                                   mURI,
                                                   "RTSP/1.0");
                sb.Append(requestLine);
                
                //do our headers
                foreach(KeyValuePair<string,string> kvp in mHeaders) {
                    sb.AppendFormat(CultureInfo.InvariantCulture,
                                    "{0}: {1}\r\n",
                                    kvp.Key,
                                    kvp.Value);
                }
                // The empty line ends the header block and is always written, even without a body.
                sb.Append("\r\n");
                
                byte[] headBytes = Encoding.UTF8.GetBytes(sb.ToString());
                // The buffer holds the header bytes plus the body length, with a null body
                // counting as zero; the body is copied right after the blank line.
                byte[] data = new byte[headBytes.Length + (mBody == null ? 0 : mBody.Length)];
                Array.Copy(headBytes,data,headBytes.Length);
                if(mBody != null) {
                    Array.Copy(mBody, 0, data, headBytes.Length, mBody.Length);
                }
                return data;
            }
        }

        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            string requestLine = string.Format(CultureInfo.InvariantCulture,
                                               "{0} {1} {2}\r\n",
                                               mMethod,
                                               mURI,
                                               "RTSP/1.0");
            sb.Append(requestLine);

            //do our headers
            foreach(KeyValuePair<string,string> kvp in mHeaders) {
                sb.AppendFormat(CultureInfo.InvariantCulture,
                                "{0}: {1}\r\n",
                                kvp.Key,
                                kvp.Value);
            }

            // Unlike Data, the blank line is only added when a body exists, and a body that is not
            // text is shown as a placeholder rather than decoded.
            if(mBody != null && mBody.Length > 0) {
                sb.Append("\r\n");
                if(mHeaders.ContainsKey("Content-Type") && mHeaders["Content-Type"].StartsWith("text/", System.StringComparison.Ordinal))
                    sb.Append(Encoding.UTF8.GetString(mBody));
                else
                    sb.Append("-- data ommitted --");
            }
            
            return sb.ToString();
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Returns the text between the first s1 and the next s2 after it, or null when s1 is
        /// absent; for 'Digest realm="x", nonce="n1"' with s1 'nonce="' and s2 '"', the result is
        /// n1.
        /// </summary>
        static string SubstringBetweenTwo(string input, string s1, string s2) {
            int index1 = input.IndexOf(s1, System.StringComparison.Ordinal);
            if(index1 == -1) {
                return null;
            }
            int index2 = input.IndexOf(s2, (index1 + s1.Length + 1), System.StringComparison.Ordinal);
            if(index2 == -1) {
                return input.Substring(index1);
            }
            return input.Substring(index1 + s1.Length, index2 - (index1 + s1.Length));
        }

        /// <summary>
        /// MD5 of the UTF-8 bytes written as 32 hex digits, two per byte; lowercase uses "x2" and
        /// otherwise "X2".
        /// </summary>
        string ComputeHash(string str, bool lowercase) {
            MD5 md5 = MD5.Create();
            byte[] strBytes = Encoding.UTF8.GetBytes(str);
            byte[] hash = md5.ComputeHash(strBytes);
            
            StringBuilder hashSB = new StringBuilder();
            for(int i=0; i<hash.Length; ++i) {
                if (lowercase) 
                    hashSB.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                else
                    hashSB.Append(hash[i].ToString("X2", CultureInfo.InvariantCulture));
            }

            return hashSB.ToString();
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Throws RtspAuthorizationException when either credential is null, and
        /// RtspProtocolException when the response lacks a WWW-Authenticate header or the header
        /// does not start with Digest.
        /// </summary>
        public void SetDigestAuth(Response response, string username, string password, bool lowercase) {
            if(username == null || password == null) {
                throw new RtspAuthorizationException(this, response);
            }

            string authenticateHeader = response.GetHeaderValue("WWW-Authenticate");
            if(string.IsNullOrEmpty(authenticateHeader)) {
                throw new RtspProtocolException("Expected WWW-Authentication header wasn't found");
            }
            if(!authenticateHeader.StartsWith("Digest", System.StringComparison.Ordinal)) {
                throw new RtspProtocolException("Expected WWW-Authentication Digest wasn't found");
            }

            string realm = SubstringBetweenTwo(authenticateHeader, "realm=\"", "\"");
            string nonce = SubstringBetweenTwo(authenticateHeader, "nonce=\"", "\"");

            // HA1 = MD5(username:realm:password); user "u", realm "r" and password "p" hash the
            // string "u:r:p".
            string hashOne = string.Format(CultureInfo.InvariantCulture,"{0}:{1}:{2}", username,realm,password);
            hashOne = ComputeHash(hashOne, lowercase);

            // HA2 = MD5(method:uri), taken from this request's own fields.
            string hashTwo = string.Format(CultureInfo.InvariantCulture, "{0}:{1}", this.Method, this.URI);
            hashTwo = ComputeHash(hashTwo, lowercase);

            // Final digest = MD5(HA1:nonce:HA2); no qop or cnonce fields are included.
            string digestResponse = string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}", hashOne, nonce, hashTwo);
            digestResponse = ComputeHash(digestResponse, lowercase);

            // The header repeats username, realm, nonce and URI in clear so the server can redo
            // the same three hashes.
            string authValue = string.Format(CultureInfo.InvariantCulture, "Digest username=\"{0}\", " +
                                                                           "realm=\"{1}\", " +
                                                                           "nonce=\"{2}\", " +
                                                                           "uri=\"{3}\", " +
                                                                           "response=\"{4}\"",
                                                                           username, 
                                                                           realm,
                                                                           nonce,
                                                                           this.URI,
                                                                           digestResponse);

            // This replaces any earlier Authorization header, so the method can be called again
            // after a new challenge.
            SetHeaderValue("Authorization", authValue);
        }
        #endregion
    }
}
