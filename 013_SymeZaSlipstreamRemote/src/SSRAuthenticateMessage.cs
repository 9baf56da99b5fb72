using Newtonsoft.Json.Linq;

namespace SymeZa.SlipstreamRemote
{
	/// <summary>
	/// Asks the server to authenticate this connection with a DACP-ID, or with the password's
	/// HMAC-SHA1 (uppercase hex) keyed with the nonce of an authenticationNonce reply, or both.
	/// </summary>
	public class SSRAuthenticateMessage : SSRRequestMessage
	{
		public string DACPID { get; set; }
		public string Password { get; set; }

		public SSRAuthenticateMessage()
		{
			_request = "authenticate";
		}

		public override string ToJSON()
		{
			if (DACPID != null) _data["dacpID"] = DACPID;
			if (Password != null) _data["password"] = Password;
			return base.ToJSON();
		}

		public override void PopulateWithJSON(string json)
		{
			dynamic obj = JObject.Parse(json);
			ErrorCode = obj.errorCode;
			ErrorExplanation = obj.errExplanation;
			Request = obj.request;
			RequestID = obj.requestID;
			DACPID = obj.data.dacpID;
			Password = obj.data.password;

			if (RequestID == null || Request == null)
				throw new SSRException("Invalid authenticate message.");
		}
	}
}
