/*
 * Builds and reads a "getSourceList" request, adding an optional icon size to the outgoing data
 * and requiring it when parsing.
 */
using Newtonsoft.Json.Linq;

namespace SymeZa.SlipstreamRemote
{
	public class SSRGetSourceListMessage : SSRRequestMessage
	{
		private int? _iconSize;
		public int? IconSize { get { return _iconSize; } set { _iconSize = value; } }
		
		public SSRGetSourceListMessage() : base()
		{
			_request = "getSourceList";
			_iconSize = null;
		}

		public override string ToJSON ()
		{
			// The key is written only when a size is set.
			if (_iconSize != null)
				_data ["iconSize"] = _iconSize;
			return base.ToJSON();
		}
		
		public override void PopulateWithJSON (string json)
		{
			dynamic JSON = JObject.Parse (json);
			ErrorCode = JSON.errorCode;
			ErrorExplanation = JSON.errExplanation;
			Request = JSON.request;
			RequestID = JSON.requestID;
			IconSize = JSON.data.iconSize;
			
			// The error code and explanation may be absent, but request ID, request name and icon
			// size must all be present.
			if (RequestID == null || Request == null || IconSize == null)
				throw new SSRException ("Invalid getSourceList message.");
		}
	}
}
