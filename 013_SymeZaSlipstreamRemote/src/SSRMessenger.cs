using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace SymeZa.SlipstreamRemote
{
	/// <summary>
	/// Sends and receives the messages of one connection once its handshake is done.
	///
	/// Framing: like the handshake before it, the stream is UTF-8 text. Each message is a line
	/// holding the length in bytes of its JSON, in decimal, followed by the JSON itself:
	/// "&lt;length&gt;\n&lt;json&gt;". A length above SSRNetworkHelper.kMaxMessageSize doesn't fit
	/// the receive buffer (NotEnoughRoomInBufferException) and ends the connection.
	///
	/// Requests and notifications name their type in "request". A reply carries only its
	/// "replyID", so the messenger remembers the type of each request it sent by its ID, and reads
	/// the reply as that type's reply, or as errorReply when it has an "errorCode".
	/// </summary>
	internal class SSRMessenger
	{
		readonly Action<SSRMessage> _messageReceived;
		readonly Dictionary<string, string> _sentRequests = new Dictionary<string, string>();
		readonly object _sendLock = new object();
		volatile bool _stopped;

		internal SSRMessenger(Action<SSRMessage> messageReceived)
		{
			_messageReceived = messageReceived;
		}

		/// <summary>
		/// Reads messages from the client on a thread of its own, and hands each on.
		/// </summary>
		internal void Start(TcpClient client)
		{
			_stopped = false;
			new Thread(() => ReadMessages(client)) { IsBackground = true, Name = "SSR messenger" }.Start();
		}

		/// <summary>
		/// Hands on no more messages; the reading ends when the connection closes its stream.
		/// </summary>
		internal void Stop()
		{
			_stopped = true;
		}

		internal bool SendSSRMessage(TcpClient client, SSRMessage message)
		{
			try
			{
				string json = message.ToJSON();
				// Notifications have no request ID (their ToJSON clears it) and get no reply.
				SSRRequestMessage request = message as SSRRequestMessage;
				if (request != null && request.RequestID != null)
				{
					lock (_sentRequests)
						_sentRequests[request.RequestID] = request.Request;
				}
				lock (_sendLock)
					return SSRNetworkHelper.SendUTF8String(String.Format("{0}\n{1}", Encoding.UTF8.GetByteCount(json), json), client.GetStream());
			}
			catch (Exception ex)
			{
				Logger.Write("Couldn't send SSR message: {0}", ex);
				return false;
			}
		}

		void ReadMessages(TcpClient client)
		{
			try
			{
				NetworkStream stream = client.GetStream();
				string header;
				while (!_stopped && (header = SSRNetworkHelper.ReadUTF8Line(stream)) != null)
				{
					int length = Int32.Parse(header);
					if (length > SSRNetworkHelper.kMaxMessageSize)
						throw new NotEnoughRoomInBufferException(String.Format("SSR message of {0} bytes", length));
					byte[] buffer = new byte[length];
					for (int read = 0, count; read < length; read += count)
					{
						if ((count = stream.Read(buffer, read, length - read)) <= 0)
							throw new EndOfStreamException();
					}

					string json = Encoding.UTF8.GetString(buffer);
					try
					{
						SSRMessage message = ReadMessage(json);
						if (message != null && !_stopped)
							_messageReceived(message);
					}
					catch (Exception ex)
					{
						Logger.Write("Error handling SSR message {0}: {1}", json, ex);
					}
				}
			}
			catch (Exception ex)
			{
				if (!_stopped)
					Logger.Write("SSR connection ended: {0}", ex);
			}
			// Nothing more can be read, so the connection is over; sending to it fails from now on.
			client.Close();
		}

		SSRMessage ReadMessage(string json)
		{
			JObject obj = JObject.Parse(json);
			string typeName = (string)obj["request"];
			if (typeName == null)
			{
				string replyID = (string)obj["replyID"];
				string request = null;
				lock (_sentRequests)
				{
					if (replyID != null && _sentRequests.TryGetValue(replyID, out request))
						_sentRequests.Remove(replyID);
				}
				if (obj["errorCode"] != null)
					typeName = SSRMessageTypes.errorReply.ToString();
				else if (request != null)
					typeName = request + "Reply";
			}

			SSRMessageTypes messageType;
			if (typeName == null || !Enum.TryParse(typeName, out messageType))
			{
				Logger.Write("Unexpected SSR message: {0}", json);
				return null;
			}
			return SSRMessageFactory.GetDeserializedMessage(messageType, json);
		}
	}
}
