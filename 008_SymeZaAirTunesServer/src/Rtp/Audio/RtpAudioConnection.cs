/*
 * Receives RTP audio packets, wraps each in an RtpAudioPacket that carries the shared ALAC
 * decoder, and hands it to an RtpAudioPacketPlayer, which decrypts, decodes and plays it. Before
 * queuing, each packet is classed as newer or older than the last sequence number seen. New
 * packets update the received and lost counters and raise an event with the range of skipped
 * sequence numbers; old ones raise a separate event. Clock and timestamp offsets arrive separately
 * and are summed into the player's time adjustment, and playback starts once both have been set.
 */
using System;
using System.Net.Sockets;
using SymeZa.AirTunes.Server.IPNetworking;

namespace SymeZa.AirTunes.Server.Rtp.Audio
{
	/// <summary>
	/// Owns one ALACWrapper for the connection; every packet built by RtpAudioConnection decodes
	/// through this same instance.
	/// </summary>
	sealed class Decoder : IDisposable
	{
		ALACWrapper _Alac;		
		
		public Decoder( int frames )
		{
			_Alac = new ALACWrapper();
		}
		
		/// <summary>
		/// If DecodeFrame throws, the input bytes are returned unchanged, so the caller still gets
		/// a buffer.
		/// </summary>
		public byte[] DecodeData( byte[] data )
		{			
			try {
				uint size = 0;		
				return _Alac.DecodeFrame( data, ref size );
			} catch ( Exception ex ) {
				Logger.SharedLogger.Write( "Got bad alac data." );
				Logger.SharedLogger.Write( ex.ToString() );
			}
			
			return data;
		}
		#region IDisposable Members

		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}

		#endregion
		
		/// <summary>
		/// Only the explicit Dispose path releases the wrapper; the finalizer passes false and
		/// leaves managed objects alone.
		/// </summary>
		private void Dispose( bool disposing )
		{
			if( disposing )
			{
				_Alac.Dispose();
				_Alac = null;
			}
		}
			
		~Decoder()
		{			
			Dispose( false );
		}
	}
	
	
	internal class RtpAudioConnection : RtpConnection
	{
		#region Constants

		/// <summary>
		/// AcceptsPayloadType compares against this value, so packets of any other payload type are
		/// left to the base class.
		/// </summary>
		private const int kRTPAudioPayloadType = 96;
		/// <summary>
		/// Frames per packet, passed to both the decoder and the player.
		/// </summary>
		private const int kPacketFrameCount = 352;

		#endregion

		#region Fields

		RtpAudioPacketPlayer mPlayer = null;
		Decoder			mDecoder = null;

		double mClockDelta = 0.0, mTimestampDelta = 0.0;
		bool mHaveClockDelta = false, mHaveTimestampDelta = false;

		int mPacketsReceived = 0, mPacketsLost = 0, 
			mRecentPacketsReceived = 0, mRecentPacketsLost = 0;
		DateTime mPacketCountTime = DateTime.Now;
		#endregion

		#region Properties

		internal RtpAudioPacketPlayer PacketPlayer
		{
			get { return mPlayer; }
			set { mPlayer = value; }
		}

		#endregion

		#region Events

		public event ReceivedNewSequenceNumberEventHandler ReceivedNewSequenceNumber;
		public event ReceivedOldSequenceNumberEventHandler ReceivedOldSequenceNumber;

		#endregion

		public RtpAudioConnection(ISyncedAudioPlayerFactory audioPlayerFactory,
			SyncCloseSignaler closeSignaler, AddressFamily family) : 
			base(closeSignaler, family)
		{
			mDecoder = new Decoder( kPacketFrameCount );
			mPlayer = new RtpAudioPacketPlayer(audioPlayerFactory,
				closeSignaler, kPacketFrameCount);
		}

		protected override void HandlePacket(RtpHeader header, byte[] packetData)
		{
			RtpAudioPacket audioPacket = RtpAudioPacket.PacketFromData(header, packetData, mDecoder);
			if (audioPacket == null)
			{
				Logger.SharedLogger.Write("Received audio packet with invalid header");
				return;
			}

			// Must be asked before AddPacket, because AddPacket moves the player's last sequence
			// number up to this packet, and asking afterwards would compare the packet with
			// itself.
			if (mPlayer.IsNewPacket(audioPacket))
			{
				mPacketsReceived++;
				mRecentPacketsReceived++;

				RtpResendRange missingSequenceRange = 
					mPlayer.MissingRangeForNewPacket(audioPacket);

				// The sequence numbers skipped between the previous newest packet and this one are
				// counted as lost.
				mPacketsLost += missingSequenceRange.Length;
				mRecentPacketsLost += missingSequenceRange.Length;

				OnReceivedNewSequenceNumber(audioPacket.SequenceNumber,
					missingSequenceRange);

				// Both lifetime totals are zeroed together once either comes within 1000 of
				// int.MaxValue, so the received and lost figures stay comparable.
				if (mPacketsReceived > int.MaxValue - 1000 ||
					mPacketsLost > int.MaxValue - 1000)
				{
					mPacketsLost = mPacketsReceived = 0;
				}

				// The recent counters are cleared when more than five minutes have passed since
				// the last clear; this is checked only when a new packet arrives.
				if (DateTime.Now > mPacketCountTime.AddMinutes(5.0))
				{
					mPacketCountTime = DateTime.Now;
					mRecentPacketsLost = 0;
					mRecentPacketsReceived = 0;
				}
			}
			else
			{
				OnReceivedOldSequenceNumber(audioPacket.SequenceNumber);
			}

			// New and old packets alike reach the player; only the counters and events differ.
			mPlayer.AddPacket(audioPacket);
		}

		public byte[] AESKey
		{
			set { mPlayer.AESKey = value; }
		}

		public byte[] AESIV
		{
			set { mPlayer.AESIV = value; }
		}

		protected override bool AcceptsPayloadType(byte payloadType)
		{
			return payloadType == kRTPAudioPayloadType;
		}

		protected override int PreferredPort 
		{
			get { return -1; }
		}

		private void UpdateDeltas()
		{
			if (mPlayer == null)
			{
				return;
			}

			// The sum is pushed on every update, even before both parts are known, so the player's
			// adjustment follows whichever part has arrived.
			mPlayer.PlaybackTimeDelta = mClockDelta + mTimestampDelta;

			// Playback starts only after both a clock delta and a now-playing timestamp have been
			// received.
			if (mHaveClockDelta && mHaveTimestampDelta)
			{
				mPlayer.CanStartPlaying();
			}
		}

		public double ClockDelta
		{
			set 
			{
				mClockDelta = value;
				mHaveClockDelta = true;
				UpdateDeltas();
			}
		}

		public void SetNowPlayingTimestamp(UInt64 timestamp, TimeSpan remoteTime)
		{
			// Stores how far the stream time leads the remote time: a timestamp worth 10.5 s
			// against a remote time of 10.0 s gives a delta of 0.5.
			double playbackTime = timestamp / RtpTiming.kTimestampsPerSec;
			mTimestampDelta = playbackTime - remoteTime.TotalSeconds;
			mHaveTimestampDelta = true;
			UpdateDeltas();
		}

		public float PlaybackVolume 
		{
			get { return mPlayer.PlaybackVolume; }
			set { mPlayer.PlaybackVolume = value; }
		}

		public void Flush()
		{
			mPlayer.Flush();
		}

		public override void Run()
		{
			base.Run();
			mPlayer.Run();
		}

		public override void Stop()
		{
			base.Stop();
			mPlayer.StopPlay();
			mPlayer.Stop();
		}

		public int PacketsReceived
		{
			get { return mPacketsReceived; }
		}

		public int PacketsLost
		{
			get { return mPacketsLost; }
		}

		public int RecentPacketsReceived
		{
			get { return mRecentPacketsReceived; }
		}

		public int RecentPacketsLost
		{
			get { return mRecentPacketsLost; }
		}

		protected virtual void OnReceivedNewSequenceNumber(UInt16 seqNum, 
			RtpResendRange missingSequenceRange)
		{
			if (ReceivedNewSequenceNumber != null)
			{
				ReceivedNewSequenceNumber(this, seqNum, missingSequenceRange);
			}
		}

		protected virtual void OnReceivedOldSequenceNumber(UInt16 seqNum)
		{
			if (ReceivedOldSequenceNumber != null)
			{
				ReceivedOldSequenceNumber(this, seqNum);
			}
		}
	}
}
