/*
 * Reports that a speaker's firmware is too old to connect, as a SpeakerException whose Message
 * joins ShortMessage and Information with ": ". Only the Speaker constructor builds
 * speaker-specific text; the other constructors follow the base class's conventions.
 */
using System;
using System.Runtime.Serialization;
using System.Globalization;

namespace SymeZa.AirTunes
{
	[Serializable()]
	public class OldFirmwareSpeakerException : SpeakerException
	{
		#region "Constructors"
		/// <summary>
		/// The base constructor this calls stores nothing, so both texts are set here, and speaker
		/// must not be null because its Name is read.
		/// </summary>
		public OldFirmwareSpeakerException(Speaker speaker) : base(speaker)
		{
			ShortMessage = string.Format(CultureInfo.InvariantCulture, "Unable to connect to \"{0}\"", speaker.Name);
			Information = string.Format(CultureInfo.InvariantCulture, "The firmware on the \"{0}\" Airport Express is out of date, preventing Airfoil from connecting.", speaker.Name);
		}	//	public OldFirmwareSpeakerException(Speaker speaker) 

		public OldFirmwareSpeakerException() : base()
		{
		}	//	public OldFirmwareSpeakerException()

		/// <summary>
		/// Chains to the base one-string constructor, which sets ShortMessage to "Speaker Error"
		/// and Information to message.
		/// </summary>
		public OldFirmwareSpeakerException(string message) : base(message)
		{
		}	//	public OldFirmwareSpeakerException(string message)

		public OldFirmwareSpeakerException(string message, Exception innerException) : base(message, innerException)
		{
			ShortMessage = "Speaker Error";
			Information = message;
		}	//	public OldFirmwareSpeakerException(string message, Exception innerException)

		protected OldFirmwareSpeakerException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}	//	protected OldFirmwareSpeakerException(SerializationInfo info, StreamingContext context)
		#endregion
	}	//	public class OldFirmwareSpeakerException : SpeakerException
}	//	namespace SymeZa.AirTunes
