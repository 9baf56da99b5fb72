/*
 * Builds a heartbeat PING to "receiver-0" whose payload holds only its type, with no requestId.
 * Setting PayLoad writes it as JSON text.
 */
using Extensions.Api.CastChannel;
using System.Collections.Generic;

namespace SymeZa.Cytokine
{
  public class CCPingMessage : CCMessage
  {
    public CCPingMessage(string source)
      : base(source, "receiver-0", NAMESPACE_HEARTBEAT)
    {
      _message.PayloadType = CastMessage.Types.PayloadType.String;
      IDictionary<string, object> _typedPayload = new Dictionary<string, object>();
      _typedPayload.Add("type", "PING");
      this.PayLoad = _typedPayload;
    }
  }
}
