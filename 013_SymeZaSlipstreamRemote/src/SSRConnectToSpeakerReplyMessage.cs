using Newtonsoft.Json.Linq;

namespace SymeZa.SlipstreamRemote
{
	/// <summary>
	/// Describes the Slipstream reply to connectToSpeaker request.
	/// </summary>
	public class SSRConnectToSpeakerReplyMessage : SSRReplyMessage
	{
		#region Public methods

		public SSRConnectToSpeakerReplyMessage () : base ()
		{
			_success = null;
			_errorMessage = null;
		}

		/// <summary>
		/// Creates the JSON string from this message.
		/// </summary>
		/// <returns>The JSON string.</returns>
		public override string ToJSON ()
		{
			// Fields left null are not written, so a reply with no success flag serialises without
			// that key and fails its own PopulateWithJSON check.
			if (_success != null) {
				_data ["success"] = _success;
			}
			if (_errorMessage != null) {
				_data ["errorMessage"] = _errorMessage;
			}

			return base.ToJSON ();
		}

		/// <summary>
		/// Populates this message's properties with the JSON string.
		/// </summary>
		/// <param name="json">The JSON string.</param>
		public override void PopulateWithJSON (string json)
		{
			// Uses dynamic access so missing keys yield null rather than throwing; the assignments
			// below rely on JToken-to-nullable conversions, so a present but mistyped value throws
			// instead.
			dynamic json_obj = JObject.Parse (json);

			ErrorCode = json_obj.errorCode;
			ErrorExplanation = json_obj.errExplanation;
			ReplyID = json_obj.replyID;

			// Bool fields
			Success = json_obj.data.success;
			// A missing data object makes this access throw rather than reach the validity check
			// below.
			ErrorMessage = json_obj.data.errorMessage;

			// Check if required fields were initialized
			if (ReplyID == null || Success == null) {
				// Only ReplyID and Success are required; a reply with no errorMessage is accepted.
				throw new SSRException ("Invalid connectToSpeakerReply message.");
			}
		}
		#endregion

		#region Private Properties

		// Reply data
		private bool? _success;
		private string _errorMessage;
		#endregion

		#region Public Properties

		/// <summary>
		/// Success indicator.
		/// </summary>
		/// <value><c>true</c> if operation was successfull; otherwise, <c>false</c>.</value>
		public bool? Success { get { return _success; } set { _success = value; } }

		/// <summary>
		/// Error message in case if operation fails.
		/// </summary>
		public string ErrorMessage { get { return _errorMessage; } set { _errorMessage = value; } }
		#endregion
	}
}
