/*
 * Base for request messages: carries the request name and request identifier, serialized as
 * request and requestID, with MessageID returning the request identifier.
 */
using System.Runtime.Remoting.Messaging;

using Newtonsoft.Json;

namespace SymeZa.SlipstreamRemote {
  public abstract class SSRRequestMessage : SSRMessage {
    #region Public Properties

    [JsonProperty(PropertyName = "request")]
    public string Request {
      get {
        return this._request;
      }
      set {
        this._request = value;
      }
    }

    [JsonProperty(PropertyName = "requestID")]
    public string RequestID {
      get {
        return this._requestID;
      }
      set {
        this._requestID = value;
      }
    }

    public override string MessageID {
      get {
        return this.RequestID;
      }
    }

    #endregion

    #region Protected Instance Variables

    /// <summary>
    /// Protected so subclass constructors can assign the request name directly, as the
    /// remote-control-changed request does.
    /// </summary>
    protected string _request;
    protected string _requestID;

    #endregion
  }
}
