using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SymeZa.SlipstreamRemote
{
	/** 
	 * SSRAuthenticationNonceMessage represents a message sent to request
	 * a server authentication nonce.
	 */
	public class SSRAuthenticationNonceMessage : SSRRequestMessage
	{
		/// <summary>
		/// The request name is fixed at construction, so a new instance already names the
		/// authenticationNonce request before any JSON is read.
		/// </summary>
		public SSRAuthenticationNonceMessage()
		{
			_request = "authenticationNonce";
		}

		public override void PopulateWithJSON(string json)
		{
			// Decode the JSON:
			dynamic data = JObject.Parse(json);

			// Include only the fields relevant to this message type:
			ErrorCode = data.errorCode;
			ErrorExplanation = data.errExplanation;
			Request = data.request;
			RequestID = data.requestID;

			// Validate:
			if (RequestID == null || Request == null) {
				throw new SSRException("Invalid SSRAuthenticationNonceMessage message.");
			}
		}
	}
}
