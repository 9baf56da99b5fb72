/*
 * Carries a reply holding a DACP port number. ToJSON adds the port to the inherited _data map only
 * when it has a value. PopulateWithJSON reads the error fields, replyID and data.port from JSON
 * and rejects input that lacks a reply ID or a port.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SymeZa.SlipstreamRemote
{
  public class SSRGetDACPPortReplyMessage : SSRReplyMessage
  {
    private int? _port;
    public int? Port { get { return _port; } set { _port = value; } }

    public SSRGetDACPPortReplyMessage()
    {
      _port = null;
    }

    public override string ToJSON()
    {
      // A null port leaves any existing "port" entry in _data untouched rather than removing it.
      if (_port.HasValue) _data["port"] = _port;
      return base.ToJSON();
    }

    public override void PopulateWithJSON(string json)
    {
      dynamic obj = JObject.Parse(json);
      ErrorCode = obj.errorCode;
      ErrorExplanation = obj.errExplanation;
      ReplyID = obj.replyID;
      Port = obj.data.port;

      if (ReplyID == null || !Port.HasValue)
        throw new SSRException("Invalid getDACPPortReply message.");
    }
  }
}
