/*
 * Two serializable exceptions. SyncClosedException is thrown when a wait is cut short by a close
 * signal, and ProtocolException when RTSP request lines are malformed.
 */
using System;
using System.Runtime.Serialization;
namespace SymeZa.AirTunes.Server {
    [Serializable()]
    public class SyncClosedException : System.Exception {
        /// <summary>
        /// The parameterless constructor supplies a default message instead of leaving it empty.
        /// </summary>
        public SyncClosedException() : base("A sync closed error occurred.") { }
        public SyncClosedException(string message) : base(message) { }
        public SyncClosedException(string message, System.Exception innerException) : base(message, innerException) { }
        /// <summary>
        /// Used when the runtime deserializes an instance; it only forwards to the base class.
        /// </summary>
        protected SyncClosedException(SerializationInfo info, StreamingContext context) : base(info, context) {}
    }
    [Serializable()]
    public class ProtocolException : System.Exception {
        public ProtocolException() : base("A protocol error occurred.") { }
        public ProtocolException(string message) : base(message) { }
        public ProtocolException(string message, System.Exception innerException) : base(message, innerException) { }
        protected ProtocolException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
