using System;
using System.Runtime.Serialization;

namespace SymeZa.AirTunes
{
	[Serializable()]
	public class SpeakerException : Exception
	{
		#region "Instance Variables"
		private string mInformation;
		private string mShortMessage;
		#endregion

		public string Information {
			get { return mInformation; }
			set { mInformation = value; }
		}

		public string ShortMessage {
			get { return mShortMessage; }
			set { mShortMessage = value; }
		}

		#region "Constructors"
		/// <summary>
		/// Ignores the speaker and leaves both texts null; derived classes set ShortMessage and
		/// Information after calling this.
		/// </summary>
		protected SpeakerException(Speaker speaker)
		{
		}	//	protected SpeakerException(Speaker speaker)

		public SpeakerException() : base()
		{
		}	//	public SpeakerException()

		public SpeakerException(Speaker speaker, string shortMessage, string information) : base()
		{
			ShortMessage = shortMessage;
			Information = information;
		}	//	public SpeakerException(Speaker speaker, string shortMessage, string information)

		public SpeakerException(string shortMessage, string information) : this(null, shortMessage, information)
		{
		}	//	public SpeakerException(string shortMessage, string information)

		public SpeakerException(string information) : this("Speaker Error", information)
		{
		}	//	public SpeakerException(string information)

		/// <summary>
		/// Replaces the base text entirely. Null parts join as empty, so ("timeout") gives "Speaker
		/// Error: timeout" and the parameterless form gives ": ".
		/// </summary>
		public override string Message {
			get { return (ShortMessage + ": " + Information); }
		}

		/// <summary>
		/// The message is also stored as Information, so Message reads "Speaker Error: " plus it,
		/// not the base text.
		/// </summary>
		public SpeakerException(string message, Exception innerException) : base(message, innerException)
		{
			ShortMessage = "Speaker Error";
			Information = message;
		}	//	public SpeakerException(string message, Exception innerException)

		protected SpeakerException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}	//	protected SpeakerException(SerializationInfo info, StreamingContext context)
		#endregion
	}	//	public class SpeakerException : Exception
}	//	namespace SymeZa.AirTunes
