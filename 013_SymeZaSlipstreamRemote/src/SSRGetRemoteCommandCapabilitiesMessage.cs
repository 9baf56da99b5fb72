/*
 * Builds a getRemoteCommandCapabilities request. The constructor presets the request name.
 * PopulateWithJSON instead takes every field from parsed JSON and rejects input that lacks a
 * request ID or a request name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SymeZa.SlipstreamRemote
{
  public class SSRGetRemoteCommandCapabilitiesMessage : SSRRequestMessage
  {
    public SSRGetRemoteCommandCapabilitiesMessage()
    {
      _request = "getRemoteCommandCapabilities";
    }

    public override void PopulateWithJSON(string json)
    {
      dynamic obj = JObject.Parse(json);
      ErrorCode = obj.errorCode;
      ErrorExplanation = obj.errExplanation;
      // This overwrites the name preset by the constructor, so a parsed message with no request
      // field fails the check below.
      Request = obj.request;
      RequestID = obj.requestID;

      if (RequestID == null || Request == null)
        throw new SSRException("Invalid getRemoteCommandCapabilities message.");
    }
  }
}
