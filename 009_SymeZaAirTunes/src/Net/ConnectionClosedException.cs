/*
 * Defines two speaker exceptions, one for a connection the remote side closed and one for an
 * aborted connection; each passes a fixed title and message to SpeakerException.
 */
namespace SymeZa.AirTunes.Net
{
    class ConnectionClosedException : SymeZa.AirTunes.SpeakerException
    {
        public ConnectionClosedException()
            : base("Connection Closed", "The remote speaker closed the connection")
        {
        }
    }

    class ConnectionAbortedException : SymeZa.AirTunes.SpeakerException
    {
        public ConnectionAbortedException()
            : base("Connection Aborted", "The connection to the remote speaker was aborted")
        {
        }
    }
}
