using System.Net.Sockets;
using SymeZa.Logger;
using SymeZa.AirTunes.Server.IPNetworking;
using Org.Mentalis.Security.Cryptography;
namespace SymeZa.AirTunes.Server.Rtp {
}
