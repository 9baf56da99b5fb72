/*
 * Serializable exception that the stream and UDP readers throw when the peer closes the connection
 * or socket I/O fails, wrapping the underlying error.
 */
using System;
using System.Runtime.Serialization;

namespace SymeZa.AirTunes.Server.IPNetworking {
    [Serializable]
    public class AirTunesConnectionClosedException : Exception {
        /// <summary>
        /// Unlike the other exceptions, this leaves the message at the base default.
        /// </summary>
        public AirTunesConnectionClosedException() {}

        public AirTunesConnectionClosedException(string message) : base(message) {}
        
        public AirTunesConnectionClosedException(string message, Exception innerException) : base(message, innerException) {}
        
        protected AirTunesConnectionClosedException(SerializationInfo info, StreamingContext context) : base(info, context) {}
    }
}
