using SymeZa.AirTunes.Server;
using SymeZa.AirTunes.Server.PList;
using SymeZa.Logger;

namespace SymeZa.AirTunes.Server.Rtsp.Apple {
}
