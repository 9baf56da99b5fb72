/*
 * Builds a CONNECT request in the CastPlay namespace for a given transport. Its payload carries
 * the device model, a predelay, a WebSocket address and a fixed audio format, and assigning
 * PayLoad turns it into JSON text.
 */
using Extensions.Api.CastChannel;
using System.Collections.Generic;

namespace SymeZa.Cytokine
{
  public class CCCastPlayConnectMessage : CCMessage
  {
    public CCCastPlayConnectMessage(string source, string transportID, string deviceModel, int predelay, string url, int port)
      : base(source, transportID, NAMESPACE_RACASTPLAY)
    {
      _message.PayloadType = CastMessage.Types.PayloadType.String;
      IDictionary<string, object> _typedPayload = new Dictionary<string, object>();
      _typedPayload.Add("type", "CONNECT");
      _typedPayload.Add("requestId", GetNextRequestId());
      _typedPayload.Add("model", deviceModel);
      _typedPayload.Add("predelay", predelay);
      _typedPayload.Add("url", string.Format("ws://{0}:{1}/", url, port));

      // Nested object with a fixed format: 2 channels of LPCM at 48000 Hz.
      _typedPayload.Add("format", new Dictionary<string, object>() { { "channels", 2 }, { "format", "lpcm" }, { "rate", 48000 } });
      this.PayLoad = _typedPayload;
    }
  }
}
