/*
 * Wraps a metadata dictionary in a reply: ToJSON stores it under "metadata" in the inherited _data
 * before base serialization, and PopulateWithJSON reads the reply fields and data.metadata back,
 * throwing SSRException when the reply ID or metadata is missing.
 */
namespace SymeZa.SlipstreamRemote {
	public class SSRGetSourceMetadataReplyMessage : SSRReplyMessage {
		private SSRMetadataDictionary _metadata;
		public SSRMetadataDictionary Metadata {
			get { return _metadata; }
			set { _metadata = value; }
		}

		public SSRGetSourceMetadataReplyMessage() {
			_metadata = new SSRMetadataDictionary();
		}

		public override string ToJSON() {
			if (_metadata != null) {
				// Null metadata adds no entry here.
				_data["metadata"] = _metadata;
			}
			return base.ToJSON();
		}

		public override void PopulateWithJSON(string json) {
			dynamic j = Newtonsoft.Json.Linq.JObject.Parse(json);
			ErrorCode = j.errorCode;
			ErrorExplanation = j.errExplanation;
			ReplyID = j.replyID;
			Metadata = Newtonsoft.Json.JsonConvert.DeserializeObject<SSRMetadataDictionary>(j.data.metadata.ToString());
			if (ReplyID == null || Metadata == null)
				throw new SSRException("Invalid getSourceMetadataReply message.");
		}
	}
}
