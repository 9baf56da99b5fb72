/*
 * Represents an incoming sourceMetadataChanged request: the constructor sets the request name,
 * PopulateWithJSON fills the inherited error and request fields from a JSON string, and ToJSON
 * clears RequestID before handing off to the base serializer.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// Incoming message. Not intended to be serialized on this end.

namespace SymeZa.SlipstreamRemote
{
  public class SSRSourceMetadataChangedMessage : SSRRequestMessage
  {

    public SSRSourceMetadataChangedMessage() : base()
    {
      this._request = "sourceMetadataChanged";
    }

    public override String ToJSON()
    {
      RequestID = null;
      return base.ToJSON();
    }

    public override void PopulateWithJSON(String json)
    {
      dynamic obj = JObject.Parse(json);

      ErrorCode = (int?)obj.errorCode;
      ErrorExplanation = (String)obj.errExplanation;
      Request = (String)obj.request;
      RequestID = (String)obj.requestID;

      // Only a missing request field makes the message invalid; absent error fields simply stay
      // null.
      if(Request == null)
        throw new SSRException("Invalid sourceMetadataChanged message.");
    }
  }
}
