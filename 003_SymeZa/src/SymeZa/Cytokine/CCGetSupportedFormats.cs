/*
 * Builds a GET_SUPPORTED_FORMATS request in the CastPlay namespace. It goes to the given transport
 * rather than to "receiver-0" and carries a requestId from the shared counter; setting PayLoad
 * serializes it to JSON.
 */
using Extensions.Api.CastChannel;
using System.Collections.Generic;

namespace SymeZa.Cytokine
{
  public class CCGetSupportedFormats : CCMessage
  {
    public CCGetSupportedFormats(string source, string transportId)
      : base(source, transportId, NAMESPACE_RACASTPLAY)
    {
      _message.PayloadType = CastMessage.Types.PayloadType.String;
      IDictionary<string, object> _typedPayload = new Dictionary<string, object>();
      _typedPayload.Add("type", "GET_SUPPORTED_FORMATS");
      _typedPayload.Add("requestId", GetNextRequestId());
      this.PayLoad = _typedPayload;
    }
  }
}
