/*
 * Stores up to three optional nested messages (an AuthChallenge, an AuthResponse and an AuthError)
 * as a Protocol Buffers message. WriteTo and CalculateSize emit each present field as a
 * length-delimited entry. The two MergeFrom overloads fill or combine instances by merging into
 * existing sub-messages rather than replacing them. Clone and the copy constructor copy each
 * present field through its own Clone, and Equals and GetHashCode compare field values.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Extensions.Api.CastChannel {

  #region Messages
  /// <summary>
  /// Messages for authentication protocol between a sender and a receiver.
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public sealed class DeviceAuthMessage : pb::IMessage<DeviceAuthMessage> {
    /// <summary>
    /// The parser's factory gives it an empty instance to fill whenever it reads a message from
    /// input.
    /// </summary>
    private static readonly pb::MessageParser<DeviceAuthMessage> _parser = new pb::MessageParser<DeviceAuthMessage>(() => new DeviceAuthMessage());
    public static pb::MessageParser<DeviceAuthMessage> Parser { get { return _parser; } }

    public static pbr::MessageDescriptor Descriptor {
      // Looks up the fifth message type in the reflection descriptor, so this index must match the
      // message's position there.
      get { return global::Extensions.Api.CastChannel.CastChannelReflection.Descriptor.MessageTypes[4]; }
    }

    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    public DeviceAuthMessage() {
    }

    /// <summary>
    /// Each present sub-message is cloned rather than shared, so editing the copy's fields leaves
    /// the source untouched; absent fields stay null.
    /// </summary>
    public DeviceAuthMessage(DeviceAuthMessage other) : this() {
      Challenge = other.challenge_ != null ? other.Challenge.Clone() : null;
      Response = other.response_ != null ? other.Response.Clone() : null;
      Error = other.error_ != null ? other.Error.Clone() : null;
    }

    public DeviceAuthMessage Clone() {
      return new DeviceAuthMessage(this);
    }

    private AuthChallenge challenge_;
    /// <summary>Field number for the "challenge" field.</summary>
    public const int ChallengeFieldNumber = 1;
    public AuthChallenge Challenge {
      get { return challenge_; }
      set {
        challenge_ = value;
      }
    }

    private AuthResponse response_;
    /// <summary>Field number for the "response" field.</summary>
    public const int ResponseFieldNumber = 2;
    public AuthResponse Response {
      get { return response_; }
      set {
        response_ = value;
      }
    }

    private AuthError error_;
    /// <summary>Field number for the "error" field.</summary>
    public const int ErrorFieldNumber = 3;
    public AuthError Error {
      get { return error_; }
      set {
        error_ = value;
      }
    }

    public override bool Equals(object other) {
      return Equals(other as DeviceAuthMessage);
    }

    public bool Equals(DeviceAuthMessage other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // object.Equals treats two null fields as equal and a null against a non-null field as
      // unequal.
      if (!object.Equals(Challenge, other.Challenge)) return false;
      if (!object.Equals(Response, other.Response)) return false;
      if (!object.Equals(Error, other.Error)) return false;
      return true;
    }

    public override int GetHashCode() {
      // Starting at 1 and XOR-ing only present fields means a message with all three fields unset
      // hashes to 1.
      int hash = 1;
      if (challenge_ != null) hash ^= Challenge.GetHashCode();
      if (response_ != null) hash ^= Response.GetHashCode();
      if (error_ != null) hash ^= Error.GetHashCode();
      return hash;
    }

    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(pb::CodedOutputStream output) {
      if (challenge_ != null) {
        // Tag 10 is (field 1 << 3) | wire type 2, the length-delimited type; 18 and 26 below
        // follow the same rule for fields 2 and 3.
        output.WriteRawTag(10);
        output.WriteMessage(Challenge);
      }
      if (response_ != null) {
        output.WriteRawTag(18);
        output.WriteMessage(Response);
      }
      if (error_ != null) {
        output.WriteRawTag(26);
        output.WriteMessage(Error);
      }
    }

    public int CalculateSize() {
      int size = 0;
      if (challenge_ != null) {
        // One byte for the tag plus the length-prefixed body; for example, a 5-byte challenge body
        // adds 1 + 1 + 5 = 7.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Challenge);
      }
      if (response_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Response);
      }
      if (error_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Error);
      }
      return size;
    }

    /// <summary>
    /// A null argument leaves this message unchanged; fields present in other are merged
    /// recursively, so sub-fields unset there keep their current values here.
    /// </summary>
    public void MergeFrom(DeviceAuthMessage other) {
      if (other == null) {
        return;
      }
      if (other.challenge_ != null) {
        if (challenge_ == null) {
          challenge_ = new global::Extensions.Api.CastChannel.AuthChallenge();
        }
        Challenge.MergeFrom(other.Challenge);
      }
      if (other.response_ != null) {
        if (response_ == null) {
          response_ = new global::Extensions.Api.CastChannel.AuthResponse();
        }
        Response.MergeFrom(other.Response);
      }
      if (other.error_ != null) {
        if (error_ == null) {
          error_ = new global::Extensions.Api.CastChannel.AuthError();
        }
        Error.MergeFrom(other.Error);
      }
    }

    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      // ReadTag returns 0 at the end of input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            // Unrecognised tags are skipped, so data carrying other fields still parses.
            input.SkipLastField();
            break;
          case 10: {
            // If the same field appears more than once, later occurrences merge into the instance
            // already read instead of replacing it.
            if (challenge_ == null) {
              challenge_ = new global::Extensions.Api.CastChannel.AuthChallenge();
            }
            input.ReadMessage(challenge_);
            break;
          }
          case 18: {
            if (response_ == null) {
              response_ = new global::Extensions.Api.CastChannel.AuthResponse();
            }
            input.ReadMessage(response_);
            break;
          }
          case 26: {
            if (error_ == null) {
              error_ = new global::Extensions.Api.CastChannel.AuthError();
            }
            input.ReadMessage(error_);
            break;
          }
        }
      }
    }

  }

  #endregion


}

#endregion Designer generated code
