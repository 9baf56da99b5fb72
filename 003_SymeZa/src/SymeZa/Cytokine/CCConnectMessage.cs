/*
 * Builds a CONNECT message in the connection namespace whose payload holds only its type, with no
 * requestId. The one-argument constructor addresses "receiver-0" and the other addresses a given
 * destination.
 */
using Extensions.Api.CastChannel;
using System.Collections.Generic;

namespace SymeZa.Cytokine
{
  public class CCConnectMessage : CCMessage
  {
    public CCConnectMessage(string source) : this(source, "receiver-0") { }

    public CCConnectMessage(string source, string destination)
      : base(source, destination, NAMESPACE_CONNECTION)
    {
      _message.PayloadType = CastMessage.Types.PayloadType.String;
      IDictionary<string, object> _typedPayload = new Dictionary<string, object>();
      _typedPayload.Add("type", "CONNECT");
      this.PayLoad = _typedPayload;
    }
  }
}
