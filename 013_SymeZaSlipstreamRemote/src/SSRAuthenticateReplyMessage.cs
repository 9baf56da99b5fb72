using Newtonsoft.Json.Linq;

namespace SymeZa.SlipstreamRemote
{
	/// <summary>
	/// The outcome of each method an authenticate request tried; a method not tried stays null.
	/// </summary>
	public class SSRAuthenticateReplyMessage : SSRReplyMessage
	{
		public bool? DACPSuccess { get; set; }
		public bool? PasswordSuccess { get; set; }

		public override string ToJSON()
		{
			if (DACPSuccess != null) _data["dacpSuccess"] = DACPSuccess;
			if (PasswordSuccess != null) _data["passwordSuccess"] = PasswordSuccess;
			return base.ToJSON();
		}

		public override void PopulateWithJSON(string json)
		{
			dynamic obj = JObject.Parse(json);
			ErrorCode = obj.errorCode;
			ErrorExplanation = obj.errExplanation;
			ReplyID = obj.replyID;
			DACPSuccess = obj.data.dacpSuccess;
			PasswordSuccess = obj.data.passwordSuccess;

			if (ReplyID == null)
				throw new SSRException("Invalid authenticateReply message.");
		}
	}
}
