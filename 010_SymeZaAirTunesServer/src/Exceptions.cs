using System;
using System.Runtime.Serialization;

namespace SymeZa.AirTunes.Server
{
	/// <summary>
	/// Exception for errors when reading/writing from SyncClosedStreams.  This error is
	/// thrown when the method can block is a SyncClosed() call is made.
	/// </summary>
	[Serializable]
	public class SyncClosedException : Exception
	{
		/// <summary>
		/// Used when a blocking read or write is interrupted because the stream was closed through
		/// the sync-close mechanism.
		/// </summary>
		public SyncClosedException()
			: base("A sync closed error occurred.")
		{
		}

		public SyncClosedException(string message)
			: base(message)
		{
		}

		public SyncClosedException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		/// <summary>
		/// Required for an exception marked Serializable so it can be rebuilt when it crosses an
		/// AppDomain or a serialization boundary.
		/// </summary>
		protected SyncClosedException(SerializationInfo info,
			StreamingContext context)
			: base(info, context)
		{
		}
	}

	/// <summary>
	/// Exception for errors when something in the protocol there was a mismatch between
	/// expected information and received information.
	/// </summary>
	[Serializable]
	public class ProtocolException : Exception
	{
		/// <summary>
		/// Thrown when received data does not match what the protocol expects.
		/// </summary>
		public ProtocolException()
			: base("A protocol error occurred.")
		{
		}

		public ProtocolException(string message)
			: base(message)
		{
		}

		public ProtocolException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		/// <summary>
		/// Serialization constructor, matching the Serializable attribute.
		/// </summary>
		protected ProtocolException(SerializationInfo info,
			StreamingContext context)
			: base(info, context)
		{
		}
	}
}
