/*
 * Builds a GET_STATUS request to "receiver-0" in the receiver namespace, tagged with a fresh
 * requestId from the shared counter. Assigning PayLoad writes the payload as JSON text.
 */
using Extensions.Api.CastChannel;
using System.Collections.Generic;

namespace SymeZa.Cytokine
{
  public class CCGetStatusMessage : CCMessage
  {
    public CCGetStatusMessage(string source)
      : base(source, "receiver-0", NAMESPACE_RECEIVER)
    {
      _message.PayloadType = CastMessage.Types.PayloadType.String;
      IDictionary<string, object> _typedPayload = new Dictionary<string, object>();
      _typedPayload.Add("type", "GET_STATUS");
      _typedPayload.Add("requestId", GetNextRequestId());
      this.PayLoad = _typedPayload;
    }
  }
}
