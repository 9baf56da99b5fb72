/*
 * Talks to a media player over a local named pipe whose name is built from the player's process
 * ID, and asks it for track metadata, album art and transport commands. Every request goes through
 * SendMessage, which frames the text with its UTF-8 byte count and a semicolon, writes it, and
 * then blocks in ReadMessage for a reply framed the same way, all under one lock. The constructor
 * connects with retries, reads the two capability flags once, and then starts a 5 second timer
 * that polls the title and raises MetadataUpdated when it changes. If no connection is made, no
 * timer runs and IsConnected stays false.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Timers;

namespace SymeZa.Hijacker.Source.Scripting
{
    internal class PipedScriptInterface : TargetScriptInterface
    {
        #region Properties

        private string _pipename;
        /// <summary>
        /// Starts as a sentinel rather than null or empty, so the first polled title differs from
        /// it and raises MetadataUpdated once the player answers.
        /// </summary>
        private string _currentTrackTitle = "<<<FAKETITLE>>>";
        private NamedPipeClientStream _pipe;
        private readonly object _pipeLock = new object();

        // Message and comunications
        private const char kMessageDelimeter = ';';
        /// <summary>
        /// Caps each Read call, not the reply: a longer reply is read in several chunks of at most
        /// this many bytes.
        /// </summary>
        private const int kReadBufferMax = 32768;

        // Metadata polling
        private System.Timers.Timer _metaCheckTimer;
        private const int kPollingTime = 5000;
        /// <summary>
        /// Counts down on each failed connect; the retry loop stops when it reaches zero.
        /// </summary>
        private int _connectAttempts = 5;
        private const int kConnectDelay = 2000;
        private const int kTimeout = 5000;
        private bool _isConnected;
        private bool _providesTrackData;
        private bool _supportsRemoteControl;

        // Remote commands
        private const string kPlayPause = "remotePlayPause";
        private const string kTrackNext = "remoteTrackNext";
        private const string kTrackPrevious = "remoteTrackPrevious";
        private const string kRemoteCommandOK = "OK";

        // Scripting capabilities
        private const string kSupportsRemoteControl = "supportsRemoteControl";
        private const string kProvidesTrackData = "providesTrackData";
        private const string kTrue = "true";
        private const string kFalse = "false";

        // Metadata messages
        private const string kRequestTrackTitle = "requestTrackTitle";
        private const string kRequestTrackArtist = "requestTrackArtist";
        private const string kRequestTrackAlbum = "requestTrackAlbum";
        private const string kRequestAlbumArt = "requestAlbumArt";


        #endregion

        public PipedScriptInterface(int processID)
        {
            // The pipe is on the local machine, and its name depends only on the process ID, so
            // the player must have created a pipe under that name before the connect attempts run
            // out.
            _pipename = String.Format("{0}_airfoil_metadata", processID);

            Logger.Write("Opening pipe to {0}", _pipename);
            try
            {
                _pipe = new NamedPipeClientStream(".", _pipename, PipeDirection.InOut);
                // Runs inside the constructor, so construction can block. There are up to five
                // attempts, each waiting up to 5000 ms and then sleeping 2000 ms after a failure,
                // about 35 seconds in the worst case.
                TryConnect();
            }
            catch(Exception e)
            {
                Logger.Write("Exception while connection to named pipe for scripting: {0}", e);
            }
        }

        // Try connection _connectAttempts times. Each failure will take at least connectDelay milliseconds, based
        // on our call to Thread.Sleep.
        private void TryConnect()
        {
            // Gives the final log line an exception to print; it is replaced by the last caught
            // failure.
            Exception e = new Exception();
            while (!_isConnected && _connectAttempts > 0)
            {
                try
                {
                    Logger.Write("Attempting to connect to named pipe {0}", _pipename);
                    _pipe.Connect(kTimeout);
                    _isConnected = true;
                }
                catch(SystemException ex)
                {
                    e = ex;
                    _connectAttempts--;
                    
                    // if an attempt fails, add slight delay before retry
                    Thread.Sleep(kConnectDelay);
                }
            }

            if (!_isConnected)
            {
                Logger.Write("Unable to connect to named pipe: {0}.", e);
                return;
            }

            // The capabilities are fetched before the timer exists, so no poll competes with these
            // two requests.
            GetCapabilities();

            _metaCheckTimer = new System.Timers.Timer(kPollingTime);
            _metaCheckTimer.Elapsed += _metaCheckTimer_Elapsed;
            _metaCheckTimer.Start();
        }

        private void GetCapabilities()
        {
            // A null reply, or anything that is not true or false, parses as false and leaves the
            // capability off; Boolean.TryParse ignores case and surrounding whitespace.
            Boolean.TryParse(SendMessage(kSupportsRemoteControl), out _supportsRemoteControl);
            Boolean.TryParse(SendMessage(kProvidesTrackData), out _providesTrackData);
        }

        /// <summary>
        /// Timers.Timer raises this on a thread-pool thread. SendMessage holds a lock for each
        /// request and its reply, so this call does not overlap a request sent from another thread.
        /// </summary>
        private void _metaCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var title = GetTrackTitle();
            // The static String.Equals accepts null. A failed request returns null, which differs
            // from a real title and raises one update; consecutive nulls then compare equal and
            // raise nothing.
            if (!String.Equals(_currentTrackTitle, title))
            {
                _currentTrackTitle = title;
                OnMetadataUpdated(EventArgs.Empty);
            }
        }
        public bool IsConnected()
        {
            return _isConnected;
        }

        #region Messaging support

        public string SendMessage(string message)
        {
            lock (_pipeLock)
            {
                try
                {
                    // The prefix is the UTF-8 byte count, not the character count. For
                    // requestTrackTitle that is 17, so the bytes written are 17;requestTrackTitle.
                    int bytes = Encoding.UTF8.GetByteCount(message);
                    string messageWithSize = String.Format("{0}{1}{2}", bytes, kMessageDelimeter, message);
                    byte[] bytesToWrite = Encoding.UTF8.GetBytes(messageWithSize);
                    _pipe.Write(bytesToWrite, 0, bytesToWrite.Length);
                    _pipe.Flush();
                    // The reply is read while the same lock is held, so requests and replies from
                    // the timer and from other callers cannot interleave.
                    return ReadMessage();
                }
                catch(Exception e)
                {
                    Logger.Write("Exception sending piped metadata request: {0}", e);
                }
                // Reached only after an exception has been logged; callers treat null as no
                // answer.
                return null;
            }
        }

        private string ReadMessage()
        {
            var message = new StringBuilder();

            // as we read, we separate buffers by message size and semicolon delimeter. once we have that size
            // we no longer let it change.
            byte[] read = new byte[kReadBufferMax];
            // Zero means the length prefix is still being read byte by byte; a nonzero value is
            // the number of payload bytes still owed.
            int toRead = 0;

            while (_pipe.IsConnected)
            {
                if (toRead == 0)
                {
                    char readChar = (char) _pipe.ReadByte();
                    // The prefix bytes are taken as characters, which holds for ASCII digits. A
                    // prefix that is not a decimal number makes int.Parse throw, and SendMessage
                    // catches that, logs it and returns null.
                    if (readChar == kMessageDelimeter)
                    {
                        // A length of 0 means an empty reply, which is returned at once.
                        toRead = int.Parse(message.ToString());
                        message.Clear();
                        if (toRead == 0)
                            return "";
                    }
                    else
                    {
                        message.Append(readChar);
                    }
                }
                else
                {
                    var bytesToRead = Math.Min(kReadBufferMax, toRead);

                    var readCount = _pipe.Read(read, 0, bytesToRead);
                    // Read may return fewer bytes than asked, so the remaining count shrinks only
                    // by what arrived. For a reply prefixed 40000, the first pass reads at most
                    // 32768 bytes and later passes read the remaining 7232.
                    toRead -= readCount;

                    var text = Encoding.UTF8.GetString(read, 0, readCount);
                    message.Append(text);

                    if (toRead == 0)
                    {
                        var readMessage = message.ToString();
                        message.Clear();
                        return readMessage;
                    }
                }
            }
            // The pipe disconnected before a full reply arrived, and any partial text is dropped.
            return null;
        }

        #endregion

        public override string GetTrackTitle()
        {
            return SendMessage(kRequestTrackTitle);
        }

        public override string GetTrackArtist()
        {
            return SendMessage(kRequestTrackArtist);
        }

        public override string GetTrackAlbum()
        {
            return SendMessage(kRequestTrackAlbum);
        }

        public override Image GetAlbumArt()
        {
            var encodedArt = SendMessage(kRequestAlbumArt);
            // Null comes from a failed request and empty from an empty reply; both mean no art.
            if (encodedArt == null || encodedArt.Equals(""))
                return null;

            try
            {
                var base64EncodedBytes = Convert.FromBase64String(encodedArt);

                // Image.FromStream requires its stream to stay open for the image's lifetime. Here
                // the image is copied, so the stream can be disposed as soon as the method returns.
                using (var stream = new MemoryStream(base64EncodedBytes))
                using (var image = Image.FromStream(stream))
                return new Bitmap(image);
            }
            catch(Exception e)
            {
                Logger.Write("Excetion decoding piped album art data: {0}", e);
            }
            return null;
        }

        public override bool TogglePlay()
        {
            // Only the exact reply OK counts as success; null from a failed request or any other
            // text gives false.
            var reply = SendMessage(kPlayPause);
            return (reply != null) && (reply.Equals(kRemoteCommandOK));
        }
        public override bool SkipNext()
        {
            var reply = SendMessage(kTrackNext);
            return (reply != null) && (reply.Equals(kRemoteCommandOK));
        }
        public override bool SkipPrevious()
        {
            var reply = SendMessage(kTrackPrevious);
            return (reply != null) && (reply.Equals(kRemoteCommandOK));
        }

        public override bool ProvidesTrackData()
        {
            return _providesTrackData;
        }

        public override bool SupportsRemoteControl()
        {
            return _supportsRemoteControl;
        }

        #region Clean up

        // Public implementation of Dispose pattern callable by consumers. 
        public override void Dispose()
        {
            Logger.Write("Disposing of PipedScriptInterface {0}", _pipename);
            CleanUpManagedResources();
            CleanUpNativeResources();
            GC.SuppressFinalize(this);           
        }

        protected virtual void CleanUpManagedResources()
        {

        }
        protected virtual void CleanUpNativeResources()
        {
            // The timer is disposed before the pipe, so polling stops before its stream is closed.
            // Each field is nulled, so a second call does nothing.
            if (_metaCheckTimer != null)
            {
                _metaCheckTimer.Dispose();
                _metaCheckTimer = null;
            }
            if (_pipe != null)
            {
                _pipe.Close();
                _pipe.Dispose();
                _pipe = null;
            }
        }
        /// <summary>
        /// Runs the same release as Dispose, which suppresses this finalizer once it has been
        /// called.
        /// </summary>
        ~PipedScriptInterface()
        {
            CleanUpNativeResources();
        }

        #endregion
    }
}
