/*
 * Runs the timing exchange. A background thread sends a timing request about once a second,
 * stamped with the local time, over a UDP client connected to the remote endpoint. Replies of
 * payload type 83 are turned into an estimate of the offset between the remote and local clocks,
 * blended into a running average and reported through TimingDeltaChanged. Stop blocks until the
 * sending thread has seen the close signal and exited.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SymeZa.AirTunes.Server.IPNetworking;

namespace SymeZa.AirTunes.Server.Rtp
{
	internal class RtpTimingConnection : RtpConnection
	{
		#region Constants

		private const byte kRTPTimingPayloadSendType = 82;
		private const byte kRTPTimingPayloadRecvType = 83;
		/// <summary>
		/// Each new estimate gets 20% weight: an old delta of 1.0 and a new one of 2.0 give 0.8 ×
		/// 1.0 + 0.2 × 2.0 = 1.2.
		/// </summary>
		private const double kNewTimingWeight = 0.2;

		#endregion

		#region Fields

		/// <summary>
		/// Starts at the smallest TimeSpan so the first reply passes the ordering check.
		/// </summary>
		TimeSpan mLastTimeReceived = TimeSpan.MinValue;
		/// <summary>
		/// NaN marks that no estimate exists yet, so the first one is taken as it is.
		/// </summary>
		double mClockDelta = double.NaN;

		ManualResetEvent mStopEvent = new ManualResetEvent(false);
		SyncCloseSignaler mCloseSignaler;

		#endregion

		#region Events

		public event TimingDeltaEventHandler TimingDeltaChanged;

		#endregion

		public RtpTimingConnection(SyncCloseSignaler closeSignaler, IPEndPoint remoteAddress, AddressFamily family) :
			base(closeSignaler, family)
		{
			mCloseSignaler = closeSignaler;
			mUdpClient.Connect(remoteAddress);
		}

		protected override void HandlePacket(RtpHeader header, byte[] packetData)
		{
			RtpTimingPacket receivedTiming = RtpTimingPacket.PacketFromData(header, packetData);
			if (receivedTiming == null)
			{
				Logger.SharedLogger.Write("Received timing packet with invalid data");
				return;
			}

			TimeSpan referenceTimeNoOffset = receivedTiming.ReferenceTime.Time;
			// Replies whose reference time is not newer than the last accepted one are dropped, so
			// repeated or reordered replies do not enter the average.
			if (referenceTimeNoOffset > mLastTimeReceived)
			{
				TimeSpan localTime = RtpTiming.Now;
				TimeSpan receivedTime = receivedTiming.ReceivedTime.Time;
				TimeSpan sentTime = receivedTiming.SentTime.Time;

				// Midpoints of the remote receive and send stamps and of the local send and
				// receive times: reference 10.0, now 10.2, remote 15.05 and 15.15 give 15.1 − 10.1
				// = 5.0.
				double remoteRecv = (receivedTime.TotalSeconds + sentTime.TotalSeconds) / 2.0;
				double localRefTime = (localTime.TotalSeconds + referenceTimeNoOffset.TotalSeconds) / 2.0;

				double thisDelta = remoteRecv - localRefTime;

				if (double.IsNaN(mClockDelta))
				{
					mClockDelta = thisDelta;
				}
				else
				{
					mClockDelta = (mClockDelta * (1.0 - kNewTimingWeight)) + 
						(thisDelta * kNewTimingWeight);
				}

				Logger.SharedLogger.Write("Received time {1}.. delta now {0}",
					mClockDelta, remoteRecv);

				OnTimingDeltaChanged(mClockDelta);
				mLastTimeReceived = referenceTimeNoOffset;
			}
			else
			{
				Logger.SharedLogger.Write("Skipping timing packet as refTime({0}) <= last({1})",
					referenceTimeNoOffset, mLastTimeReceived);
			}
		}

		protected override bool AcceptsPayloadType(byte payloadType)
		{
			return payloadType == kRTPTimingPayloadRecvType;
		}

		protected override int PreferredPort 
		{
			get { return 6002; }
		}

		public override void Run()
		{
			base.Run();

			ThreadStart ts = new ThreadStart(RunThread);
			Thread runThread = new Thread(ts);
			runThread.Start();
		}

		public override void Stop()
		{
			// Waits until RunThread sets the event on exit before the base class stops, so it
			// blocks until the sender loop has ended.
			mStopEvent.WaitOne();
			base.Stop();
		}

		private void RunThread()
		{
			bool keepGoing = true;
			ushort seq = 0;
			RtpHeader header = new RtpHeader();

			header.PayloadType = kRTPTimingPayloadSendType;
			header.Marker = true;

			Logger.SharedLogger.Write(2, "Timing thread running");

			while (keepGoing)
			{
				try
				{
					// seq is a ushort, so it wraps from 65535 back to 0.
					header.SequenceNumber = seq++;

					RtpTimeField currTime = new RtpTimeField(RtpTiming.Now);
					RtpTimingPacket timingPacket = new RtpTimingPacket(header, currTime);

					byte[] packetData = timingPacket.PacketData;

					int numSent = mUdpClient.Send(packetData, packetData.Length);
					if (numSent != packetData.Length)
					{
						Logger.SharedLogger.Write("Timing packet didn't send packets correctly {0} vs {1}",
							packetData.Length, numSent);
					}

					try
					{
						// A SyncClosedException from this wait is the only thing that ends the
						// loop; other errors are logged and the loop goes on.
						mCloseSignaler.WaitForTimeout(1000);
					}
					catch (SyncClosedException)
					{
						keepGoing = false;
					}
				}
				catch (Exception ex)
				{
					Logger.SharedLogger.Write("Exception while sending packet, ignoring: {0}",
						ex);

					try
					{
						mCloseSignaler.WaitForTimeout(1000);
					}
					catch (SyncClosedException)
					{
						keepGoing = false;
					}
				}					
			}

			mStopEvent.Set();
		}

		protected virtual void OnTimingDeltaChanged(double delta)
		{
			if (TimingDeltaChanged != null)
			{
				TimingDeltaChanged(this, delta);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				((IDisposable)mStopEvent).Dispose();
			}

			base.Dispose(disposing);
		}
	}
}
