/*
 * Defines a protobuf message that carries one enum field, error_type (field 1), and the enum
 * values it may take. Parser builds empty instances and fills them through
 * MergeFrom(CodedInputStream), which reads tag 8 and skips every other field. WriteTo and
 * CalculateSize both leave the field out when it is zero, so they must agree on that rule. The
 * message's Descriptor is looked up in the shared CastChannelReflection descriptor.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Extensions.Api.CastChannel {

  #region Messages
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public sealed partial class AuthError : pb::IMessage<AuthError> {
    private static readonly pb::MessageParser<AuthError> _parser = new pb::MessageParser<AuthError>(() => new AuthError());
    public static pb::MessageParser<AuthError> Parser { get { return _parser; } }

    public static pbr::MessageDescriptor Descriptor {
      // Index 3 selects the fourth message type in the reflection descriptor, so reordering
      // messages there would change which descriptor this returns.
      get { return global::Extensions.Api.CastChannel.CastChannelReflection.Descriptor.MessageTypes[3]; }
    }

    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    public AuthError() {
    }

    public AuthError(AuthError other) : this() {
      errorType_ = other.errorType_;
    }

    public AuthError Clone() {
      return new AuthError(this);
    }

    /// <summary>Field number for the "error_type" field.</summary>
    public const int ErrorTypeFieldNumber = 1;
    private global::Extensions.Api.CastChannel.AuthError.Types.ErrorType errorType_ = 0;
    public global::Extensions.Api.CastChannel.AuthError.Types.ErrorType ErrorType {
      get { return errorType_; }
      set {
        errorType_ = value;
      }
    }

    public override bool Equals(object other) {
      return Equals(other as AuthError);
    }
    public bool Equals(AuthError other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (ErrorType != other.ErrorType) return false;
      return true;
    }

    public override int GetHashCode() {
      int hash = 1;
      // Starting at 1 and mixing in the field only when non-zero gives every default-valued
      // instance the same hash.
      if (ErrorType != 0) hash ^= ErrorType.GetHashCode();
      return hash;
    }

    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(pb::CodedOutputStream output) {
      if (ErrorType != 0) {
        // Tag 8 is (field number 1 << 3) | wire type 0, the varint type used for enums.
        output.WriteRawTag(8);
        output.WriteEnum((int) ErrorType);
      }
    }

    public int CalculateSize() {
      int size = 0;
      if (ErrorType != 0) {
        // The 1 counts the single tag byte, and ComputeEnumSize adds the varint length of the
        // value.
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) ErrorType);
      }
      return size;
    }

    public void MergeFrom(AuthError other) {
      if (other == null) {
        return;
      }
      // A zero in other counts as unset, so merging never resets this message to InternalError.
      if (other.ErrorType != 0) {
        ErrorType = other.ErrorType;
      }
    }

    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      // ReadTag returns 0 at end of input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
          if (tag == 8) {
            ErrorType = (global::Extensions.Api.CastChannel.AuthError.Types.ErrorType) input.ReadEnum();
          } else {
            // Fields with any other tag are skipped and not kept.
            input.SkipLastField();
          }
        }
    }
    /// <summary>Holder for nested enums and messages.</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static partial class Types {
      public enum ErrorType {
        [pbr::OriginalName("INTERNAL_ERROR")] InternalError = 0,
        [pbr::OriginalName("NO_TLS")] NoTls = 1,
        [pbr::OriginalName("SIGNATURE_ALGORITHM_UNAVAILABLE")] SignatureAlgorithmUnavailable = 2,
      }
    }
  }
  #endregion
}
#endregion Designer generated code
