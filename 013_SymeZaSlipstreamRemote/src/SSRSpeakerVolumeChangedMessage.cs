using Newtonsoft.Json.Linq;

namespace SymeZa.SlipstreamRemote
{
  /// <summary>
  /// Represents a "speakerVolumeChanged" request message.
  /// </summary>
  public class SSRSpeakerVolumeChangedMessage :
    SSRRequestMessage
  {
    private string _longIdentifier;
    private float? _volume;

    /// <summary>
    /// Long identifier for the speaker setup whose volume has changed.
    /// </summary>
    public string LongIdentifier
    {
      get { return _longIdentifier; }
      set { _longIdentifier = value; }
    }

    /// <summary>
    /// Volume of the speaker setup as a percentage from 0 to 1.
    /// </summary>
    public float? Volume
    {
      get { return _volume; }
      set { _volume = value; }
    }

    /// <summary>
    /// Constructs a new instance with logic to handle the associated request.
    /// </summary>
    public SSRSpeakerVolumeChangedMessage()
      :
      base()
    {
      _request = "speakerVolumeChanged";
      // Volume starts as null, so ToJSON leaves out "volume" until a caller sets it.
      _volume = null;
    }

    /// <summary>
    /// Returns the JSON representation of this message.
    /// </summary>
    /// <returns>JSON serialized representation of this message.</returns>
    public override string ToJSON()
    {
      if (_longIdentifier != null) _data["longIdentifier"] = _longIdentifier;
      // Keys are written only when a value is present. An unset volume or identifier is left out
      // of "data" rather than sent as null.
      if (_volume.HasValue) _data["volume"] = _volume;

      // The request ID is not sent in speakerVolumeChanged messages. We reset it to null here to work
      // around that.
      RequestID = null;

      return base.ToJSON();
    }

    /// <summary>
    /// Populates the fields of this instance with the provided JSON data.
    /// </summary>
    /// <param name="json">JSON data to parse out into this instance.</param>
    /// <exception cref="SSRException">If the JSON is invalid.</exception>
    public override void PopulateWithJSON(string json)
    {
      dynamic obj = JObject.Parse(json);

      ErrorCode = obj.errorCode;
      ErrorExplanation = obj.errExplanation;
      Request = obj.request;
      RequestID = obj.requestID;

      LongIdentifier = obj.data.longIdentifier;
      // A missing or null "volume" key converts to a null float?, which the check below rejects.
      Volume = obj.data.volume;

      // Validation runs only after every field is assigned, so a rejected message still leaves its
      // parsed values on this instance. ErrorCode and RequestID are not checked here.
      if (Request == null || LongIdentifier == null || !Volume.HasValue)
      {
        throw new SSRException("Invalid speakerVolumeChanged message.");
      }
    }
  }
}
