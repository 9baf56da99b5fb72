/*
 * Carries the reply to a subscribe request: notification names, two optional permission flags and
 * a list of speaker records. ToJSON copies set or non-empty fields into the inherited _data map
 * before the base serializer runs. PopulateWithJSON reads them back from a JSON string, fills in
 * missing speaker names, and rejects a reply without a reply ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace SymeZa.SlipstreamRemote {
  public class SSRSubscribeReplyMessage : SSRReplyMessage {

    private List<String> _notifications;
    private bool? _canConnect;
    private bool? _canRemoteControl;
    private List<SSRSpeakerDictionary> _speakers;

    public List<String> Notifications {
      get { return _notifications; }
      set { _notifications = value; }
    }

    public bool? CanConnect {
      get { return _canConnect; }
      set { _canConnect = value; }
    }

    public bool? CanRemoteControl {
      get { return _canRemoteControl; }
      set { _canRemoteControl = value; }
    }

    public List<SSRSpeakerDictionary> Speakers {
      get { return _speakers; }
      set { _speakers = value; }
    }

    /// <summary>
    /// Both flags start as false rather than null, so a fresh reply always writes them in ToJSON.
    /// </summary>
    public SSRSubscribeReplyMessage()
      : base() {
        _notifications = new List<string>();
        _canConnect = false;
        _canRemoteControl = false;
        _speakers = new List<SSRSpeakerDictionary>();
    }

    /// <summary>
    /// Keys are only ever set in _data, never removed, so a list emptied after an earlier call
    /// keeps its old entry.
    /// </summary>
    public override string ToJSON() {
      if (_notifications != null && _notifications.Count > 0)
        _data["notifications"] = _notifications;
      if (_canConnect != null)
        _data["canConnect"] = _canConnect;
      if (_canRemoteControl != null)
        _data["canRemoteControl"] = _canRemoteControl;
      if (_speakers != null && _speakers.Count > 0)
        _data["speakers"] = _speakers;

      return base.ToJSON();
    }

    public override void PopulateWithJSON(string json) {
    dynamic parsedJson = JObject.Parse(json);

    ErrorCode = parsedJson.errorCode;
    ErrorExplanation = parsedJson.errExplanation;
    ReplyID = parsedJson.replyID;
    CanConnect = parsedJson.data.canConnect;
    CanRemoteControl = parsedJson.data.canRemoteControl;

    // Parsed entries are appended to the existing lists, so populating the same instance twice
    // keeps earlier entries.
    // Empty lists are left out of the JSON, so a missing list reads as none.
    if (parsedJson.data.notifications != null)
    foreach (dynamic notification in parsedJson.data.notifications) {
      Notifications.Add((string)notification);
    }

    if (parsedJson.data.speakers != null)
    foreach (dynamic jsonSpeaker in parsedJson.data.speakers) {
      SSRSpeakerDictionary speaker = (SSRSpeakerDictionary)JsonConvert.DeserializeObject<SSRSpeakerDictionary>(jsonSpeaker.ToString());
      if (speaker.Name == null) {
        try {
          // The name falls back to the text after the first '@', so "abc@Kitchen@2" gives
          // "Kitchen@2". Without an '@' the name stays null. A null LongIdentifier throws and is
          // logged, and the speaker is still added.
          string[] nameComponents = speaker.LongIdentifier.Split(new char[] { '@' }, count: 2);
          if (nameComponents.Length == 2) {
            speaker.Name = nameComponents[1];
          }
        } catch (Exception ex) {
          Logger.Write(@"Couldn't parse name of remote speaker from {0}: {1}", 
            speaker.LongIdentifier, 
            ex);
        }
      }
      Speakers.Add(speaker);
    }

    // This check runs after every field is set, so a rejected reply leaves the instance partly
    // filled.
    if (ReplyID == null) {
        throw new SSRException("Invalid subscribeReply message.");
    }

    }
  }
}
