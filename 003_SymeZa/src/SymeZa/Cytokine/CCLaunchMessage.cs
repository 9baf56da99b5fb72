/*
 * Builds a LAUNCH request to "receiver-0" in the receiver namespace that names the app to start.
 * It carries a fresh requestId and a language fixed to "en-US", and setting PayLoad stores the
 * dictionary as JSON.
 */
using Extensions.Api.CastChannel;
using System.Collections.Generic;

namespace SymeZa.Cytokine
{
  public class CCLaunchMessage : CCMessage
  {
    public CCLaunchMessage(string source, string appID)
      : base(source, "receiver-0", NAMESPACE_RECEIVER)
    {
      _message.PayloadType = CastMessage.Types.PayloadType.String;
      IDictionary<string, object> _typedPayload = new Dictionary<string, object>();
      _typedPayload.Add("type", "LAUNCH");
      _typedPayload.Add("appId", appID);
      _typedPayload.Add("requestId", GetNextRequestId());
      _typedPayload.Add("language", "en-US");
      this.PayLoad = _typedPayload;
    }
  }
}
