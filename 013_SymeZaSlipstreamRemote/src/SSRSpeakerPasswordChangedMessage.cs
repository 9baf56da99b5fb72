/*
 * Represents a speakerPasswordChanged message with a long identifier and a nullable password flag.
 * ToJSON copies the fields that are set into the inherited data object before base serialization,
 * while PopulateWithJSON fills the message from JSON and throws when a required field is missing.
 */
using Newtonsoft.Json.Linq;

namespace SymeZa.SlipstreamRemote
{
  public class SSRSpeakerPasswordChangedMessage : SSRRequestMessage
  {
    private string           _longIdentifier     ;
    private bool?            _password           ;

    public string LongIdentifier { get { return _longIdentifier;  } set { _longIdentifier = value; } }
    public bool?  Password       { get { return _password;        } set { _password       = value; } }
  
    
    public SSRSpeakerPasswordChangedMessage() : base()
    { 
      _request                  = "speakerPasswordChanged";
      _longIdentifier           = null;
      _password                 = null;
    }
    
    public override string ToJSON()
    {
      // Null fields are skipped, so the data object gets only keys that were assigned.
      if (_longIdentifier != null)    _data["longIdentifier"]     = _longIdentifier;
      if (_password != null)          _data["password"]           = _password;

      // Every call clears the request ID before the base class serializes.
      RequestID = null;

      return base.ToJSON();
    }
    
    public override void PopulateWithJSON(string json)
    {
      dynamic jsonDoc           = JObject.Parse(json);
      
      ErrorCode                 = jsonDoc.errorCode;
      ErrorExplanation          = jsonDoc.errExplanation;
      Request                   = jsonDoc.request;
      RequestID                 = jsonDoc.requestID;

      LongIdentifier            = jsonDoc.data.longIdentifier;
      Password                  = jsonDoc.data.password;

      // A key missing from the parsed JSON reads as null, so an absent field fails this check.
      if (Request == null || LongIdentifier == null || Password == null)
      {
        throw new SSRException("Invalid speakerPasswordChanged message.");
      }
    }
  }
  
}
