/*
 * Declares RTSP connection states, a raw data delegate, and the callbacks an RTSP connection uses
 * to reach the server. These exchange local and remote ports, pass stream parameters, the client
 * name, metadata and an image, request a flush, and read the playback volume.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography;
using SymeZa.Neurotransmitter;

namespace SymeZa.AirTunes.Server.Rtsp
{
	public enum ConnectionState {
		ConnectionStateInit,
		ConnectionStateReady,
		ConnectionStatePlay,
		ConnetionStateRecord
	};
	
	public delegate void ReceivedData (object sender, byte[] theData);

	interface RtspConnectionDelegate
	{
		bool GetLocalPorts (out int serverPort, out int controlPort, out int timingPort);
		bool SetRemotePorts (int controlPort, int timingPort);
		
		void SetParameter (string parameter, string value);
		void SetSamplesPerPacket(uint samplesPerPacket);

		void SetClientComputerName(string name);
		void SetMetadata(IDictionary<string,string> metadata);
		void SetMetadataImage(string base64, string mimeType);

		void RTSPRequestFlush ();
		float GetPlaybackVolume();
	}
}
