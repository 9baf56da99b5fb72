/*
 * Buffers bytes from a network stream and hands them out either as CR-LF terminated lines or as
 * blocks of an exact length, in arrival order. Both public reads first consume bytes already held
 * in mBuffer and only call ReadOnce when the buffer cannot satisfy the request, so a caller can
 * read header lines and then a body from the same stream without losing bytes. Every socket read
 * waits through the close signaler, and end of stream is reported as ConnectionClosedException.
 */
using System;
using System.Net.Sockets;
using System.Text;

namespace SymeZa.AirTunes.Net
{
    class StreamLineReader
    {
        NetworkStream mStream;
        /// <summary>
        /// Unread bytes, or null when none remain; the code never leaves a zero-length array here.
        /// </summary>
        byte[] mBuffer;
        SyncCloseSignaler mCloseSignaler;

        #region Constructors
        public StreamLineReader(NetworkStream stream, SyncCloseSignaler closeSignaler)
        {
            mStream = stream;
            mCloseSignaler = closeSignaler;
        }
        #endregion

        #region Public Methods

        public string ReadLine()
        {
            string s = null;
            // Reads more data until a full line is buffered; an IOException from the stream is
            // rethrown as ConnectionClosedException.
            while ((s = ReadLineFromBuffer()) == null)
            {
                try
                {
                    ReadOnce();
                }
                catch (System.IO.IOException)
                {
                    throw new ConnectionClosedException();
                }
            }

            return s;
        }

        public byte[] ReadBytes(int bytes)
        {
            // With 10 bytes buffered and 4 requested, no read happens, the first 4 are returned
            // and the other 6 stay buffered; IOException is not translated here.
            while (mBuffer == null || mBuffer.Length < bytes)
            {
                ReadOnce();
            }

            // data is in buffer, extract the requested number of bytes
            var data = new byte[bytes];
            Array.Copy(mBuffer, data, bytes);

            int remainder = mBuffer.Length - bytes;
            if (remainder > 0)
            {
                // bytes remain, resize buffer
                var remaining = new byte[remainder];
                Array.Copy(mBuffer, bytes, remaining, 0, remainder);
                mBuffer = remaining;
            }
            else
            {
                // no bytes remain, clear the buffer
                mBuffer = null;
            }

            return data;
        }
        #endregion

        #region Private Methods

        private string ReadLineFromBuffer()
        {
            string text = null;

            if (mBuffer == null)
            {
                return text;
            }

            // scan for CR-LF
            byte testByte = 0;
            bool found = false;
            int i;
            for (i = 0; i < mBuffer.Length; i++)
            {
                // testByte holds the previous byte, so a match means a CR at i - 1 followed by LF
                // at i.
                if (testByte == 13 && mBuffer[i] == 10)
                {
                    found = true;
                    break;
                }
                testByte = mBuffer[i];
            }

            if (found)
            {
                // found a complete line, create string
                int lineLength = i - 1;  // account for newline starting at the last CR
                // For buffered bytes "OK" CR LF, the LF is at i = 3, lineLength is 2 and the text
                // is "OK"; the CR and LF are dropped.
                text = Encoding.UTF8.GetString(mBuffer, 0, lineLength);

                // see if bytes remain
                int remainder = mBuffer.Length - (lineLength + 2);  // account for newline
                if (remainder > 0)
                {
                    // bytes remain, resize buffer
                    var remaining = new Byte[remainder];
                    Array.Copy(mBuffer, lineLength + 2, remaining, 0, remainder);  // also account for newline
                    mBuffer = remaining;
                }
                else
                {
                    // no bytes remain, clear the buffer
                    mBuffer = null;
                }
            }

            return text;
        }

        private void ReadOnce()
        {
            var buffer = new Byte[4096];
            // BeginRead starts the read, the signaler waits on its result, and EndRead then
            // collects the byte count.
            IAsyncResult ar = mStream.BeginRead(buffer, 0, buffer.Length, SyncCloseSignaler.NothingAsyncCb, null);
            mCloseSignaler.WaitOnAsyncResult(ar);
            int bytesRead = mStream.EndRead(ar);
            if (bytesRead > 0 && mBuffer != null)
            {
                // extend buffer
                var newBuffer = new Byte[mBuffer.Length + bytesRead];
                Array.Copy(mBuffer, 0, newBuffer, 0, mBuffer.Length);
                Array.Copy(buffer, 0, newBuffer, mBuffer.Length, bytesRead);
                mBuffer = newBuffer;
            }
            else if (bytesRead > 0)
            {
                // replace buffer
                mBuffer = new Byte[bytesRead];
                Array.Copy(buffer, mBuffer, bytesRead);
            }
            else if (bytesRead == 0)
            {
                throw new ConnectionClosedException();
            }
        }
        #endregion
    }
}
