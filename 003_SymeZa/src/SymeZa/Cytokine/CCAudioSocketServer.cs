/*
 * Runs a Fleck WebSocket server on a free local port that streams resampled audio and control
 * messages to one connected client. When a client connects, OnOpen sends five TIMESTAMP requests,
 * waits for at least three replies and averages their round-trip times; with too few replies it
 * closes the session through ServerWillClose, otherwise AudioServerReady fires. HandleMessage
 * routes replies into the _timeChecks dictionary, guarded by _timeCheckLock. ProcessAudio converts
 * 44.1 kHz 16-bit stereo samples to 48 kHz, swaps them to big-endian and stamps each packet with a
 * running play time seeded from the last answered time check. The property setters and the
 * metadata and badge calls each send one message, which is skipped while no client is connected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using Newtonsoft.Json;
using NAudio.Wave;
using Fleck;
using SymeZa.Transduction;

namespace SymeZa.Cytokine
{
    public class CCAudioSocketServer : IDisposable
    {
		/// <summary>
		/// Static, so one lock is shared by every instance even though each instance has its own
		/// _timeChecks.
		/// </summary>
		static private object _timeCheckLock = new object();
		private IDictionary<long, TimeCheck> _timeChecks;
		/// <summary>
		/// Count of TIMESTAMP replies matched to a pending request; both CalculateTimestampLatency
		/// and OnOpen require at least 3.
		/// </summary>
		private int _timeCheckResponses;
		private TimeCheck _lastTimeCheck;
		private const int kSampleRate = 48000;
		/// <summary>
		/// Running play position in 48 kHz frames; 0 means it has not been seeded yet.
		/// </summary>
		private UInt64 _previousPlayTime;
		private Resampler _resampler;
		public string Server { get; private set; }
		public int Port { get; private set; }
		private float _latencyOffset;
		private bool _muted;
		private float _volume;
		private double _latency;
		private Resampler _audioResampler;
		private WebSocketServer _server;
		private IWebSocketConnection _socketConn;
		public event EventHandler<Exception> AudioServerReceivedError;
		public event EventHandler AudioServerClosed;
		public event EventHandler AudioServerReady;
		/// <summary>
		/// Static counter, so sequence IDs are unique across all instances in the process.
		/// </summary>
		static private int _sequenceID = 0;
		static private object _sequenceLock = new object();
        /// <summary>
        /// The setter sends SET_LATENCY_OFFSET at once, and ProcessAudio also adds the rounded
        /// value to every packet's play-time advance.
        /// </summary>
        public float LatencyOffset
        {
            get { return _latencyOffset; }
            set
            {
                _latencyOffset = value;
				UpdateLatency(_latencyOffset);
            }
        }

        public bool Muted
        {
            get { return _muted; }
            set
            {
                _muted = value;
				UpdateMuted(_muted);
            }
        }

        public float Volume
        {
            get { return _volume; }
            set
            {
                _volume = value;
				UpdateVolume(_volume);
            }
        }

		public CCAudioSocketServer(bool muted, float volume, float latencyOffset, string serverAddress)
        {
			_muted = muted;
			_volume = volume;
			_latencyOffset = latencyOffset;
			_timeCheckResponses = 0;
			_timeChecks = new Dictionary<long, TimeCheck>();
			Port = getFreeTCPPort();
			Server = serverAddress.Split(':')[0];

			WaveFormat fmt = new WaveFormat(44100, 16, 2);
			_resampler = new Resampler(fmt, new WaveFormat(kSampleRate, 16, 2));

			string sock_url = string.Format("ws://{0}:{1}/", Server, Port);
			_server = new WebSocketServer(sock_url);
			_server.Start(s =>
			{
				s.OnOpen = () =>
				{
					Logger.Write("Websocket Connection Made");
					// The connection is stored before measuring because RequestTimestamp sends
					// through _socketConn.
					_socketConn = s;
					_latency = CalculateTimestampLatency();
					Logger.Write("Timestamp Latency Calculations Complete");
					// _lastTimeCheck stays null when no request was answered or the measurement
					// timed out.
					if(_lastTimeCheck == null || _timeCheckResponses < 3){
						ServerWillClose(new Exception("Not enough timestamp data received."));
						return;
					}
					if(AudioServerReady != null){
						AudioServerReady(this, new EventArgs());
					}
				};
				s.OnClose = () => ServerWillClose();
				s.OnError = (ex) => ServerWillClose(ex);
				s.OnMessage = (data) => HandleMessage(data);
			});
        }
		void ServerWillClose()
		{
			ServerWillClose(null);
		}
		/// <summary>
		/// Clears the connection first so later sends are skipped, raises AudioServerClosed on
		/// every call and AudioServerReceivedError only when an exception is given.
		/// </summary>
		void ServerWillClose(Exception ex)
		{
			_socketConn = null;

			if(AudioServerClosed != null){
				AudioServerClosed(this, new EventArgs());
			}

			if(ex != null)
			{
				if(AudioServerReceivedError != null){
					AudioServerReceivedError(this, ex);
				}
			}
		}
		/// <summary>
		/// Pre-increment under the lock, so the first ID handed out is 1.
		/// </summary>
		protected int GetNextSequenceID(){
			lock(_sequenceLock){
				return ++_sequenceID;
			}
		}
		void HandleMessage(string data)
		{
			try{
				// Messages of any other type are ignored, and malformed JSON or missing fields are
				// logged and swallowed instead of ending the connection.
				IDictionary<string, dynamic> dic = JsonConvert.DeserializeObject<IDictionary<string, dynamic>>(data, new DictionaryConverter());
				if (dic != null && dic.ContainsKey("type")) {
					if (dic["type"] == "TIMESTAMP") {
						HandleTimeStamp(dic);
					} else if (dic["type"] == "STATUS") {
						HandleStatus (dic);
					}
				}
			}catch(Exception ex)
			{
				Logger.Write("Exception deserializing audio message: {0} \"{1}\"", ex, data);
			}
		}
		/// <summary>
		/// Only replies whose sequence ID matches a pending request are counted; Latency is the
		/// full round trip measured on the local clock.
		/// </summary>
		void HandleTimeStamp(IDictionary<string, dynamic> msg)
		{
			long seqID = msg["sequenceID"];
			// ProcessAudio treats this client timestamp as a count of 48 kHz frames.
			ulong ts = (ulong)msg["timestamp"];
			DateTime ret = DateTime.Now;

			lock(_timeCheckLock)
			{
				if(_timeChecks.ContainsKey(seqID)) {
					_timeChecks[seqID].ReturnTime = ret;
					_timeChecks[seqID].ReturnTimeStamp = ts;
					_timeChecks[seqID].Latency = ret - _timeChecks[seqID].SendTime;
					_timeCheckResponses++;
				}
			}
		}
		void HandleStatus(IDictionary<string, dynamic> msg)
		{
			// Records a return time but does not add to _timeCheckResponses.
			int seqID = msg ["sequenceID"];
			lock (_timeCheckLock) {
				if (_timeChecks.ContainsKey (seqID)) {
					_timeChecks [seqID].ReturnTime = DateTime.Now;
				}
			}
		}
		void SendMessage(CCAudioMessage msg)
		{
			Logger.Write("Sending ws message:\n\n{0}\n\n", msg);
			if (_socketConn != null) {
				_socketConn.Send(msg.SerializeMessage());
			}
		}
		public void SetBadge(string label, byte[] icon)
		{
			CCAudioMessage msg = new CCAudioMessage();
			msg.AddProperty("type", "SET_BADGE");
			msg.AddProperty("icon", "image/png");
			msg.AddProperty("label", label);
			msg.SetPayload(icon);
			SendMessage(msg);
		}
		/// <summary>
		/// Port 0 lets the OS choose; the listener is stopped before Fleck binds, so the port was
		/// only known to be free when checked.
		/// </summary>
		private int getFreeTCPPort()
		{
			System.Net.Sockets.TcpListener l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			l.Start();
			var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		/// <summary>
		/// On little-endian hosts swaps each byte pair in place, e.g. 0x34,0x12 becomes 0x12,0x34,
		/// and returns the same array.
		/// </summary>
		byte[] Int16ArrayToBigEndianByteArray(byte[] input){

			if (!BitConverter.IsLittleEndian){
				return input;
			}
			
			for (int i = 0; i < input.Length; i+=2)
			{
				byte byte0 = input[i+0];
				input[i] = input[i+1];
				input[i+1] = byte0;
			}
			return input;
		}

		public void ProcessAudio(short[] data, UInt64 timestamp, UInt16 seqNum)
        {
            Logger.Write("CC Server Received {0} bytes of audio data.", data.Length);

			byte[] samples = new byte[data.Length * 2];
			// Each short becomes two bytes in host byte order.
			Buffer.BlockCopy(data, 0, samples, 0, samples.Length);
			byte[] converted = _resampler.ConvertSamples(samples, 0, samples.Length);

			//blunt byteswap to make sure it's big endian
			converted = Int16ArrayToBigEndianByteArray(converted);


			// Four bytes per frame (2 channels × 16 bits), so 1920 bytes give 480 frames, 10 ms at
			// 48 kHz.
			UInt64 numFrames = (UInt64)(converted.Length / 4);
			Logger.Write ("\tRepresents {0} frames.", numFrames);
			bool status = false;
			// Seeded once: last client timestamp plus frames elapsed since that check was sent
			// plus average latency in frames; e.g. 1,000,000 + 0.5 s × 48000 + 0.02 s × 48000 =
			// 1,024,960.
			if (_previousPlayTime == 0 && _lastTimeCheck != null) {
				double diff = DateTime.Now.Subtract (_lastTimeCheck.SendTime).TotalSeconds;
				_previousPlayTime = (ulong)((double)_lastTimeCheck.ReturnTimeStamp + (diff * kSampleRate) + (_latency * kSampleRate));
			}

			CCAudioMessage msg = new CCAudioMessage ();
			msg.AddProperty ("type", "AUDIO_LPCM");
			msg.AddProperty ("frames", numFrames);
			msg.AddProperty ("status", status);
			msg.AddProperty ("timestamp", _previousPlayTime);
			// The next packet starts after this one's frames plus the rounded offset, e.g. 480
			// frames with offset 2.4 advances by 482.
			_previousPlayTime += numFrames + (UInt64)Math.Round((double)_latencyOffset);

			int curSeqID = GetNextSequenceID();
			msg.AddProperty("sequenceID", curSeqID);

			if (status) {
				lock (_timeCheckLock)
				{
					_timeChecks[curSeqID] = new TimeCheck(curSeqID, DateTime.Now);
				}
            }
			msg.SetPayload (converted);
			SendMessage (msg);
		}
		public void UpdateMetadata(byte[] albumArt, string album, string artist, string title)
		{
			CCAudioMessage msg = new CCAudioMessage();
			msg.AddProperty("type", "SET_METADATA");
			msg.AddProperty("album", album);
			msg.AddProperty("artist", artist);
			msg.AddProperty("title", title);
			// The artwork property and payload are sent only when art is supplied.
			if(albumArt != null)
			{
				msg.AddProperty("artwork", "image/png");
				msg.SetPayload (albumArt);
			}
			SendMessage(msg);
		}

		/// <summary>
		/// giveup is fixed before the request loop, so the 500 ms spent sending requests counts
		/// against the 2 s limit; on timeout it returns 0 and leaves _lastTimeCheck unchanged.
		/// </summary>
		double CalculateTimestampLatency()
		{
			DateTime startTime = DateTime.Now;
			double cumulativeLatency = 0.0;
			DateTime giveup = DateTime.Now.AddMilliseconds(2000);
			for(int i = 0; i < 5; ++i)
			{
				this.RequestTimestamp();
				System.Threading.Thread.Sleep(100);
			}

			while(_timeCheckResponses < 3 && giveup > DateTime.Now)
			{
				System.Threading.Thread.Sleep(125);
			}

			if(_timeCheckResponses < 3)
			{
				Logger.Write("Timed out waiting for latency calculation.");
				return 0;
			}

			List<TimeCheck> checks;
			lock(_timeCheckLock)
			{
				// Only checks with a return time are averaged; a default ReturnTime means
				// unanswered.
				checks = _timeChecks.Values.Where(tc => tc.ReturnTime != default(DateTime)).ToList();
			}
			if(checks.Count == 0){
				return 0;
			}
			foreach(TimeCheck tc in checks)
			{
				cumulativeLatency += tc.Latency.TotalSeconds;
			}
			cumulativeLatency /= checks.Count;
			_lastTimeCheck = checks.Last();
			return cumulativeLatency;
		}
		/// <summary>
		/// The entry is registered before sending so that a fast reply finds it.
		/// </summary>
		void RequestTimestamp()
		{
			int curSeqID = GetNextSequenceID();
			lock(_timeCheckLock){
				_timeChecks[curSeqID] = new TimeCheck (curSeqID, DateTime.Now);
			}

			CCAudioMessage msg = new CCAudioMessage();
			msg.AddProperty("type", "TIMESTAMP");
			msg.AddProperty("sequenceID", curSeqID);
			SendMessage(msg);
		}

		void UpdateVolume(float level)
		{
			CCAudioMessage msg = new CCAudioMessage();
			msg.AddProperty("type", "SET_VOLUME_LEVEL");
			msg.AddProperty("level", level);
			SendMessage(msg);
		}
		void UpdateLatency(float latency)
		{
			CCAudioMessage msg = new CCAudioMessage();
			msg.AddProperty("type", "SET_LATENCY_OFFSET");
			msg.AddProperty("offset", latency);
			SendMessage(msg);
		}
		void UpdateMuted(bool muted)
		{
			CCAudioMessage msg = new CCAudioMessage();
			msg.AddProperty("type", "SET_VOLUME_MUTED");
			msg.AddProperty("muted", muted);
			SendMessage(msg);
		}
		/// <summary>
		/// One TIMESTAMP request: sequence ID, local send and return times, the client's reply
		/// timestamp and the round trip.
		/// </summary>
		private class TimeCheck
		{
			public int SequenceId { get; set; }
			public DateTime SendTime { get; set; }
			public DateTime ReturnTime {get; set;}
			public UInt64 ReturnTimeStamp{ get; set; }
			public TimeSpan Latency{ get; set; }
			public TimeCheck(int seqID, DateTime sent)
			{
				this.SequenceId = seqID;
				this.SendTime = sent;
			}
		}

		#region IDisposable Support
		private bool disposedValue = false; // To detect redundant calls

		/// <summary>
		/// With disposing true, ServerWillClose raises AudioServerClosed; the finalizer path skips
		/// the events but still disposes the server and resampler, and disposedValue makes repeat
		/// calls do nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					ServerWillClose();
				}

				if(_server != null){
					_server.Dispose();
					_server = null;
				}
				_resampler.Dispose();
				disposedValue = true;
			}
		}

		~CCAudioSocketServer() {
			// Do not change this code. Put cleanup code in Dispose(bool disposing) method.
			Dispose(false);
		}

		// This code added to correctly implement the disposable pattern.
		public void Dispose()
		{
			// Do not change this code. Put cleanup code in Dispose(bool disposing) method.
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
    }
}
