/*
 * Wraps a protobuf CastMessage together with its JSON payload held as a dictionary. Outgoing
 * messages use the three-argument constructor plus a PayLoad assignment, which serializes the
 * dictionary into PayloadUtf8; GetData then writes a four-byte length prefix and the fields by
 * hand. Incoming frames go through the byte-array constructor, which parses the protobuf and turns
 * the JSON back into a dictionary. Request ids come from one static counter shared by every
 * instance.
 */
using System;
using System.Collections.Generic;
using Extensions.Api.CastChannel;
using Google.Protobuf;
using Newtonsoft.Json;

namespace SymeZa.Cytokine
{
  public class CCMessage
  {
    public const string NAMESPACE_CONNECTION = "urn:x-cast:com.google.cast.tp.connection";
    public const string NAMESPACE_DEVICEAUTH = "urn:x-cast:com.google.cast.tp.deviceauth";
    public const string NAMESPACE_HEARTBEAT = "urn:x-cast:com.google.cast.tp.heartbeat";
    public const string NAMESPACE_RECEIVER = "urn:x-cast:com.google.cast.receiver";
    public const string NAMESPACE_WEBRTC = "urn:x-cast:com.google.cast.webrtc";
    public const string NAMESPACE_RACASTPLAY = "urn:x-cast:com.symeza.CastPlay";

    /// <summary>
    /// The value is incremented before it is returned, so the first id handed out is 8675310.
    /// </summary>
    static int _requestID = 8675309;
    static object _requestLock = new object();

    protected CastMessage _message;
    private IDictionary<string, object> _payload;

    public string SourceId { get { return _message.SourceId; } }
    public string DestinationId { get { return _message.DestinationId; } }

    /// <summary>
    /// Checks "type" first, then "responseType", and gives null if neither is present or there is
    /// no payload. The cast throws if the value is not a string.
    /// </summary>
    public string MessageType {
      get {
        if (_payload == null) {
          return null;
        }
        if (_payload.ContainsKey("type")) {
          return (string)_payload["type"];
        }
        if (_payload.ContainsKey("responseType")) {
          return (string)_payload["responseType"];
        }

        return null;
      }
    }
    public IDictionary<string, object> PayLoad {
      get { return _payload; }
      set {
        _payload = value;
        if (value != null) {
          string payload = JsonConvert.SerializeObject(value);
          _message.PayloadType = CastMessage.Types.PayloadType.String;
          _message.PayloadUtf8 = payload;
        } else {
          // Clearing the text makes GetData and CalculateSize skip field 6, while PayloadType is
          // left as it was.
          _message.PayloadUtf8 = "";
        }
      }
    }

    public override string ToString()
    {
      string prettyPayload = JsonConvert.SerializeObject(_payload, Newtonsoft.Json.Formatting.Indented);
      return String.Format("\n\nSource: {0}\nDestination: {1}\nNamespace: {2}\nPayload: \n{3}\n",
        _message.SourceId,
        _message.DestinationId,
        _message.Namespace,
        prettyPayload);
    }

    // used when sending messages
    public CCMessage(string source, string destination, string nameSpace)
    {
      _message = new CastMessage();
      _message.ProtocolVersion = CastMessage.Types.ProtocolVersion.Castv210;
      _message.SourceId = source;
      _message.DestinationId = destination;
      _message.Namespace = nameSpace;
    }

    // used when parsing incoming messages
    public CCMessage(byte[] data)
    {
      _message = CastMessage.Parser.ParseFrom(data);
      // With DictionaryConverter, nested JSON objects also come back as dictionaries rather than
      // as Json.NET objects.
      _payload = JsonConvert.DeserializeObject<IDictionary<string, object>>(_message.PayloadUtf8, new DictionaryConverter());
    }

    protected int GetNextRequestId()
    {
      lock (_requestLock) {
        return ++_requestID;
      }
    }

    /// <summary>
    /// Counts the same fields GetData writes, plus one tag byte for each field. ProtocolVersion and
    /// PayloadType are counted even when they are zero, because GetData always writes them.
    /// </summary>
    public int CalculateSize(CastMessage msg)
    {
      int num = 0;
      num += 1 + CodedOutputStream.ComputeEnumSize((int)msg.ProtocolVersion);
      if (msg.SourceId.Length != 0) {
        num += 1 + CodedOutputStream.ComputeStringSize(msg.SourceId);
      }
      if (msg.DestinationId.Length != 0) {
        num += 1 + CodedOutputStream.ComputeStringSize(msg.DestinationId);
      }
      if (msg.Namespace.Length != 0) {
        num += 1 + CodedOutputStream.ComputeStringSize(msg.Namespace);
      }
      num += 1 + CodedOutputStream.ComputeEnumSize((int)msg.PayloadType);
      if (msg.PayloadUtf8.Length != 0) {
        num += 1 + CodedOutputStream.ComputeStringSize(msg.PayloadUtf8);
      }
      if (msg.PayloadBinary.Length != 0) {
        num += 1 + CodedOutputStream.ComputeBytesSize(msg.PayloadBinary);
      }
      return num;
    }

    public byte[] GetData()
    {
      int length = CalculateSize(_message);
      byte[] buffer = new byte[length + 4];
      CodedOutputStream stream = new CodedOutputStream(buffer);
      // The bytes go out from index 3 down to 0, so on a little-endian host the length is sent
      // most significant byte first; for example, 300 is sent as 00 00 01 2C. The prefix counts
      // only the message bytes, not the prefix itself.
      byte[] lengthArray = BitConverter.GetBytes((uint)length);

      for (int i = 3; i >= 0; i--) {
        stream.WriteRawTag(lengthArray[i]);
      }

      // Each tag is the field number shifted left three bits plus the wire type. 8 is field 1 as a
      // varint, 18 is field 2 as length-delimited, and so on up to 58 for field 7.
      stream.WriteRawTag(8);
      stream.WriteEnum((int)_message.ProtocolVersion);
      if (_message.SourceId.Length != 0) {
        stream.WriteRawTag(18);
        stream.WriteString(_message.SourceId);
      }
      if (_message.DestinationId.Length != 0) {
        stream.WriteRawTag(26);
        stream.WriteString(_message.DestinationId);
      }
      if (_message.Namespace.Length != 0) {
        stream.WriteRawTag(34);
        stream.WriteString(_message.Namespace);
      }
      stream.WriteRawTag(40);

      stream.WriteEnum((int)_message.PayloadType);
      if (_message.PayloadUtf8.Length != 0) {
        stream.WriteRawTag(50);
        stream.WriteString(_message.PayloadUtf8);
      }
      if (_message.PayloadBinary.Length != 0) {
        stream.WriteRawTag(58);
        stream.WriteBytes(_message.PayloadBinary);
      }
      stream.Flush();
      stream.Dispose();

      return buffer;
    }
  }
}
