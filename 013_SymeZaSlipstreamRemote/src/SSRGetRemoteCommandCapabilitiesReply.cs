/*
 * Reply holding a map from protocol name to SSRProtocolDictionary; ToJSON writes it under protocol
 * and PopulateWithJSON reads it from data.protocol.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SymeZa.SlipstreamRemote {
	public class  SSRGetRemoteCommandCapabilitiesReply:SSRReplyMessage {

		private Dictionary<string,SSRProtocolDictionary> _protocol;
		public Dictionary<string,SSRProtocolDictionary> Protocol {
			get { return _protocol; }
			set{ _protocol = value; }
		}

		public  SSRGetRemoteCommandCapabilitiesReply () : base() {
			_protocol = new Dictionary<string, SSRProtocolDictionary>();
		}


		public override string ToJSON () {
			// A null or empty map leaves the protocol key out of _data, so base.ToJSON emits no
			// protocol field.
			if ( _protocol != null && _protocol.Count > 0 ) _data["protocol"] = _protocol;
			return base.ToJSON();
		}




		public override void PopulateWithJSON ( string json ) {
			dynamic obj = JObject.Parse(json);
			ErrorCode = obj.errorCode;
			ErrorExplanation = obj.errExplanation;
			ReplyID = obj.replyID;
			
			// Each JSON property becomes one entry: its value is turned back into text and
			// deserialized, and a repeated name overwrites the earlier entry.
			foreach( var pd in obj.data.protocol ) {
				string key = pd.Name;
				var val = pd.Value;
				Protocol[key] =  JsonConvert.DeserializeObject<SSRProtocolDictionary>(val.ToString());
			}
			// Entries are added to the existing map without clearing it, so one that already held
			// entries passes this check.
			if (ReplyID == null || Protocol == null || Protocol.Keys.Count == 0 ) throw new SSRException ("Invalid getRemoteCommandCapabilitiesReply message.");
		}
	}
}
