using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.IO;
namespace SymeZa.AirTunes.Server.IPNetworking {
    ////////NOTE: This class is no re-enterant, calling ReadLine on one thread and ReadBytes on another with the same line reader will be bad
    internal class StreamLineReader {
        /// <summary>
        /// Leftover bytes persist between calls, so ReadLine and ReadBytes consume the same data in
        /// arrival order.
        /// </summary>
        private NetworkStream mStream;
        private byte[] mBuffer;
        private SyncCloseSignaler mCloseSignaler;
        public StreamLineReader (NetworkStream stream, SyncCloseSignaler closeSignaler) {
            mStream = stream;
            mCloseSignaler = closeSignaler;
        }
        
        /// <summary>
        /// Blocks until a full CRLF line is buffered. IOExceptions become
        /// AirTunesConnectionClosedException, but SyncClosedException passes through unchanged.
        /// </summary>
        public string ReadLine () {
            string readString = null;
            while ((readString = ReadLineFromBuffer()) == null) {
                try {
                    ReadOnce();
                } catch (System.IO.IOException ioException) {
                    throw new AirTunesConnectionClosedException ("IOException on ReadLine", ioException);
                }
            }
            return readString;
        }
        
        // calls to ReadBytes until something bad happens, we should never get back a zero length array
        public byte[] ReadBytes (int bytes) {
            // Loops until at least the requested count is buffered. A zero count still triggers a
            // read when the buffer is empty, and IOExceptions are not wrapped here.
            while (mBuffer == null || mBuffer.Length < bytes)
                ReadOnce();
            byte[] retBytes = new byte[bytes];
            System.Array.Copy (mBuffer, retBytes, bytes);
            // Example: with 10 bytes buffered and 4 requested, the 6 bytes from index 4 stay
            // buffered.
            int remainder = mBuffer.Length - bytes;
            if (remainder > 0) {
                byte[] newBuffer = new byte[remainder];
                System.Array.Copy(mBuffer, bytes, newBuffer, 0, remainder);
                mBuffer = newBuffer;
            } else mBuffer = null;
            return retBytes;
        }
        
        //Returns null if no complete line can be found.  Otherwise returns the next line and removes it from the buffer
        private string ReadLineFromBuffer () {
            string returnValue = null;
            if (mBuffer == null) return returnValue;
            int index;
            // lastByte starts at 0, so a '\n' at index 0 cannot end a line.
            byte lastByte = 0;
            bool foundNewLine = false;

            //You will see this pattern in several places in this code, this is how we find an '\r\n'
            //or end of an rtsp line. Search the entire buffer for a '\r' and then the following character must be a '\n'
            //This is a very standard line terminator
            for (index = 0; index < mBuffer.Length; index++) {
                if (lastByte == (byte)'\r' && mBuffer[index] == '\n') {
                    foundNewLine = true;
                    break;
                } else lastByte = mBuffer[index];
            }
            if (foundNewLine) {
                // index points at the '\n', so the length excludes the '\r'. Example: "OK\r\n"
                // gives index 3 and length 2, and leftover data starts at 4.
                int lineStringLength = (index - 1);
                returnValue = Encoding.UTF8.GetString (mBuffer, 0, lineStringLength);
                int remainder = mBuffer.Length - (lineStringLength + 2);
                if (remainder > 0) {
                    byte[] newBuffer = new byte[remainder];
                    System.Array.Copy (mBuffer, lineStringLength + 2, newBuffer, 0, remainder);
                    mBuffer = newBuffer;
                } else mBuffer = null;
            }
            return returnValue;
            
        }
        private void ReadOnce () {
            // Reads at most 4096 bytes per call. Each read copies the whole existing buffer into a
            // larger one.
            byte[] tempBuffer = new byte[4096];
            IAsyncResult readAsyncResult = mStream.BeginRead (tempBuffer, 0, tempBuffer.Length, new AsyncCallback (SyncCloseSignaler.NothingAsyncCb), null);
            // SignalClose can interrupt this wait, which then throws SyncClosedException before
            // EndRead runs.
            mCloseSignaler.WaitOnAsyncResult (readAsyncResult);
            int bytesRead = mStream.EndRead (readAsyncResult);
            // A zero-byte read means the peer closed the stream.
            if (bytesRead > 0 && mBuffer != null) {
                byte[] expandedArray = new byte[(mBuffer.Length + bytesRead)];
                System.Array.Copy (mBuffer, expandedArray, mBuffer.Length);
                System.Array.Copy (tempBuffer, 0, expandedArray, mBuffer.Length, bytesRead);
                mBuffer = expandedArray;
            } else if (bytesRead > 0) {
                mBuffer = new byte[bytesRead];
                System.Array.Copy (tempBuffer, mBuffer, bytesRead);
            } else if (bytesRead == 0)
                throw new AirTunesConnectionClosedException();
            
        }
    }
}
