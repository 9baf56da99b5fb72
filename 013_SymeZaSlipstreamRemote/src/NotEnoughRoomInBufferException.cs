using System;
using System.Diagnostics.Contracts;
using System.Net.Sockets;

using Newtonsoft.Json.Linq;

using Mono.Zeroconf;
using Mono.Zeroconf.Providers.Bonjour;

namespace SymeZa.SlipstreamRemote
{
	#region Exceptions

	[Serializable]
	public class NotEnoughRoomInBufferException : Exception
	{
		public NotEnoughRoomInBufferException() {}
		public NotEnoughRoomInBufferException(string message) : base(message) {}
		public NotEnoughRoomInBufferException(string message, Exception innerException) : base(message, innerException) {}
		/// <summary>
		/// Deserialization constructor that [Serializable] needs; without it, rebuilding this
		/// exception from serialized data fails at run time.
		/// </summary>
		protected NotEnoughRoomInBufferException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {}
	}

	/// <summary>
	/// A message that can't be read: invalid or missing fields.
	/// </summary>
	public class SSRException : Exception
	{
		public SSRException(string message) : base(message) {}
		public SSRException(string message, Exception innerException) : base(message, innerException) {}
	}

	/// <summary>
	/// The protocol can't run, e.g. no Zeroconf provider to browse with.
	/// </summary>
	public class SSRProtocolException : SSRException
	{
		public SSRProtocolException(string message, Exception innerException) : base(message, innerException) {}
	}

	#endregion // Exceptions
}
