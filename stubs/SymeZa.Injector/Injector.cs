// Stand-in for SymeZa.Injector and the capture hook it injects (native code inside another Windows process, which this
// machine can't run). Started by 012's ApplicationAudioSource as "SymeZa.Injector.exe <process id> <shared block file>",
// it does what the hook does in the process it is pointed at: while the process runs, it beats the block's heartbeat
// and, while the reader sets ShouldOutputAudio, writes the process's audio into the block's ring in real time. The
// audio is the PCM of the WAV file that SYMEZA_HOOK_WAV names (16-bit stereo 44.1 kHz, played in a loop), or a 440 Hz
// tone without it. The block's layout is 012's (Intercept.cs: Settings, Heartbeat, WritePosition, then the ring at
// byte 20, to the end of the file).
using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;

namespace SymeZa.Injector
{
	static class Injector
	{
		const long SettingsOffset = 0;
		const long HeartbeatOffset = 4;
		const long WritePositionOffset = 8;
		const long DataOffset = 20;
		const uint ShouldOutputAudio = 1 << 1;
		const int BytesPerSecond = 44100 * 4;

		static int Main(string[] args)
		{
			int processID = int.Parse(args[0]);
			byte[] pcm = LoadPcm(Environment.GetEnvironmentVariable("SYMEZA_HOOK_WAV"));
			using (var stream = new FileStream(args[1], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
			using (var file = MemoryMappedFile.CreateFromFile(stream, null, 0, MemoryMappedFileAccess.ReadWrite, null, HandleInheritability.None, false))
			using (var block = file.CreateViewAccessor())
			{
				long ringSize = stream.Length - DataOffset;
				long source = 0, written = 0;
				var clock = new Stopwatch();
				while (IsRunning(processID))
				{
					block.Write(HeartbeatOffset, block.ReadUInt32(HeartbeatOffset) + 1);
					if ((block.ReadUInt32(SettingsOffset) & ShouldOutputAudio) == 0)
					{
						clock.Reset();
					}
					else
					{
						if (!clock.IsRunning)
						{
							clock.Start();
							written = 0;
						}
						// What has played since output was switched on, in whole frames.
						long due = (clock.ElapsedMilliseconds * BytesPerSecond / 1000) & ~3L;
						long position = block.ReadUInt32(WritePositionOffset);
						while (written < due)
						{
							int count = (int)Math.Min(due - written, Math.Min(ringSize - position, pcm.Length - source));
							block.WriteArray(DataOffset + position, pcm, (int)source, count);
							position = (position + count) % ringSize;
							source = (source + count) % pcm.Length;
							written += count;
						}
						Thread.MemoryBarrier();
						block.Write(WritePositionOffset, (uint)position);
					}
					Thread.Sleep(10);
				}
			}
			return 0;
		}

		static bool IsRunning(int processID)
		{
			try
			{
				return !Process.GetProcessById(processID).HasExited;
			}
			catch (ArgumentException)
			{
				return false;
			}
		}

		// The data chunk of a WAV file, or a second of the tone.
		static byte[] LoadPcm(string wavPath)
		{
			if (String.IsNullOrEmpty(wavPath))
			{
				var tone = new byte[BytesPerSecond];
				for (int frame = 0; frame < tone.Length / 4; frame++)
				{
					short sample = (short)(8000 * Math.Sin(2 * Math.PI * 440 * frame / 44100));
					for (int channel = 0; channel < 2; channel++)
					{
						tone[frame * 4 + channel * 2] = (byte)sample;
						tone[frame * 4 + channel * 2 + 1] = (byte)(sample >> 8);
					}
				}
				return tone;
			}
			using (var reader = new BinaryReader(File.OpenRead(wavPath)))
			{
				reader.ReadBytes(12);
				while (true)
				{
					string id = new string(reader.ReadChars(4));
					int size = reader.ReadInt32();
					if (id == "data")
						return reader.ReadBytes(size);
					reader.ReadBytes(size + (size & 1));
				}
			}
		}
	}
}
