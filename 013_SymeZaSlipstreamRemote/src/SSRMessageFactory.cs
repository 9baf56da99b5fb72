/*
 * Turns an SSRMessageTypes value into a new instance of the matching SSRMessage subclass, and can
 * fill it from JSON. GetMessage maps the value through one switch and creates the object with
 * Activator.CreateInstance. GetDeserializedMessage calls GetMessage and then hands the JSON to the
 * message's PopulateWithJSON. Creation failures yield null, so callers must check the result. A
 * new message kind needs its own case here before it can be created or decoded.
 */
using SymeZa;
using System;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;


namespace SymeZa.SlipstreamRemote
{
	public static class SSRMessageFactory
	{
		/// <summary>
		/// Each mapped class needs a parameterless constructor, since CreateInstance is called with
		/// no arguments.
		/// </summary>
		public static SSRMessage GetMessage(SSRMessageTypes messageType)
		{
			try
			{
				// Stays null for any value that has no case below.
				Type msgType = null;

				// product a message out of thin air
				switch (messageType)
				{
					// Requests and their replies map to separate classes, for example authenticate
					// and authenticateReply, so a reply's JSON is read by the reply class.
					case SSRMessageTypes.authenticate:
						msgType = typeof(SSRAuthenticateMessage);
						break;
					case SSRMessageTypes.authenticateReply:
						msgType = typeof(SSRAuthenticateReplyMessage);
						break;
					case SSRMessageTypes.authenticationNonce:
						msgType = typeof(SSRAuthenticationNonceMessage);
						break;
					case SSRMessageTypes.authenticationNonceReply:
						msgType = typeof(SSRAuthenticationNonceReplyMessage);
						break;
					case SSRMessageTypes.connectToSpeaker:
						msgType = typeof(SSRConnectToSpeakerMessage);
						break;
					case SSRMessageTypes.connectToSpeakerReply:
						msgType = typeof(SSRConnectToSpeakerReplyMessage);
						break;
					case SSRMessageTypes.canConnectToSpeaker:
						msgType = typeof(SSRCanConnectToSpeakerMessage);
						break;
					case SSRMessageTypes.canConnectToSpeakerReply:
						msgType = typeof(SSRCanConnectToSpeakerReplyMessage);
						break;
					// Change notices such as speakerStateChanged, sourceMetadataChanged and the
					// speaker volume, password and connected changes have no reply kind in this
					// switch.
					case SSRMessageTypes.speakerStateChanged:
						msgType = typeof(SSRSpeakerStateChangedMessage);
						break;
					case SSRMessageTypes.disconnectSpeaker:
						msgType = typeof(SSRDisconnectSpeakerMessage);
						break;
					case SSRMessageTypes.disconnectSpeakerReply:
						msgType = typeof(SSRDisconnectSpeakerReplyMessage);
						break;
					case SSRMessageTypes.getSourceMetadata:
						msgType = typeof(SSRGetSourceMetadataMessage);
						break;
					case SSRMessageTypes.getSourceMetadataReply:
						msgType = typeof(SSRGetSourceMetadataReplyMessage);
						break;
					case SSRMessageTypes.errorReply:
						msgType = typeof(SSRErrorReplyMessage);
						break;
					case SSRMessageTypes.sourceMetadataChanged:
						msgType = typeof(SSRSourceMetadataChangedMessage);
						break;
					case SSRMessageTypes.getDACPPort:
						msgType = typeof(SSRGetDACPPortMessage);
						break;
					case SSRMessageTypes.getDACPPortReply:
						msgType = typeof(SSRGetDACPPortReplyMessage);
						break;
					case SSRMessageTypes.synchronizeSourceDefaults:
						msgType = typeof(SSRSynchronizeSourceDefaultsMessage);
						break;
					case SSRMessageTypes.synchronizeSourceDefaultsReply:
						msgType = typeof(SSRSynchronizeSourceDefaultsReplyMessage);
						break;
					case SSRMessageTypes.sourceDefaultsChanged:
						msgType = typeof(SSRSourceDefaultsChangedMessage);
						break;
					case SSRMessageTypes.getRemoteCommandCapabilities:
						msgType = typeof(SSRGetRemoteCommandCapabilitiesMessage);
						break;
					case SSRMessageTypes.getRemoteCommandCapabilitiesReply:
						msgType = typeof(SSRGetRemoteCommandCapabilitiesReply);
						break;
					case SSRMessageTypes.remoteCommand:
						msgType = typeof(SSRRemoteCommandMessage);
						break;
					case SSRMessageTypes.remoteCommandReply:
						msgType = typeof(SSRRemoteCommandReplyMessage);
						break;
					case SSRMessageTypes.speakerZeroconfRemoved:
						msgType = typeof(SSRSpeakerZeroconfRemovedMessage);
						break;
					case SSRMessageTypes.subscribe:
						msgType = typeof(SSRSubscribeMessage);
						break;
					case SSRMessageTypes.subscribeReply:
						msgType = typeof(SSRSubscribeReplyMessage);
						break;
					case SSRMessageTypes.remoteControlChangedRequest:
						msgType = typeof(SSRRemoteControlChangedRequestMessage);
						break;
					case SSRMessageTypes.getSourceList:
						msgType = typeof(SSRGetSourceListMessage);
						break;
					case SSRMessageTypes.getSourceListReply:
						msgType = typeof(SSRGetSourceListReplyMessage);
						break;
					case SSRMessageTypes.selectSource:
						msgType = typeof(SSRSelectSourceMessage);
						break;
					case SSRMessageTypes.selectSourceReply:
						msgType = typeof(SSRSelectSourceReplyMessage);
						break;
					case SSRMessageTypes.getSpeakerList:
						msgType = typeof(SSRGetSpeakerListMessage);
						break;
					case SSRMessageTypes.getSpeakerListReply:
						msgType = typeof(SSRGetSpeakerListReplyMessage);
						break;
					case SSRMessageTypes.speakerListChanged:
						msgType = typeof(SSRSpeakerListChangedMessage);
						break;
					case SSRMessageTypes.getSpeaker:
						msgType = typeof(SSRGetSpeakerMessage);
						break;
					case SSRMessageTypes.getSpeakerReply:
						msgType = typeof(SSRGetSpeakerReplyMessage);
						break;
					case SSRMessageTypes.speakerConnectedChanged:
						msgType = typeof(SSRSpeakerConnectedChangedMessage);
						break;
					case SSRMessageTypes.speakerPasswordChanged:
						msgType = typeof(SSRSpeakerPasswordChangedMessage);
						break;
					case SSRMessageTypes.speakerVolumeChanged:
						msgType = typeof(SSRSpeakerVolumeChangedMessage);
						break;
					case SSRMessageTypes.setSpeakerVolume:
						msgType = typeof(SSRSetSpeakerVolumeMessage);
						break;
					case SSRMessageTypes.setSpeakerVolumeReply:
						msgType = typeof(SSRSetSpeakerVolumeReplyMessage);
						break;
				}

				// A null type makes CreateInstance throw, and a class that is not an SSRMessage
				// fails the cast; both land in the catch.
				SSRMessage msg = (SSRMessage) Activator.CreateInstance(msgType);
				return msg;
			}
			catch (Exception ex)
			{
				// The type value is logged with the exception, and execution falls through to
				// return null.
				Logger.Write("Exception parsing message type: {0} {1}", messageType, ex);
			}

			return null;
		}

		/// <summary>
		/// The class is chosen from messageType alone, before the JSON is read, so the JSON is
		/// parsed by that class whatever it contains.
		/// </summary>
		public static SSRMessage GetDeserializedMessage(SSRMessageTypes messageType, string json)
		{
			SSRMessage msg = SSRMessageFactory.GetMessage(messageType);
			// A null message skips population and is returned as is. Exceptions from
			// PopulateWithJSON are not caught here.
			if (msg != null)
				msg.PopulateWithJSON(json);

			return msg;
		}
	}
}
