/*
 * Session states and the callbacks an RTSP session uses to reach the rest of the server. On SETUP,
 * RtspConnection calls SetRemotePorts before GetLocalPorts. It forwards fmtp and the sender name
 * from ANNOUNCE, parameters and metadata from SET_PARAMETER, and FLUSH to RTSPRequestFlush.
 */
using System;
using System.Collections.Generic;
using System.Net.Security;

using Org.Mentalis.Security.Cryptography;

using SymeZa.Logger;
using SymeZa.AirTunes.Server.Rtp;
using SymeZa.AirTunes.Server.Rtp.Audio;
using SymeZa.AirTunes.Server.Rtsp;
using SymeZa.AirTunes.Server.PList;
using SymeZa.AirTunes.Server.IPNetworking;
using SymeZa.AirTunesClientLib;
using System.Drawing;
namespace SymeZa.AirTunes.Server.Rtsp {
    /// <summary>
    /// RtspConnection moves from Init to Ready after a successful SETUP, and to
    /// ConnetionStateRecord on RECORD.
    /// </summary>
    public enum ConnectionState {
        ConnectionStateInit,
        ConnectionStateReady,
        ConnectionStatePlay,
        ConnetionStateRecord
    };
    public delegate void ReceivedData (Object sender, byte[] theData);
    internal interface RtspConnectionDelegate {
        /// <summary>
        /// Returning false makes RtspConnection answer SETUP with 400 Bad Request.
        /// </summary>
        bool GetLocalPorts (out int serverPort, out int controlPort, out int timingPort);
        bool SetRemotePorts (int controlPort, int timingPort);
        void SetParameter (String parameter, String value);
        void SetSamplesPerPacket (uint samplesPerPacket);
        void SetClientComputerName (String name);
        void SetMetadata(Dictionary<String, String> metadata);
        void SetMetadataImage(Image img);
        void RTSPRequestFlush ();
    }
}
