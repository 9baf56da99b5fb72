using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SymeZa.SlipstreamRemote
{
	/** 
	 * SSRAuthenticationNonceReplyMessage represents a reply that a server
	 * would send to a client's authenticationNonce request.
	 */
	public class SSRAuthenticationNonceReplyMessage : SSRReplyMessage
	{
		private string _nonce;
		public string Nonce {
			get { return _nonce; }
			set { _nonce = value; }
		}

		public SSRAuthenticationNonceReplyMessage()
		{
			_nonce = null;
		}

		public override string ToJSON()
		{
			// The nonce is written only when set, so a reply without one omits the key rather than
			// emitting null.
			if (_nonce != null) _data["nonce"] = _nonce;

			return base.ToJSON();
		}

		public override void PopulateWithJSON(string json)
		{
			// Decode the JSON:
			dynamic data = JObject.Parse(json);

			// Include only the fields relevant to this message type:
			ErrorCode = data.errorCode;
			ErrorExplanation = data.errExplanation;
			ReplyID = data.replyID;
			// The nonce is read from the nested data object, not the top level.
			Nonce = data.data.nonce;

			// Validate:
			if (ReplyID == null || Nonce == null) {
				throw new SSRException("Invalid authenticationNonceReply message.");
			}
		}
	}
}
