/*
 * Parses an RTSP response from its text lines into a status code, reason phrase and headers, and
 * rebuilds a readable text form in ToString. The constructor reads the status line and header
 * lines; the body is not parsed from the lines and only arrives through the Body setter. Header
 * lookup ignores letter case because the dictionary uses an ordinal case-insensitive comparer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

namespace SymeZa.AirTunes.Net
{
    class Response
    {
        #pragma warning disable 169
        private int mStatusCode;
        private string mReasonPhrase;
        private IDictionary<string, string> mHeaders;
        private byte[] mBody;
        #pragma warning restore 169

        #region Constructors
        public Response(IList<string> lines)
        {
            // A null or empty list has no status line to parse.
            if (lines == null || lines.Count < 1)
            {
                throw new ApplicationException("Not enough lines for RTSP response");
            }

            string line = lines[0];

            // Splitting on runs of spaces and tabs, "RTSP/1.0 200 OK" yields three chunks; only
            // the third becomes the reason phrase, so "454 Session Not Found" keeps just
            // "Session".
            string[] chunks = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (chunks.Length < 3)
            {
                throw new ApplicationException("Invalid RTSP response status");
            }

            // A non-numeric status code makes Int32.Parse throw FormatException.
            int newStatusCode = Int32.Parse(chunks[1], CultureInfo.InvariantCulture);
            string newReasonPhrase = chunks[2];

            var newHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Starts at one to skip the status line and stops at the first empty line, which ends
            // the header block.
            for (int i = 1; i < lines.Count; i++)
            {    // header lines
                line = lines[i];
                if (line.Length == 0)
                {
                    break;
                }
                // Lines without ": " are skipped; a repeated header key keeps the last value.
                int index = line.IndexOf(": ", StringComparison.Ordinal);
                if (index >= 0)
                {
                    string key = line.Substring(0, index);
                    string value = line.Substring(index + 2);
                    newHeaders[key] = value;
                }
            }

            mStatusCode = newStatusCode;
            mReasonPhrase = newReasonPhrase;
            mHeaders = newHeaders;
        }
        #endregion

        public override string ToString()
        {
            string desc = string.Format(CultureInfo.InvariantCulture, "RTSP/1.0 {0} {1}\r\n", mStatusCode, mReasonPhrase);
            if (mHeaders != null)
            {
                foreach (KeyValuePair<string, string> pair in mHeaders)
                {
                    desc = desc + string.Format(CultureInfo.InvariantCulture, "{0}: {1}\r\n", pair.Key, pair.Value);
                }
            }
            // Content-Length is computed from Body here rather than taken from the headers; text
            // bodies are decoded as UTF-8 and others are replaced by a placeholder.
            if (mBody != null && mBody.Length > 0)
            {
                desc = desc + string.Format(CultureInfo.InvariantCulture, "Content-Length: {0}\r\n", mBody.Length);
                if (mHeaders.ContainsKey("Content-Type") && mHeaders["Content-Type"].StartsWith("text/", StringComparison.OrdinalIgnoreCase))
                {
                    desc = desc + Encoding.UTF8.GetString(mBody);
                }
                else
                {
                    desc = desc + "--- data ommitted ---";
                }
            }
            return desc;
        }

        #region Accessors
        public int StatusCode
        {
            get { return mStatusCode; }
        }

        public string ReasonPharse
        {
            get { return mReasonPhrase; }
        }

        /// <summary>
        /// Returns null for a header that is absent; keys are matched in any letter case.
        /// </summary>
        public string GetHeaderValue(string key)
        {
            try
            {
                if (mHeaders.ContainsKey(key))
                {
                    return mHeaders[key];
                }
                return null;
            }
            catch (KeyNotFoundException)
            {
                return null;
            }
        }

        public byte[] Body
        {
            get { return mBody; }
            set { mBody = value; }
        }

        /// <summary>
        /// Throws ArgumentNullException while Body has not been set.
        /// </summary>
        public string GetBodyAsString
        {
            get { return Encoding.UTF8.GetString(mBody); }
        }
        #endregion
    }
}
