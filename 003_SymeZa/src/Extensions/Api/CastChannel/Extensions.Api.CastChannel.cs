/*
 * Defines Protocol Buffers message classes for a cast channel protocol and a static holder that
 * builds their shared reflection descriptor. The static constructor of CastChannelReflection
 * base64-decodes an embedded descriptor and binds it to the CLR types. Each message's static
 * Descriptor property then reads one entry from that shared descriptor by index. Every message
 * class follows the same pattern: a parser factory, copy-constructor-based Clone, field-by-field
 * Equals and GetHashCode, WriteTo and CalculateSize that skip fields holding default values, and
 * two MergeFrom overloads. One overload copies from another instance, and the other reads tagged
 * fields from a CodedInputStream until the input ends.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Extensions.Api.CastChannel {

  /// <summary>Holder for reflection information generated from cast_channel.proto</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public static class CastChannelReflection {
    #region Descriptor
    /// <summary>
    /// Assigned once by the static constructor below and only read afterwards, so each message
    /// Descriptor lookup sees the same FileDescriptor instance.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    /// <summary>
    /// The runtime runs this once, before the first access to Descriptor, so the descriptor is
    /// ready before any message class asks for its MessageTypes entry.
    /// </summary>
    static CastChannelReflection() {
      // The serialized descriptor is stored as base64 text split into chunks, and it is joined and
      // decoded here into raw bytes for FromGeneratedCode.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChJjYXN0X2NoYW5uZWwucHJvdG8SG2V4dGVuc2lvbnMuYXBpLmNhc3RfY2hh",
            "bm5lbCLjAgoLQ2FzdE1lc3NhZ2USUgoQcHJvdG9jb2xfdmVyc2lvbhgBIAEo",
            "DjI4LmV4dGVuc2lvbnMuYXBpLmNhc3RfY2hhbm5lbC5DYXN0TWVzc2FnZS5Q",
            "cm90b2NvbFZlcnNpb24SEQoJc291cmNlX2lkGAIgASgJEhYKDmRlc3RpbmF0",
            "aW9uX2lkGAMgASgJEhEKCW5hbWVzcGFjZRgEIAEoCRJKCgxwYXlsb2FkX3R5",
            "cGUYBSABKA4yNC5leHRlbnNpb25zLmFwaS5jYXN0X2NoYW5uZWwuQ2FzdE1l",
            "c3NhZ2UuUGF5bG9hZFR5cGUSFAoMcGF5bG9hZF91dGY4GAYgASgJEhYKDnBh",
            "eWxvYWRfYmluYXJ5GAcgASgMIiEKD1Byb3RvY29sVmVyc2lvbhIOCgpDQVNU",
            "VjJfMV8wEAAiJQoLUGF5bG9hZFR5cGUSCgoGU1RSSU5HEAASCgoGQklOQVJZ",
            "EAEifQoNQXV0aENoYWxsZW5nZRJNChJzaWduYXR1cmVfYWxnb3JpdG0YBCAB",
            "KA4yLy5leHRlbnNpb25zLmFwaS5jYXN0X2NoYW5uZWwuU2lnbmF0dXJlQWxn",
            "b3JpdGhtSABCHQobc2lnbmF0dXJlX2FsZ29yaXRobV9wcmVzZW50ItIBCgxB",
            "dXRoUmVzcG9uc2USEQoJc2lnbmF0dXJlGAEgASgMEh8KF2NsaWVudF9hdXRo",
            "X2NlcnRpZmljYXRlGAIgASgMEiAKGGludGVybWVkaWF0ZV9jZXJ0aWZpY2F0",
            "ZRgDIAMoDBJNChJzaWduYXR1cmVfYWxnb3JpdG0YBCABKA4yLy5leHRlbnNp",
            "b25zLmFwaS5jYXN0X2NoYW5uZWwuU2lnbmF0dXJlQWxnb3JpdGhtSABCHQob",
            "c2lnbmF0dXJlX2FsZ29yaXRobV9wcmVzZW50IqMBCglBdXRoRXJyb3ISRAoK",
            "ZXJyb3JfdHlwZRgBIAEoDjIwLmV4dGVuc2lvbnMuYXBpLmNhc3RfY2hhbm5l",
            "bC5BdXRoRXJyb3IuRXJyb3JUeXBlIlAKCUVycm9yVHlwZRISCg5JTlRFUk5B",
            "TF9FUlJPUhAAEgoKBk5PX1RMUxABEiMKH1NJR05BVFVSRV9BTEdPUklUSE1f",
            "VU5BVkFJTEFCTEUQAiLGAQoRRGV2aWNlQXV0aE1lc3NhZ2USPQoJY2hhbGxl",
            "bmdlGAEgASgLMiouZXh0ZW5zaW9ucy5hcGkuY2FzdF9jaGFubmVsLkF1dGhD",
            "aGFsbGVuZ2USOwoIcmVzcG9uc2UYAiABKAsyKS5leHRlbnNpb25zLmFwaS5j",
            "YXN0X2NoYW5uZWwuQXV0aFJlc3BvbnNlEjUKBWVycm9yGAMgASgLMiYuZXh0",
            "ZW5zaW9ucy5hcGkuY2FzdF9jaGFubmVsLkF1dGhFcnJvcipKChJTaWduYXR1",
            "cmVBbGdvcml0aG0SDwoLVU5TUEVDSUZJRUQQABITCg9SU0FTU0FfUEtDUzF2",
            "MTUQARIOCgpSU0FTU0FfUFNTEAJCAkgDYgZwcm90bzM="));
      // The empty dependency array means this descriptor imports no other descriptor files. The
      // outer type info registers SignatureAlgorithm as a top-level enum and five message types in
      // order. The property-name and oneof-name strings must match the generated C# members,
      // because reflection uses them to find accessors. The message order fixes the MessageTypes
      // indices used by each Descriptor property, so reordering this array would mismatch them.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Extensions.Api.CastChannel.SignatureAlgorithm), }, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Extensions.Api.CastChannel.CastMessage), global::Extensions.Api.CastChannel.CastMessage.Parser, new[]{ "ProtocolVersion", "SourceId", "DestinationId", "Namespace", "PayloadType", "PayloadUtf8", "PayloadBinary" }, null, new[]{ typeof(global::Extensions.Api.CastChannel.CastMessage.Types.ProtocolVersion), typeof(global::Extensions.Api.CastChannel.CastMessage.Types.PayloadType) }, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Extensions.Api.CastChannel.AuthChallenge), global::Extensions.Api.CastChannel.AuthChallenge.Parser, new[]{ "SignatureAlgoritm" }, new[]{ "SignatureAlgorithmPresent" }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Extensions.Api.CastChannel.AuthResponse), global::Extensions.Api.CastChannel.AuthResponse.Parser, new[]{ "Signature", "ClientAuthCertificate", "IntermediateCertificate", "SignatureAlgoritm" }, new[]{ "SignatureAlgorithmPresent" }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Extensions.Api.CastChannel.AuthError), global::Extensions.Api.CastChannel.AuthError.Parser, new[]{ "ErrorType" }, null, new[]{ typeof(global::Extensions.Api.CastChannel.AuthError.Types.ErrorType) }, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Extensions.Api.CastChannel.DeviceAuthMessage), global::Extensions.Api.CastChannel.DeviceAuthMessage.Parser, new[]{ "Challenge", "Response", "Error" }, null, null, null)
          }));
    }
    #endregion
  }
  #region Messages
  /// <summary>
  /// Mutable message with seven scalar fields. A field equal to its default (zero enum, empty
  /// string or empty bytes) is treated as absent by WriteTo, CalculateSize, GetHashCode and
  /// MergeFrom(CastMessage).
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public sealed class CastMessage : pb::IMessage<CastMessage> {
    /// <summary>
    /// The factory lambda gives the parser a fresh empty instance for each parse, which
    /// MergeFrom(CodedInputStream) then fills.
    /// </summary>
    private static readonly pb::MessageParser<CastMessage> _parser = new pb::MessageParser<CastMessage>(() => new CastMessage());
    public static pb::MessageParser<CastMessage> Parser { get { return _parser; } }

    /// <summary>
    /// Index 0 matches CastMessage's position in the GeneratedClrTypeInfo array of the reflection
    /// class.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor {
      get { return global::Extensions.Api.CastChannel.CastChannelReflection.Descriptor.MessageTypes[0]; }
    }

    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    /// <summary>
    /// The string and byte fields start empty rather than null, and their setters reject null, so
    /// later code can call Length on them without a null check.
    /// </summary>
    private string sourceId_ = "";
    private string destinationId_ = "";
    private string namespace_ = "";
    private string payloadUtf8_ = "";
    private pb::ByteString payloadBinary_ = pb::ByteString.Empty;

    public CastMessage() {}

    /// <summary>
    /// Copies every backing field directly. Strings and ByteString are immutable, so sharing the
    /// references keeps the copy independent of later changes to the source.
    /// </summary>
    public CastMessage(CastMessage other) : this() {
      protocolVersion_ = other.protocolVersion_;
      sourceId_ = other.sourceId_;
      destinationId_ = other.destinationId_;
      namespace_ = other.namespace_;
      payloadType_ = other.payloadType_;
      payloadUtf8_ = other.payloadUtf8_;
      payloadBinary_ = other.payloadBinary_;
    }

    public CastMessage Clone() {
      return new CastMessage(this);
    }

    public const int ProtocolVersionFieldNumber = 1;
    /// <summary>
    /// Zero is the only value of ProtocolVersion, so a fresh message already holds Castv210.
    /// </summary>
    private global::Extensions.Api.CastChannel.CastMessage.Types.ProtocolVersion protocolVersion_ = 0;
    public global::Extensions.Api.CastChannel.CastMessage.Types.ProtocolVersion ProtocolVersion {
      get { return protocolVersion_; }
      set {
        protocolVersion_ = value;
      }
    }

    public const int SourceIdFieldNumber = 2;
    public string SourceId {
      get { return sourceId_; }
      set {
        // CheckNotNull throws ArgumentNullException on null, keeping the invariant that the string
        // fields are never null.
        sourceId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    public const int DestinationIdFieldNumber = 3;
    public string DestinationId {
      get { return destinationId_; }
      set {
        destinationId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    public const int NamespaceFieldNumber = 4;
    public string Namespace {
      get { return namespace_; }
      set {
        namespace_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    public const int PayloadTypeFieldNumber = 5;
    private global::Extensions.Api.CastChannel.CastMessage.Types.PayloadType payloadType_ = 0;
    public global::Extensions.Api.CastChannel.CastMessage.Types.PayloadType PayloadType {
      get { return payloadType_; }
      set {
        payloadType_ = value;
      }
    }

    public const int PayloadUtf8FieldNumber = 6;
    public string PayloadUtf8 {
      get { return payloadUtf8_; }
      set {
        payloadUtf8_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    public const int PayloadBinaryFieldNumber = 7;
    public pb::ByteString PayloadBinary {
      get { return payloadBinary_; }
      set {
        payloadBinary_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>
    /// A non-CastMessage argument turns into null through the 'as' cast and therefore compares
    /// unequal.
    /// </summary>
    public override bool Equals(object other) {
      return Equals(other as CastMessage);
    }

    /// <summary>
    /// Compares all seven fields by value. The string and ByteString != operators compare contents,
    /// so two separately parsed messages with the same bytes are equal.
    /// </summary>
    public bool Equals(CastMessage other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (ProtocolVersion != other.ProtocolVersion) return false;
      if (SourceId != other.SourceId) return false;
      if (DestinationId != other.DestinationId) return false;
      if (Namespace != other.Namespace) return false;
      if (PayloadType != other.PayloadType) return false;
      if (PayloadUtf8 != other.PayloadUtf8) return false;
      if (PayloadBinary != other.PayloadBinary) return false;
      return true;
    }

    /// <summary>
    /// Starts at 1 and XORs in only the non-default fields, so messages that Equals treats as equal
    /// get the same hash. For example, two messages that differ only in an empty SourceId both skip
    /// that field.
    /// </summary>
    public override int GetHashCode() {
      int hash = 1;
      if (ProtocolVersion != 0) hash ^= ProtocolVersion.GetHashCode();
      if (SourceId.Length != 0) hash ^= SourceId.GetHashCode();
      if (DestinationId.Length != 0) hash ^= DestinationId.GetHashCode();
      if (Namespace.Length != 0) hash ^= Namespace.GetHashCode();
      if (PayloadType != 0) hash ^= PayloadType.GetHashCode();
      if (PayloadUtf8.Length != 0) hash ^= PayloadUtf8.GetHashCode();
      if (PayloadBinary.Length != 0) hash ^= PayloadBinary.GetHashCode();
      return hash;
    }

    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    /// <summary>
    /// Writes the fields in field-number order, each preceded by its tag, which is (field number
    /// &lt;&lt; 3) | wire type. Fields at their default value are omitted entirely.
    /// </summary>
    public void WriteTo(pb::CodedOutputStream output) {
      if (ProtocolVersion != 0) {
        // Tag 8 = field 1 << 3 | 0 (varint). Because Castv210 is 0, a message carrying that
        // version writes nothing here.
        output.WriteRawTag(8);
        output.WriteEnum((int) ProtocolVersion);
      }
      if (SourceId.Length != 0) {
        // Tag 18 = field 2 << 3 | 2 (length-delimited). Tags 26, 34 and 50 follow the same rule
        // for fields 3, 4 and 6.
        output.WriteRawTag(18);
        output.WriteString(SourceId);
      }
      if (DestinationId.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(DestinationId);
      }
      if (Namespace.Length != 0) {
        output.WriteRawTag(34);
        output.WriteString(Namespace);
      }
      if (PayloadType != 0) {
        // Tag 40 = field 5 << 3 | 0. Only Binary (1) reaches this, because String is 0 and is
        // skipped.
        output.WriteRawTag(40);
        output.WriteEnum((int) PayloadType);
      }
      if (PayloadUtf8.Length != 0) {
        output.WriteRawTag(50);
        output.WriteString(PayloadUtf8);
      }
      if (PayloadBinary.Length != 0) {
        // Tag 58 = field 7 << 3 | 2. WriteBytes emits the length prefix followed by the raw bytes.
        output.WriteRawTag(58);
        output.WriteBytes(PayloadBinary);
      }
    }

    /// <summary>
    /// Mirrors WriteTo condition by condition so the computed size matches the bytes actually
    /// written. A change to one method needs the same change in the other.
    /// </summary>
    public int CalculateSize() {
      int size = 0;
      if (ProtocolVersion != 0) {
        // The 1 is the tag byte, since every field number here is below 16 and its tag fits in one
        // varint byte. For example, SourceId "abc" adds 1 + (1 length byte + 3) = 5 bytes.
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) ProtocolVersion);
      }
      if (SourceId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SourceId);
      }
      if (DestinationId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(DestinationId);
      }
      if (Namespace.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Namespace);
      }
      if (PayloadType != 0) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) PayloadType);
      }
      if (PayloadUtf8.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(PayloadUtf8);
      }
      if (PayloadBinary.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeBytesSize(PayloadBinary);
      }
      return size;
    }

    /// <summary>
    /// Overwrites a field only when the other message's value is non-default. An empty SourceId in
    /// other leaves this SourceId unchanged, and a null argument is ignored.
    /// </summary>
    public void MergeFrom(CastMessage other) {
      if (other == null) {
        return;
      }
      if (other.ProtocolVersion != 0) {
        ProtocolVersion = other.ProtocolVersion;
      }
      if (other.SourceId.Length != 0) {
        SourceId = other.SourceId;
      }
      if (other.DestinationId.Length != 0) {
        DestinationId = other.DestinationId;
      }
      if (other.Namespace.Length != 0) {
        Namespace = other.Namespace;
      }
      if (other.PayloadType != 0) {
        PayloadType = other.PayloadType;
      }
      if (other.PayloadUtf8.Length != 0) {
        PayloadUtf8 = other.PayloadUtf8;
      }
      if (other.PayloadBinary.Length != 0) {
        PayloadBinary = other.PayloadBinary;
      }
    }

    /// <summary>
    /// Reads tags until ReadTag returns 0 at the end of input. A field that appears more than once
    /// keeps its last value.
    /// </summary>
    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          // Unknown tags, including known fields sent with an unexpected wire type, are skipped
          // rather than rejected, and their contents are dropped.
          default:
            input.SkipLastField();
            break;
          case 8: {
            // The enum is stored straight into the backing field, and the number read is cast
            // without checking that it names a defined ProtocolVersion value.
            protocolVersion_ = (global::Extensions.Api.CastChannel.CastMessage.Types.ProtocolVersion) input.ReadEnum();
            break;
          }
          case 18: {
            SourceId = input.ReadString();
            break;
          }
          case 26: {
            DestinationId = input.ReadString();
            break;
          }
          case 34: {
            Namespace = input.ReadString();
            break;
          }
          case 40: {
            payloadType_ = (global::Extensions.Api.CastChannel.CastMessage.Types.PayloadType) input.ReadEnum();
            break;
          }
          case 50: {
            PayloadUtf8 = input.ReadString();
            break;
          }
          case 58: {
            PayloadBinary = input.ReadBytes();
            break;
          }
        }
      }
    }

    #region Nested types
    /// <summary>Container for nested types declared in the CastMessage message type.</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static class Types {
      /// <summary>
      /// Has only the value 0, so ProtocolVersion never appears in serialized output when holding a
      /// named value.
      /// </summary>
      public enum ProtocolVersion {
        [pbr::OriginalName("CASTV2_1_0")] Castv210 = 0,
      }

      /// <summary>
      /// Zero marks String, which is also the default, so only Binary changes the encoded output.
      /// </summary>
      public enum PayloadType {
        [pbr::OriginalName("STRING")] String = 0,
        [pbr::OriginalName("BINARY")] Binary = 1,
      }

    }
    #endregion

  }

  /// <summary>
  /// Holds a single optional SignatureAlgorithm inside a oneof, so the message can tell an
  /// explicitly set value apart from an unset field.
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public sealed class AuthChallenge : pb::IMessage<AuthChallenge> {
    private static readonly pb::MessageParser<AuthChallenge> _parser = new pb::MessageParser<AuthChallenge>(() => new AuthChallenge());
    public static pb::MessageParser<AuthChallenge> Parser { get { return _parser; } }

    public static pbr::MessageDescriptor Descriptor {
      get { return global::Extensions.Api.CastChannel.CastChannelReflection.Descriptor.MessageTypes[1]; }
    }

    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    public AuthChallenge() {}

    /// <summary>
    /// Copies the oneof only when it is set, so a clone of an unset source stays in the None case.
    /// </summary>
    public AuthChallenge(AuthChallenge other) : this() {
      switch (other.SignatureAlgorithmPresentCase) {
        case SignatureAlgorithmPresentOneofCase.SignatureAlgoritm:
          SignatureAlgoritm = other.SignatureAlgoritm;
          break;
      }

    }

    public AuthChallenge Clone() {
      return new AuthChallenge(this);
    }

    public const int SignatureAlgoritmFieldNumber = 4;
    /// <summary>
    /// Returns Unspecified when the oneof is not set. Any assignment, including Unspecified, marks
    /// the oneof as set, and after that the value is serialized.
    /// </summary>
    public global::Extensions.Api.CastChannel.SignatureAlgorithm SignatureAlgoritm {
      get { return signatureAlgorithmPresentCase_ == SignatureAlgorithmPresentOneofCase.SignatureAlgoritm ? (global::Extensions.Api.CastChannel.SignatureAlgorithm) signatureAlgorithmPresent_ : global::Extensions.Api.CastChannel.SignatureAlgorithm.Unspecified; }
      set {
        signatureAlgorithmPresent_ = value;
        signatureAlgorithmPresentCase_ = SignatureAlgorithmPresentOneofCase.SignatureAlgoritm;
      }
    }

    /// <summary>
    /// Boxed storage for the oneof value. It is meaningful only while
    /// signatureAlgorithmPresentCase_ says SignatureAlgoritm.
    /// </summary>
    private object signatureAlgorithmPresent_;
    /// <summary>Enum of possible cases for the "signature_algorithm_present" oneof.</summary>
    public enum SignatureAlgorithmPresentOneofCase {
      None = 0,
      /// <summary>
      /// The case value 4 equals the field number of SignatureAlgoritm, which lets the case map
      /// directly to the field.
      /// </summary>
      SignatureAlgoritm = 4,
    }
    /// <summary>
    /// Starts at None, so a new instance reports no algorithm and writes nothing.
    /// </summary>
    private SignatureAlgorithmPresentOneofCase signatureAlgorithmPresentCase_ = SignatureAlgorithmPresentOneofCase.None;
    public SignatureAlgorithmPresentOneofCase SignatureAlgorithmPresentCase {
      get { return signatureAlgorithmPresentCase_; }
    }

    /// <summary>
    /// Resets both the case and the stored value, returning the message to the state the getter
    /// reads as Unspecified.
    /// </summary>
    public void ClearSignatureAlgorithmPresent() {
      signatureAlgorithmPresentCase_ = SignatureAlgorithmPresentOneofCase.None;
      signatureAlgorithmPresent_ = null;
    }

    public override bool Equals(object other) {
      return Equals(other as AuthChallenge);
    }

    /// <summary>
    /// Compares both the value and the case. A message explicitly set to Unspecified is therefore
    /// not equal to one where the oneof was never set, even though both getters return Unspecified.
    /// </summary>
    public bool Equals(AuthChallenge other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (SignatureAlgoritm != other.SignatureAlgoritm) return false;
      if (SignatureAlgorithmPresentCase != other.SignatureAlgorithmPresentCase) return false;
      return true;
    }

    /// <summary>
    /// Adds the value only when the oneof is set and always XORs in the case number, which matches
    /// Equals treating set and unset as different.
    /// </summary>
    public override int GetHashCode() {
      int hash = 1;
      if (signatureAlgorithmPresentCase_ == SignatureAlgorithmPresentOneofCase.SignatureAlgoritm) hash ^= SignatureAlgoritm.GetHashCode();
      hash ^= (int) signatureAlgorithmPresentCase_;
      return hash;
    }

    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    /// <summary>
    /// Tag 32 = field 4 &lt;&lt; 3 | 0 (varint). Unlike plain scalar fields, a set oneof is written
    /// even when its value is 0.
    /// </summary>
    public void WriteTo(pb::CodedOutputStream output) {
      if (signatureAlgorithmPresentCase_ == SignatureAlgorithmPresentOneofCase.SignatureAlgoritm) {
        output.WriteRawTag(32);
        output.WriteEnum((int) SignatureAlgoritm);
      }
    }

    public int CalculateSize() {
      int size = 0;
      if (signatureAlgorithmPresentCase_ == SignatureAlgorithmPresentOneofCase.SignatureAlgoritm) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) SignatureAlgoritm);
      }
      return size;
    }

    /// <summary>
    /// Takes the other message's algorithm only if it is set there. An unset oneof in other leaves
    /// this message unchanged.
    /// </summary>
    public void MergeFrom(AuthChallenge other) {
      if (other == null) {
        return;
      }
      switch (other.SignatureAlgorithmPresentCase) {
        case SignatureAlgorithmPresentOneofCase.SignatureAlgoritm:
          SignatureAlgoritm = other.SignatureAlgoritm;
          break;
      }

    }

    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            input.SkipLastField();
            break;
          case 32: {
            // Stores the raw number returned by ReadEnum and marks the case as set. The setter's
            // typed path is bypassed, so undefined numbers are kept as they are.
            signatureAlgorithmPresent_ = input.ReadEnum();
            signatureAlgorithmPresentCase_ = SignatureAlgorithmPresentOneofCase.SignatureAlgoritm;
            break;
          }
        }
      }
    }

  }

  /// <summary>
  /// Carries a signature, a client certificate, a list of intermediate certificates as byte
  /// strings, and the same optional algorithm oneof that AuthChallenge has.
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public sealed class AuthResponse : pb::IMessage<AuthResponse> {
    private static readonly pb::MessageParser<AuthResponse> _parser = new pb::MessageParser<AuthResponse>(() => new AuthResponse());
    public static pb::MessageParser<AuthResponse> Parser { get { return _parser; } }

    public static pbr::MessageDescriptor Descriptor {
      get { return global::Extensions.Api.CastChannel.CastChannelReflection.Descriptor.MessageTypes[2]; }
    }

    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    /// <summary>
    /// The codec for field 3 uses tag 26 (3 &lt;&lt; 3 | 2), and both WriteTo and CalculateSize
    /// pass it for every list element.
    /// </summary>
    private static readonly pb::FieldCodec<pb::ByteString> _repeated_intermediateCertificate_codec
        = pb::FieldCodec.ForBytes(26);
    private pb::ByteString signature_ = pb::ByteString.Empty;
    private pb::ByteString clientAuthCertificate_ = pb::ByteString.Empty;
    /// <summary>
    /// The field is readonly and its property has no setter, so callers change the list in place
    /// and the instance never loses it.
    /// </summary>
    private readonly pbc::RepeatedField<pb::ByteString> intermediateCertificate_ = new pbc::RepeatedField<pb::ByteString>();

    public AuthResponse() {}

    public AuthResponse(AuthResponse other) : this() {
      signature_ = other.signature_;
      clientAuthCertificate_ = other.clientAuthCertificate_;
      // Clones the list so that adding to or removing from the copy does not alter the source's
      // certificates.
      intermediateCertificate_ = other.intermediateCertificate_.Clone();
      switch (other.SignatureAlgorithmPresentCase) {
        case SignatureAlgorithmPresentOneofCase.SignatureAlgoritm:
          SignatureAlgoritm = other.SignatureAlgoritm;
          break;
      }

    }

    public AuthResponse Clone() {
      return new AuthResponse(this);
    }

    public const int SignatureFieldNumber = 1;
    public pb::ByteString Signature {
      get { return signature_; }
      set {
        signature_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    public const int ClientAuthCertificateFieldNumber = 2;
    public pb::ByteString ClientAuthCertificate {
      get { return clientAuthCertificate_; }
      set {
        clientAuthCertificate_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    public const int IntermediateCertificateFieldNumber = 3;
    /// <summary>
    /// Exposes the live list. Changes made through it are serialized directly.
    /// </summary>
    public pbc::RepeatedField<pb::ByteString> IntermediateCertificate {
      get { return intermediateCertificate_; }
    }

    public const int SignatureAlgoritmFieldNumber = 4;
    public global::Extensions.Api.CastChannel.SignatureAlgorithm SignatureAlgoritm {
      get { return signatureAlgorithmPresentCase_ == SignatureAlgorithmPresentOneofCase.SignatureAlgoritm ? (global::Extensions.Api.CastChannel.SignatureAlgorithm) signatureAlgorithmPresent_ : global::Extensions.Api.CastChannel.SignatureAlgorithm.Unspecified; }
      set {
        signatureAlgorithmPresent_ = value;
        signatureAlgorithmPresentCase_ = SignatureAlgorithmPresentOneofCase.SignatureAlgoritm;
      }
    }

    private object signatureAlgorithmPresent_;
    /// <summary>Enum of possible cases for the "signature_algorithm_present" oneof.</summary>
    public enum SignatureAlgorithmPresentOneofCase {
      None = 0,
      SignatureAlgoritm = 4,
    }
    private SignatureAlgorithmPresentOneofCase signatureAlgorithmPresentCase_ = SignatureAlgorithmPresentOneofCase.None;
    public SignatureAlgorithmPresentOneofCase SignatureAlgorithmPresentCase {
      get { return signatureAlgorithmPresentCase_; }
    }

    public void ClearSignatureAlgorithmPresent() {
      signatureAlgorithmPresentCase_ = SignatureAlgorithmPresentOneofCase.None;
      signatureAlgorithmPresent_ = null;
    }

    public override bool Equals(object other) {
      return Equals(other as AuthResponse);
    }

    public bool Equals(AuthResponse other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (Signature != other.Signature) return false;
      if (ClientAuthCertificate != other.ClientAuthCertificate) return false;
      // Compares the lists element by element, in order and by length.
      if(!intermediateCertificate_.Equals(other.intermediateCertificate_)) return false;
      if (SignatureAlgoritm != other.SignatureAlgoritm) return false;
      if (SignatureAlgorithmPresentCase != other.SignatureAlgorithmPresentCase) return false;
      return true;
    }

    public override int GetHashCode() {
      int hash = 1;
      if (Signature.Length != 0) hash ^= Signature.GetHashCode();
      if (ClientAuthCertificate.Length != 0) hash ^= ClientAuthCertificate.GetHashCode();
      // The list hash is always included, including for an empty list, so it stays consistent with
      // the list comparison in Equals.
      hash ^= intermediateCertificate_.GetHashCode();
      if (signatureAlgorithmPresentCase_ == SignatureAlgorithmPresentOneofCase.SignatureAlgoritm) hash ^= SignatureAlgoritm.GetHashCode();
      hash ^= (int) signatureAlgorithmPresentCase_;
      return hash;
    }

    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(pb::CodedOutputStream output) {
      if (Signature.Length != 0) {
        output.WriteRawTag(10);
        output.WriteBytes(Signature);
      }
      if (ClientAuthCertificate.Length != 0) {
        output.WriteRawTag(18);
        output.WriteBytes(ClientAuthCertificate);
      }
      // Writes each element as its own tag-26 record. An empty list writes nothing, and empty byte
      // strings inside the list are still written.
      intermediateCertificate_.WriteTo(output, _repeated_intermediateCertificate_codec);
      if (signatureAlgorithmPresentCase_ == SignatureAlgorithmPresentOneofCase.SignatureAlgoritm) {
        output.WriteRawTag(32);
        output.WriteEnum((int) SignatureAlgoritm);
      }
    }

    public int CalculateSize() {
      int size = 0;
      if (Signature.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeBytesSize(Signature);
      }
      if (ClientAuthCertificate.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeBytesSize(ClientAuthCertificate);
      }
      // Adds one tag byte plus the length-prefixed size for each element, matching what the codec
      // writes in WriteTo.
      size += intermediateCertificate_.CalculateSize(_repeated_intermediateCertificate_codec);
      if (signatureAlgorithmPresentCase_ == SignatureAlgorithmPresentOneofCase.SignatureAlgoritm) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) SignatureAlgoritm);
      }
      return size;
    }

    public void MergeFrom(AuthResponse other) {
      if (other == null) {
        return;
      }
      if (other.Signature.Length != 0) {
        Signature = other.Signature;
      }
      if (other.ClientAuthCertificate.Length != 0) {
        ClientAuthCertificate = other.ClientAuthCertificate;
      }
      // Appends rather than replaces. If this message holds one certificate and other holds two,
      // the result holds three, in that order.
      intermediateCertificate_.Add(other.intermediateCertificate_);
      switch (other.SignatureAlgorithmPresentCase) {
        case SignatureAlgorithmPresentOneofCase.SignatureAlgoritm:
          SignatureAlgoritm = other.SignatureAlgoritm;
          break;
      }

    }

    public void MergeFrom(pb::CodedInputStream input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            input.SkipLastField();
            break;
          case 10: {
            Signature = input.ReadBytes();
            break;
          }
          case 18: {
            ClientAuthCertificate = input.ReadBytes();
            break;
          }
          case 26: {
            // Each tag-26 record adds one element, so repeated records in the input build up the
            // list in arrival order.
            intermediateCertificate_.AddEntriesFrom(input, _repeated_intermediateCertificate_codec);
            break;
          }
          case 32: {
            // As in AuthChallenge, the raw number read is stored and the case is set, so field 4
            // is reported as present even when its value is 0.
            signatureAlgorithmPresent_ = input.ReadEnum();
            signatureAlgorithmPresentCase_ = SignatureAlgorithmPresentOneofCase.SignatureAlgoritm;
            break;
          }
        }
      }
    }

  }

  #endregion

}

#endregion Designer generated code
