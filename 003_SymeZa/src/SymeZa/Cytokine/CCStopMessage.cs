/*
 * Builds a STOP request to "receiver-0" in the receiver namespace that names the session to end,
 * plus a requestId from the shared counter. Setting PayLoad serializes the dictionary into the
 * message text.
 */
using Extensions.Api.CastChannel;
using System.Collections.Generic;

namespace SymeZa.Cytokine
{
  public class CCStopMessage : CCMessage
  {
    public CCStopMessage(string source, string sessionID)
      : base(source, "receiver-0", NAMESPACE_RECEIVER)
    {
      _message.PayloadType = CastMessage.Types.PayloadType.String;
      IDictionary<string, object> _typedPayload = new Dictionary<string, object>();
      _typedPayload.Add("type", "STOP");
      _typedPayload.Add("sessionId", sessionID);
      _typedPayload.Add("requestId", GetNextRequestId());
      this.PayLoad = _typedPayload;
    }
  }
}
