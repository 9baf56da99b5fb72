/*
 * Sits between the audio connection and a synced audio player. Each packet is decrypted and
 * decoded, its 32-bit timestamp is extended to 64 bits and turned into seconds, and the audio goes
 * to the player with that time. It also tracks the newest sequence number seen, so the connection
 * can class packets and find gaps. Timing is set through PlaybackTimeDelta, less a fixed 0.25 s.
 */
using System;
using SymeZa.AirTunes.Server.IPNetworking;

namespace SymeZa.AirTunes.Server.Rtp.Audio
{
	internal class RtpAudioPacketPlayer
	{
		#region Constants

		private const double kPlaybackTimeFudge = 0.25;

		#endregion

		#region Fields

		ISyncedAudioPlayer mAudioPlayer;
		RtpTimestampFixer mTimestampFixer;
		bool mIsPlaying = false;
		bool mHasLastSeqNum = false;
		ushort mLastSeqNum;
		byte[] mAESKey;
		byte[] mAESIV;

		public byte[] AESKey
		{
			set { mAESKey = value; }
		}

		public byte[] AESIV
		{
			set { mAESIV = value; }
		}

		#endregion

		public RtpAudioPacketPlayer(ISyncedAudioPlayerFactory audioPlayerFactory,
			SyncCloseSignaler closeSignaler, int framesPerPacket)
		{
			mTimestampFixer = new RtpTimestampFixer();
			mAudioPlayer = audioPlayerFactory.CreateSyncedAudioPlayer(closeSignaler);
		}
		
		public void AddPacket(RtpAudioPacket packet)
		{
			byte[] data = packet.DecodedAudioData(mAESKey, mAESIV);
			UInt64 fullTimestamp = mTimestampFixer.FullTimestampForTimestamp(packet.Timestamp);
	
			double seconds = fullTimestamp / RtpTiming.kTimestampsPerSec;
	
			mAudioPlayer.Play(data, seconds);
	
			// Only newer packets advance the last sequence number, so a late packet never moves it
			// backward.
			if (IsNewPacket(packet))
			{
				mLastSeqNum = packet.SequenceNumber;
				mHasLastSeqNum = true;
			}
		}

		public bool IsNewPacket(RtpAudioPacket packet)
		{
			if (!mHasLastSeqNum)
			{
				return true;
			}

			return RtpTimestampFixer.SeqNumGT(packet.SequenceNumber, mLastSeqNum);
		}

		/// <summary>
		/// Replaces the player with a fresh one and starts it at once; StopPlay cleared mIsPlaying,
		/// so CanStartPlaying does call StartPlay.
		/// </summary>
		public void ResetAudioPlayer(ISyncedAudioPlayerFactory audioPlayerFactory,
			SyncCloseSignaler closeSignaler)
		{
			if (mAudioPlayer != null)
			{
				StopPlay();
				mAudioPlayer.Reset();
			}
			mAudioPlayer = audioPlayerFactory.CreateSyncedAudioPlayer(closeSignaler);
			mAudioPlayer.Run();
			CanStartPlaying();
		}

		public RtpResendRange MissingRangeForNewPacket(RtpAudioPacket packet)
		{
			if (mHasLastSeqNum)
			{
				// The ushort subtraction wraps across rollover: last 65535 and new 2 give a gap of
				// 3, which becomes a range starting at 0 of length 2. A gap of 1 means in order,
				// and gaps of half the space or more report nothing missing.
				ushort gap = (ushort)(packet.SequenceNumber - mLastSeqNum);
				if (gap < ushort.MaxValue / 2 && gap > 1)
				{
					Logger.SharedLogger.Write("MissingRangeForNewPacket: {0} is {1} {2}",
						packet.SequenceNumber, mLastSeqNum + 1, gap - 1);
					return new RtpResendRange((ushort)(mLastSeqNum + 1), (ushort)(gap - 1));
				}
			}

			return new RtpResendRange(0, 0);
		}

		public double PlaybackTimeDelta
		{
			set { mAudioPlayer.TimeAdjustment = value - kPlaybackTimeFudge; }
		}

		/// <summary>
		/// mIsPlaying keeps StartPlay from being called a second time.
		/// </summary>
		public void CanStartPlaying()
		{
			if (!mIsPlaying)
			{
				mAudioPlayer.StartPlay();
			}
			mIsPlaying = true;
		}

		public void StopPlay()
		{
			mIsPlaying = false;
			mAudioPlayer.StopPlay();
		}

		public void Run()
		{
			mAudioPlayer.Run();
		}

		public void Stop()
		{
			mAudioPlayer.Stop();
		}

		public float PlaybackVolume
		{
			get { return mAudioPlayer.PlaybackVolume; }
			set { mAudioPlayer.PlaybackVolume = value; }
		}

		public void Flush()
		{
			mAudioPlayer.Flush();
		}

		public static double Latency
		{
			get { return kPlaybackTimeFudge; }
		}
	}
}
