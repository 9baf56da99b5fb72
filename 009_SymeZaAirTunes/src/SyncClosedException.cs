using System;
using System.Runtime.Serialization;

namespace SymeZa.AirTunes
{
	[Serializable()]
	public class SyncClosedException : SpeakerException
	{
		#region "Constructors"
		/// <summary>
		/// The default text becomes Information under the "Speaker Error" title, so Message reads
		/// "Speaker Error: A SyncClosedException occurred."
		/// </summary>
		public SyncClosedException() : base("A SyncClosedException occurred.")
		{
		}	//	public SyncClosedException() 

		public SyncClosedException(string message) : base(message)
		{
		}	//	public SyncClosedException(string message)

		public SyncClosedException(string message, Exception innerException) : base(message, innerException)
		{
			ShortMessage = "Speaker Error";
			Information = message;
		}	//	public SyncClosedException(string message, Exception innerException)

		protected SyncClosedException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}	//	protected SyncClosedException(SerializationInfo info, StreamingContext context)
		#endregion
	}	//	public class SyncClosedException : SpeakerException
}	//	namespace SymeZa.AirTunes
