/*
 * Base for reply messages: serializes the reply identifier under the JSON name replyID and returns
 * it as the overridden MessageID.
 */
using System.Runtime.Remoting.Messaging;

using Newtonsoft.Json;

namespace SymeZa.SlipstreamRemote {
  public abstract class SSRReplyMessage : SSRMessage {
    #region Public Properties

    [JsonProperty(PropertyName = "replyID")]
    public string ReplyID {
      get {
        return this._replyID;
      }
      set {
        this._replyID = value;
      }
    }

    public override string MessageID {
      get {
        return this.ReplyID;
      }
    }

    #endregion

    #region Protected Instance Variables

    protected string _replyID;

    #endregion
  }
}
