/*
 * Declares the contracts that connection and playback code rely on: a close signal that loops poll
 * or wait on, and a synchronized audio player taking timed packets with volume, flush and timing
 * adjustment. It also declares a factory building that player around a close signal, and event
 * delegates.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Xml.Xsl;
using SymeZa.Neurotransmitter;

namespace SymeZa.AirTunes.Server
{
	public delegate void ConnectionEventHandler (object sender, ConnectionEventArgs e);

	public interface ICloseSignaler {
	    bool ShouldClose { get; }
		void WaitForTimeout (int milliseconds);
		void WaitOnAsyncResult (IAsyncResult ar);
	}

	public interface ISyncedAudioPlayer {
		void Play (byte[] data, double time);
		void StartPlay ();
		void StopPlay ();
		float PlaybackVolume { get; set;}
		void Flush ();
		void Run ();
		void Stop ();	
		double TimeAdjustment { set; }
		void Reset ();
	}

	public interface ISyncedAudioPlayerFactory {
		ISyncedAudioPlayer CreateSyncedAudioPlayer (ICloseSignaler closeSignaler);
	}

	public delegate void ReceivedPacket (object sender);
}
