/*
 * Reports that a speaker cannot take this program's audio format, with the user-facing text held
 * in ShortMessage and Information, which the base Message combines. Its constructor set matches
 * the other speaker exceptions.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Globalization;

namespace SymeZa.AirTunes
{
	[Serializable()]
	public class UnsupportedAudioFormatException : SpeakerException
	{
		#region "Constructors"
		/// <summary>
		/// Builds the text from speaker.Name, so a null speaker throws; a speaker named Kitchen
		/// gives Message "Could Not Connect To Remote Speaker: This version of Airfoil is not
		/// compatible with "Kitchen"".
		/// </summary>
		public UnsupportedAudioFormatException(Speaker speaker) : base(speaker)
		{
			ShortMessage = "Could Not Connect To Remote Speaker";
			Information = string.Format(CultureInfo.InvariantCulture, "This version of Airfoil is not compatible with \"{0}\"", speaker.Name);
		}	//	public UnsupportedAudioFormatException(Speaker speaker) 

		/// <summary>
		/// Leaves both texts null, so Message comes out as just ": ".
		/// </summary>
		public UnsupportedAudioFormatException() : base()
		{
		}	//	public UnsupportedAudioFormatException()

		public UnsupportedAudioFormatException(string message) : base(message)
		{
		}	//	public UnsupportedAudioFormatException(string message)

		public UnsupportedAudioFormatException(string message, Exception innerException) : base(message, innerException)
		{
			ShortMessage = "Speaker Error";
			Information = message;
		}	//	public UnsupportedAudioFormatException(string message, Exception innerException)

		protected UnsupportedAudioFormatException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}	//	protected UnsupportedAudioFormatException(SerializationInfo info, StreamingContext context)
		#endregion
	}	//	public class UnsupportedAudioFormatException : SpeakerException
}	//	namespace SymeZa.AirTunes
