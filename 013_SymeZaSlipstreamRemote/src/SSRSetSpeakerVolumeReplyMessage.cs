/*
 * Reply to a set-speaker-volume request that carries an optional success flag and error message.
 * ToJSON copies whichever of them is non-null into the inherited data map before base
 * serialization. PopulateWithJSON reads both from the incoming "data" object and requires replyID
 * and success.
 */
using Newtonsoft.Json.Linq;

namespace SymeZa.SlipstreamRemote
{
	public class SSRSetSpeakerVolumeReplyMessage : SSRReplyMessage {
		/// <summary>
		/// Nullable, so an absent flag can be told apart from false.
		/// </summary>
		private bool? _success;
		private string _errorMessage;
		public bool? Success { get { return _success; } set { _success = value; } }
		public string ErrorMessage { get { return _errorMessage; } set { _errorMessage = value; } }
		
		public SSRSetSpeakerVolumeReplyMessage() : base() {
			_success = null;
			_errorMessage = null;
		}
		
		public override string ToJSON() {
			// Only null is skipped, so a false flag is still written.
			if (_success != null)			_data["success"] = _success;
			if (_errorMessage != null)		_data["errorMessage"] = _errorMessage;
			return base.ToJSON();
		}
		
		public override void PopulateWithJSON(string json) {
			dynamic jo = JObject.Parse(json);
			this.ErrorCode = jo.errorCode;
			this.ErrorExplanation = jo.errExplanation;
			ReplyID = jo.replyID;
			Success = jo.data.success;
			ErrorMessage = jo.data.errorMessage;

			if (this.ReplyID == null || this.Success == null) {
				throw new SSRException("Invalid setSpeakerVolumeReplied message.");
			}
		}
	}
}
