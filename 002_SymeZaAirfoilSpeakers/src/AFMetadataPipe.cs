/*
 * Serves a named pipe, named after a process ID, over which one client asks about an SSRSource's
 * remote-control and track-data support, requests title, artist, album and art, and sends
 * play/pause and track-skip commands. The constructor creates the server pipe and starts a
 * background thread in HandleConnections. That thread waits for a client, then loops: ReadMessage
 * gets one request, and HandleMessage answers it through SendMessage. Both directions frame each
 * message as a decimal byte count, a ';' and the UTF-8 payload. Close ends the loop by clearing
 * _listen, closing the pipe and aborting the thread.
 */
using System;
using System.Text;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using SymeZa.SlipstreamRemote;


namespace SymeZa.AirfoilSpeakers
{
	class AFMetadataPipe
	{
		/// <summary>
		/// Set from the process ID: 4120 gives "4120_airfoil_metadata".
		/// </summary>
		private string				_pipename;
		private NamedPipeServerStream _pipe;
		private Thread				_messageThread;
		/// <summary>
		/// Checked by the loop in HandleConnections; cleared by Close or after any exception, which
		/// ends the thread.
		/// </summary>
		private bool				_listen = true;
		private string				_currentTrackTitle = "<<<FAKETITLE>>>";

		SSRSource					_ssrSource;

		/// <summary>
		/// Ends the length prefix in both directions.
		/// </summary>
		private const char kMessageDelimeter			= ';';
		/// <summary>
		/// Upper bound for each payload read in ReadMessage; longer payloads take several reads.
		/// </summary>
		private const int kReadBufferMax				= 32768;
		private const int kPollingTime					= 5000;
		private const int kTimeout						= 5000;

		private const string kPlayPause					= "remotePlayPause";
		private const string kTrackNext					= "remoteTrackNext";
		private const string kTrackPrevious				= "remoteTrackPrevious";
		private const string kRemoteCommandOK			= "OK";

		private const string kSupportsRemoteControl		= "supportsRemoteControl";
		private const string kProvidesTrackData			= "providesTrackData";
		private const string kTrue						= "true";
		private const string kFalse						= "false";
		private const string	kRequestTrackTitle			= "requestTrackTitle";
		private const string	kRequestTrackArtist			= "requestTrackArtist";
		private const string	kRequestTrackAlbum			= "requestTrackAlbum";
		private const string	kRequestAlbumArt			= "requestAlbumArt";

		public AFMetadataPipe(Int32 processID, SSRSource ssrSource)
		{
			_ssrSource	= ssrSource;
			_pipename	= String.Format("{0}_airfoil_metadata", processID);

			Logger.Write("Opening pipe to {0}", _pipename);

			// On failure _pipe or _messageThread stays null, and Close checks both before using
			// them.
			try
			{
				_listen = true;
				// With this constructor there is one server instance, so one client is served at a
				// time.
				_pipe   = new NamedPipeServerStream(_pipename, PipeDirection.InOut);

				_messageThread = new Thread(HandleConnections);
				// As a background thread it doesn't keep the process running at exit.
				_messageThread.IsBackground = true;
				_messageThread.Start();
			}
			catch (Exception e)
			{
				Logger.Write("Exception while connection to named pipe for scripting: {0}", e);
			}
		}

		public void Close()
		{
			// Cleared first so the loop starts no new wait after the pipe closes.
			_listen = false;
			if (_pipe != null)
			{
				_pipe.Close();
			}

			if (_messageThread != null && _messageThread.IsAlive)
			{
				// Abort raises ThreadAbortException in the thread; the outer catch in
				// HandleConnections takes it.
				_messageThread.Abort();
			}
		}

		public void HandleConnections()
		{
			try
			{
				while (_listen)
				{
					try
					{
						StreamReader reader = new StreamReader(_pipe);
						StreamWriter writer = new StreamWriter(_pipe);

						// Blocks until a client connects.
						_pipe.WaitForConnection();

						// Each pass handles one request and its one reply.
						while (_pipe.IsConnected)
						{
							string message = ReadMessage();
							HandleMessage(message);
						}
						// Frees the pipe so the next pass can wait for another client.
						_pipe.Disconnect();
					}
					catch (Exception e)
					{
						// Also how Close ends a wait for a client: the closed pipe serves no more.
						Logger.Write("Exception in metadata pipe: {0}", e);
						_pipe.Close();
						_listen = false;
					}
				}
			}
			catch (ThreadAbortException)
			{
				//	We're closing down the connection. This exception is expected.
			}
		}

		/// <summary>
		/// Compares exact strings. An unrecognised message gets no reply. Capability queries answer
		/// "true" or "false", and remote commands answer "OK" once SendRemoteCommand returns.
		/// </summary>
		private void HandleMessage(string msg)
		{
			if (msg == kProvidesTrackData)
			{
				if (_ssrSource.Metadata != null)
				{
					SendMessage(kTrue);
				}
				else
				{
					SendMessage(kFalse);
				}
			}
			else if (msg == kSupportsRemoteControl)
			{
				if (_ssrSource.CanRemoteControl)
				{
					SendMessage(kTrue);
				}
				else
				{
					SendMessage(kFalse);
				}
			}
			else if (msg == kPlayPause)
			{
				_ssrSource.SendRemoteCommand(SSRRemoteCommand.PlayPause, null);
				SendMessage(kRemoteCommandOK);
			}
			else if (msg == kTrackNext)
			{
				_ssrSource.SendRemoteCommand(SSRRemoteCommand.NextTrack, null);
				SendMessage(kRemoteCommandOK);
			}
			else if (msg == kTrackPrevious)
			{
				_ssrSource.SendRemoteCommand(SSRRemoteCommand.PreviousTrack, null);
				SendMessage(kRemoteCommandOK);
			}

			//	Metadata	
			else if (msg == kRequestTrackTitle)
			{
				SendMessage(_ssrSource.Metadata.Title);
			}
			else if (msg == kRequestTrackArtist)
			{
				SendMessage(_ssrSource.Metadata.Artist);
			}
			else if (msg == kRequestTrackAlbum)
			{
				SendMessage(_ssrSource.Metadata.Album);
			}
			else if (msg == kRequestAlbumArt)
			{
				// Null or empty album art falls back to MachineIconAndScreenshot.
				if (_ssrSource.Metadata.AlbumArt != null
					&& _ssrSource.Metadata.AlbumArt.Length > 0)
				{
					SendMessage(_ssrSource.Metadata.AlbumArt);
				}
				else
				{
					SendMessage(_ssrSource.Metadata.MachineIconAndScreenshot);
				}
			}
		}

		/// <summary>
		/// Writes one framed message, the reply to the client's request; the client's next request
		/// is read by HandleConnections. Returns null. The prefix counts bytes, not chars: "OK"
		/// goes out as "2;OK", and "é" as "2;é".
		/// </summary>
		public string SendMessage(string message)
		{
			try
			{
				message					= message ?? "";	// a field the sender left out goes as empty
				int    messageLength	= Encoding.UTF8.GetByteCount(message);
				string prefixMessage	= String.Format("{0}{1}{2}", messageLength, kMessageDelimeter, message);

				byte[] messageAsByteArray = Encoding.UTF8.GetBytes(prefixMessage);
				_pipe.Write(messageAsByteArray, 0, messageAsByteArray.Length);
				_pipe.Flush();
			}
			catch (Exception e)
			{
				Logger.Write("Exception sending piped metadata request: {0}", e);
			}

			return null;
		}

		/// <summary>
		/// Reads prefix bytes one at a time until ';', parses the count, then reads payload until
		/// the count reaches zero. Example: "17;requestTrackTitle" gives 17, one read of 17 bytes,
		/// and "requestTrackTitle". The same builder holds the digits and then the payload. Returns
		/// null if the client disconnects first.
		/// </summary>
		private string ReadMessage()
		{
			StringBuilder messageSizeString	= new StringBuilder();
			byte[] buffer					= new byte[kReadBufferMax];

			Int32 pendingMessageLength = 0;

			while (_pipe.IsConnected)
			{
				if (pendingMessageLength == 0)
				{
					Char ch = (Char)_pipe.ReadByte();

					if (ch == kMessageDelimeter)
					{
						// A non-numeric prefix throws here; HandleConnections catches it, closes
						// the pipe and stops listening. A "0;" prefix leaves the count at zero, so
						// the next prefix is read.
						pendingMessageLength = int.Parse(messageSizeString.ToString());
						messageSizeString.Clear();
					}
					else
					{
						messageSizeString.Append(ch);
					}

					continue;
				}
				else
				{
					Int32 amountToRead	= Math.Min(kReadBufferMax, pendingMessageLength);
					Int32 amountRead	= _pipe.Read(buffer, 0, amountToRead);
					// A read may return fewer bytes than asked, and the loop keeps reading until
					// the count is used up.
					pendingMessageLength -= amountRead;

					string message = Encoding.UTF8.GetString(buffer, 0, amountRead);
					messageSizeString.Append(message);

					if (pendingMessageLength == 0)
					{
						string fullMessage = messageSizeString.ToString();
						messageSizeString.Clear();
						return fullMessage;
					}
				}
			}

			return null;
		}
	}
}
