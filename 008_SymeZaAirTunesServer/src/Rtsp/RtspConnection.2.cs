using System.Net.Security;
using SymeZa.Logger;
using SymeZa.AirTunes.Server.Rtp;
using SymeZa.AirTunes.Server.Rtp.Audio;
using Org.Mentalis.Security.Cryptography;
using SymeZa.AirTunes.Server.Rtsp.Apple;
using SymeZa.AirTunes.Server.PList;
using SymeZa.AirTunes.Server.IPNetworking;
using SymeZa.AirTunesClientLib;

namespace SymeZa.AirTunes.Server.Rtsp {
}
