/*
 * Carries an incoming speakerConnectedChanged notification holding a long identifier and a
 * nullable connected flag. PopulateWithJSON reads the top-level error and request fields plus
 * data.longIdentifier and data.connected, and rejects the message if the request, the identifier
 * or the flag is absent. ToJSON copies whichever of the two fields are set into the inherited
 * _data map, clears RequestID and then calls the base serializer.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// Incoming message. Not intended to be serialized on this end.

namespace SymeZa.SlipstreamRemote
{
  public class SSRSpeakerConnectedChangedMessage : SSRRequestMessage
  {
    private String _longIdentifier;
    private Boolean? _connected;
    public String LongIdentifier { get { return this._longIdentifier; } set { this._longIdentifier = value; } }
    public Boolean? Connected { get { return this._connected; } set { this._connected = value; } }

    public SSRSpeakerConnectedChangedMessage() : base()
    {
      this._request       = "speakerConnectedChanged";

      this._longIdentifier = null;
      this._connected     = null;
    }

    public override String ToJSON()
    {
      // Fields that are unset are skipped, so they are left out of _data instead of being written
      // as null.
      if(this._longIdentifier != null)    this._data["longIdentifier"] = this._longIdentifier;
      if(this._connected.HasValue)        this._data["connected"]      = this._connected;

      RequestID = null;

      return base.ToJSON();
    }

    public override void PopulateWithJSON(String json)
    {
      dynamic obj = JObject.Parse(json);

      ErrorCode           = (int?)obj.errorCode;
      ErrorExplanation    = (String)obj.errExplanation;
      Request             = (String)obj.request;
      RequestID           = (String)obj.requestID;
      LongIdentifier      = (String)obj.data.longIdentifier;
      Connected           = (Boolean?)obj.data.connected;

      if(Request == null || LongIdentifier == null || !Connected.HasValue)
        throw new SSRException("Invalid speakerConnectedChanged message.");
    }
  }
}
