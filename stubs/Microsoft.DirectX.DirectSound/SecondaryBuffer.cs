// Stand-in for the playback buffers of Managed DirectX's DirectSound (Microsoft.DirectX.DirectSound), which no
// package registry serves. A SecondaryBuffer plays in real time on the stand-in device: from Play until Stop its play
// cursor moves with the clock at the format's byte rate, round the looping buffer, and the bytes it passes are what
// is heard. When the environment variable SYMEZA_DSOUND_WAV names a file, what is heard (at the buffer's volume) is
// appended to that WAV file, whose header is kept valid as it grows; every buffer of the process appends to it.
// Written from the caller, 002's LocalAudioPlayer.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Microsoft.DirectX.DirectSound
{
	public enum WaveFormatTag : short
	{
		Pcm = 1
	}

	public enum LockFlag
	{
		None = 0
	}

	public enum BufferPlayFlags
	{
		Looping = 1
	}

	public struct WaveFormat
	{
		public WaveFormatTag FormatTag;
		public short Channels;
		public int SamplesPerSecond;
		public short BlockAlign;
		public int AverageBytesPerSecond;
		public short BitsPerSample;
	}

	public class BufferDescription
	{
		public BufferDescription(WaveFormat format)
		{
			Format = format;
		}

		public WaveFormat Format { get; set; }

		public int BufferBytes { get; set; }

		// What the caller asks of the buffer; the stand-in's buffers have all of it.
		public bool ControlVolume { get; set; }
		public bool GlobalFocus { get; set; }
		public bool ControlPositionNotify { get; set; }
		public bool LocateInSoftware { get; set; }
	}

	public class SecondaryBuffer
	{
		internal const string WavFileVariable = "SYMEZA_DSOUND_WAV";

		/// <summary>
		/// The write cursor runs this far (in seconds) ahead of the play cursor while the buffer plays: the bytes
		/// between them are already on their way out.
		/// </summary>
		const double kWriteLead = 0.01;
		const int kRecordInterval = 50; // ms
		const int kWavHeaderBytes = 44;

		static readonly object WavFileLock = new object();

		readonly object _lock = new object();
		readonly byte[] _data;
		readonly WaveFormat _format;
		readonly string _wavPath;
		readonly Stopwatch _clock = new Stopwatch(); // runs from Play until Stop
		Timer _recordTimer;
		int _startPosition; // the play cursor when the clock started
		long _recordedBytes; // bytes played since then that are in the WAV file
		int _volume;

		public SecondaryBuffer(BufferDescription description, Device device)
		{
			_format = description.Format;
			_data = new byte[description.BufferBytes];

			string path = Environment.GetEnvironmentVariable(WavFileVariable);
			_wavPath = string.IsNullOrEmpty(path) ? null : path;
		}

		/// <summary>
		/// Attenuation in hundredths of a decibel, from -10000 up to 0 (full volume).
		/// </summary>
		public int Volume
		{
			get
			{
				lock (_lock)
					return _volume;
			}
			set
			{
				lock (_lock)
				{
					Record();
					_volume = value;
				}
			}
		}

		public int PlayPosition
		{
			get
			{
				int play, write;
				GetCurrentPosition(out play, out write);
				return play;
			}
		}

		public int WritePosition
		{
			get
			{
				int play, write;
				GetCurrentPosition(out play, out write);
				return write;
			}
		}

		public void GetCurrentPosition(out int playPosition, out int writePosition)
		{
			lock (_lock)
			{
				playPosition = (int)((_startPosition + PlayedBytes()) % _data.Length);
				writePosition = playPosition;
				if (_clock.IsRunning)
					writePosition = (playPosition + (int)(kWriteLead * _format.SamplesPerSecond) * _format.BlockAlign) % _data.Length;
			}
		}

		/// <summary>
		/// Copies data into the buffer from offset on, wrapping round its end.
		/// </summary>
		public void Write(int offset, byte[] data, LockFlag flags)
		{
			if (offset < 0 || offset >= _data.Length || data.Length > _data.Length)
				throw new ArgumentException(string.Format("{0} bytes at {1} do not fit a buffer of {2}", data.Length, offset, _data.Length));

			lock (_lock)
			{
				// What played before this write played the old bytes.
				Record();

				int first = Math.Min(data.Length, _data.Length - offset);
				Buffer.BlockCopy(data, 0, _data, offset, first);
				Buffer.BlockCopy(data, first, _data, 0, data.Length - first);
			}
		}

		/// <summary>
		/// Starts playing from the play cursor, round and round the buffer until Stop.
		/// </summary>
		public void Play(int priority, BufferPlayFlags flags)
		{
			lock (_lock)
			{
				if (_clock.IsRunning)
					return;

				_clock.Start();
				if (_wavPath != null)
					_recordTimer = new Timer(delegate { lock (_lock) Record(); }, null, kRecordInterval, kRecordInterval);
			}
		}

		/// <summary>
		/// Stops playing; the play cursor stays where it is.
		/// </summary>
		public void Stop()
		{
			lock (_lock)
			{
				if (!_clock.IsRunning)
					return;

				Record();
				if (_recordTimer != null)
				{
					_recordTimer.Dispose();
					_recordTimer = null;
				}

				_startPosition = (int)((_startPosition + PlayedBytes()) % _data.Length);
				_clock.Reset();
				_recordedBytes = 0;
			}
		}

		/// <summary>
		/// Bytes played since the clock started, in whole frames.
		/// </summary>
		long PlayedBytes()
		{
			return (long)(_clock.Elapsed.TotalSeconds * _format.SamplesPerSecond) * _format.BlockAlign;
		}

		/// <summary>
		/// Appends to the WAV file what was played since the last call (under _lock). The buffer's bytes change only
		/// in Write, which calls this first, so the bytes that the play cursor passed are those still in the buffer,
		/// however many times it went round.
		/// </summary>
		void Record()
		{
			long played = PlayedBytes();
			if (_wavPath == null || played <= _recordedBytes)
				return;

			var heard = new byte[played - _recordedBytes];
			int position = (int)((_startPosition + _recordedBytes) % _data.Length);
			for (int i = 0; i < heard.Length; position = 0)
			{
				int count = (int)Math.Min(heard.Length - i, _data.Length - position);
				Buffer.BlockCopy(_data, position, heard, i, count);
				i += count;
			}
			_recordedBytes = played;

			ApplyVolume(heard);
			AppendToWav(heard);
		}

		void ApplyVolume(byte[] samples)
		{
			if (_volume == 0 || _format.BitsPerSample != 16)
				return;

			double gain = Math.Pow(10, _volume / 2000.0);
			for (int i = 0; i + 1 < samples.Length; i += 2)
			{
				var sample = (short)Math.Round((short)(samples[i] | samples[i + 1] << 8) * gain);
				samples[i] = (byte)sample;
				samples[i + 1] = (byte)(sample >> 8);
			}
		}

		void AppendToWav(byte[] samples)
		{
			lock (WavFileLock)
			{
				using (var file = new FileStream(_wavPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
				using (var writer = new BinaryWriter(file))
				{
					if (file.Length < kWavHeaderBytes)
					{
						file.SetLength(0);
						writer.Write("RIFF".ToCharArray());
						writer.Write(0);
						writer.Write("WAVEfmt ".ToCharArray());
						writer.Write(16);
						writer.Write((short)_format.FormatTag);
						writer.Write(_format.Channels);
						writer.Write(_format.SamplesPerSecond);
						writer.Write(_format.AverageBytesPerSecond);
						writer.Write(_format.BlockAlign);
						writer.Write(_format.BitsPerSample);
						writer.Write("data".ToCharArray());
						writer.Write(0);
					}

					file.Seek(0, SeekOrigin.End);
					writer.Write(samples);

					// The RIFF and data chunk sizes.
					file.Seek(4, SeekOrigin.Begin);
					writer.Write((int)(file.Length - 8));
					file.Seek(kWavHeaderBytes - 4, SeekOrigin.Begin);
					writer.Write((int)(file.Length - kWavHeaderBytes));
				}
			}
		}
	}
}
