/*
 * Builds a binary audio message from a 16-byte header, the UTF-8 JSON of the collected properties
 * padded to a multiple of 4, and an optional payload padded the same way. Properties and the
 * payload are gathered first, and SerializeMessage packs them into one buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace SymeZa.Cytokine
{
  public class CCAudioMessage
  {
		const UInt32 kHeaderSize = 16;
		private IDictionary<string, dynamic> _properties;
		private byte[] _payload;
		private int _payLoadPadding;

		public CCAudioMessage ()
		{
			_properties = new Dictionary<string, dynamic>();
			_payload = null;
		}

		public void AddProperty (string key, dynamic value) {
			// A repeated key overwrites the earlier value.
			_properties[key] = value;
		}

		public void SetPayload (byte[] data) {
			_payLoadPadding = getPaddingLength(data.Length);
			Logger.Write("CCPadding: {0}", _payLoadPadding);

			// The new array starts zeroed, so the padding bytes are zero.
			_payload = new byte[data.Length + _payLoadPadding];
			Array.Copy(data, _payload, data.Length);
		}

		int getPaddingLength (Int32 length) {
			if (length % 4 == 0)
				return 0;
			// For example, length 10 gives 10 % 4 = 2, so 2 padding bytes are needed.
			return 4 - (length % 4);
		}

		public byte[] SerializeMessage () {
			var jsonString = JsonConvert.SerializeObject(_properties);
			int	jsonLength = Encoding.UTF8.GetByteCount(jsonString);
			var jsonPad = getPaddingLength(jsonLength);
			var jsonData = new byte[jsonLength + jsonPad];
			Encoding.UTF8.GetBytes(jsonString, 0, jsonString.Length, jsonData, 0);

			// The total covers the header, the padded JSON and the padded payload.
			var messageSize = (UInt32)(kHeaderSize + jsonData.Length);
			if (_payload != null)
				messageSize += (UInt32)_payload.Length;

			byte[] data = new byte[messageSize];
			// On a little-endian host this puts 1 in byte 3, and the size written at offset 4 then
			// overwrites the other three bytes.
			BitConverter.GetBytes(1u).CopyTo(data, 3);
			BitConverter.GetBytes(messageSize).Reverse().ToArray().CopyTo(data, 4);
			// Sizes are reversed to big-endian on a little-endian host, and the JSON length
			// written here excludes its padding.
			BitConverter.GetBytes((UInt32)jsonLength).Reverse().ToArray().CopyTo(data, 8);
			if (_payload != null)
				BitConverter.GetBytes((UInt32)(_payload.Length - _payLoadPadding)).Reverse().ToArray().CopyTo(data, 12);

			jsonData.CopyTo(data, kHeaderSize);
			if (_payload != null)
				_payload.CopyTo(data, kHeaderSize + jsonData.Length);

			return data;
		}

		override public string ToString () {
			StringBuilder sb = new StringBuilder("");
			foreach (var property in _properties) {
				sb.AppendFormat("{0} = {1},", property.Key, property.Value);
			}
			if (_payload != null)
				sb.AppendFormat("Payload = {0} bytes.", _payload.Length);
			return sb.ToString();
		}

  }
}
