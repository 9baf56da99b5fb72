using System;
using System.Runtime.Serialization;

namespace SymeZa.AirTunes.Server.IPNetworking
{
	/// <summary>
	/// Exception that for AirTunesConnection Connected, close or drop events when an
	/// exception is thrown when trying to read or write to the network.  For example,
	/// if connection is closed on the other end an IOException is thrown, since we
	/// are trying to write to a connection that is now closed.  In this case we need
	/// to signal that the connection is closed.  This class wraps the real exception.
	/// </summary>
	[Serializable]
	public class AirTunesConnectionClosedException : Exception
	{
		/// <summary>
		/// Callers catch this one type to treat any read or write failure as the connection being
		/// closed. The original error is kept as innerException.
		/// </summary>
		public AirTunesConnectionClosedException()
			: base()
		{
		}

		public AirTunesConnectionClosedException(string message)
			: base(message)
		{
		}

		public AirTunesConnectionClosedException(string message,
			Exception innerException)
			: base(message, innerException)
		{
		}

		/// <summary>
		/// Serialization constructor, needed because the class is marked Serializable.
		/// </summary>
		protected AirTunesConnectionClosedException(SerializationInfo info,
			StreamingContext context)
			: base(info, context)
		{
		}
	}
}
