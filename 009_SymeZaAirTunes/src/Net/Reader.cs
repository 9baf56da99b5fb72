/*
 * Reads one server response from a network stream: header lines are gathered up to the first empty
 * line and wrapped in a Response, then exactly Content-Length body bytes are read. Both stages go
 * through the same StreamLineReader, in that order.
 */
using System.Collections.Generic;
using System.Globalization;

namespace SymeZa.AirTunes.Net {
    internal class Reader {
        #region Fields (2) 

        readonly StreamLineReader mLineReader;
        readonly System.Net.Sockets.NetworkStream mNetStream;

        #endregion Fields 

        #region Constructors (1) 

        public Reader(System.Net.Sockets.NetworkStream netStream, SyncCloseSignaler closeSignaler) {
            mNetStream = netStream;
            mLineReader = new StreamLineReader(mNetStream, closeSignaler);
        }

        #endregion Constructors 

        #region Methods (3) 

        // Public Methods (1) 

        public Response ReadResponse() {
            Logger.Write("ReadResponse - reading lines");
            IList<string> lines = ReadResponseLines();
            Logger.Write("ReadResponse - got lines");
            
            return ResponseFromLines(lines);
        }

        // Private Methods (2) 

        Response ResponseFromLines(IList<string> lines) {
            
            Response rResponse = new Response(lines);

            // Convert.ToInt32 yields 0 for a null string, so a response without Content-Length
            // gets no body, and so does a zero or negative value; a non-numeric value throws
            // FormatException.
            int contentLength = System.Convert.ToInt32(rResponse.GetHeaderValue("Content-Length"), CultureInfo.InvariantCulture);

            if (contentLength > 0) {
                byte[] bytes = mLineReader.ReadBytes(contentLength);
                rResponse.Body = bytes;
            }
            return rResponse;
        }
        
        IList<string> ReadResponseLines() {
            List<string> lines = new List<string>();

            string line;
            // An empty line ends the headers and is not kept; a status line, a CSeq line and then
            // a blank line give two entries.
            while ((line = mLineReader.ReadLine()).Length > 0) {
                lines.Add(line);
            }
            return lines;
        }

        #endregion Methods 
    }
}
