using System.Net.Sockets;
using SymeZa.Logger;
using SymeZa.AirTunes.Server.IPNetworking;
using Org.Mentalis.Security.Cryptography;

using System.Security.Cryptography;
using System.Security.Permissions;


namespace SymeZa.AirTunes.Server.Rtp.Audio {
}
