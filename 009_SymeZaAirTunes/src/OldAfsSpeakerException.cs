using System;
using System.Runtime.Serialization;

namespace SymeZa.AirTunes
{
	#region "Class Declaration"
	[Serializable()]
	public class OldAfsSpeakerException : SpeakerException
	{
		#region "Constructors"
		/// <summary>
		/// The speaker is never read, so null is accepted. Title and detail are fixed, giving
		/// "Airfoil Speakers error: The Airfoil Speakers version ...".
		/// </summary>
		public OldAfsSpeakerException(Speaker speaker) : base("Airfoil Speakers error", "The Airfoil Speakers version that you are trying to connect to is out of date and not compatible with this version of Airfoil. Please upgrade your copy of Airfoil ")
		{
		}	//	public OldAfsSpeakerException(Speaker speaker) 

		/// <summary>
		/// Leaves both texts null, so Message is only ": ".
		/// </summary>
		public OldAfsSpeakerException() : base()
		{
		}	//	public OldAfsSpeakerException()

		public OldAfsSpeakerException(string message) : base(message)
		{
		}	//	public OldAfsSpeakerException(string message)

		public OldAfsSpeakerException(string message, Exception innerException) : base(message, innerException)
		{
			ShortMessage = "Speaker Error";
			Information = message;
		}	//	public OldAfsSpeakerException(string message, Exception innerException)

		protected OldAfsSpeakerException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}	//	protected OldAfsSpeakerException(SerializationInfo info, StreamingContext context)
		#endregion
	}	//	public class OldAfsSpeakerException : SpeakerException
	#endregion
}	//	namespace SymeZa.AirTunes
