/*
 * Defines plain value types for a speaker remote protocol: its message kinds, a major and minor
 * version pair, the playback commands, the authentication flags and the speaker list change kinds,
 * with no behaviour of their own.
 */
using Mono.Zeroconf;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Management;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Bson;

namespace SymeZa.SlipstreamRemote {
    /// <summary>
    /// Members have no explicit values, so each takes its position from zero; inserting or
    /// reordering one renumbers every member after it.
    /// </summary>
    public enum SSRMessageTypes {
        speakerStateChanged,
        authenticate,
        authenticateReply,
        authenticationNonce,
        authenticationNonceReply,
        connectToSpeaker,
        connectToSpeakerReply,
        canConnectToSpeaker,
        canConnectToSpeakerReply,
        disconnectSpeaker,
        disconnectSpeakerReply,
        getSourceMetadata,
        getSourceMetadataReply,
        errorReply,
        sourceMetadataChanged,
        getDACPPort,
        getDACPPortReply,
        synchronizeSourceDefaults,
        synchronizeSourceDefaultsReply,
        sourceDefaultsChanged,
        getRemoteCommandCapabilities,
        getRemoteCommandCapabilitiesReply,
        remoteCommand,
        remoteCommandReply,
        speakerZeroconfRemoved,
        /// <summary>
        /// Counting from speakerStateChanged as 0, unknown is 25, not an end value.
        /// </summary>
        unknown,
        subscribe,
        subscribeReply,
        remoteControlChangedRequest,
        getSourceList,
        getSourceListReply,
        selectSource,
        selectSourceReply,
        getSpeakerList,
        getSpeakerListReply,
        speakerListChanged,
        getSpeaker,
        getSpeakerReply,
        speakerConnectedChanged,
        speakerPasswordChanged,
        speakerVolumeChanged,
        setSpeakerVolume,
        setSpeakerVolumeReply,

    }

    /// <summary>
    /// As a struct, a default instance holds version 0.0.
    /// </summary>
    public struct SSRProtocolVersion {
        public int MajorVersion;
        public int MinorVersion;
    }


    public enum SSRRemoteCommand {
        PlayPause,
        NextTrack,
        PreviousTrack
    }

    /// <summary>
    /// The ways a connection can authenticate; each is a bit of its own, and None is the default.
    /// </summary>
    [System.Flags]
    public enum SSRAuthenticationMethod {
        None = 0,
        Password = 1,
        /// <summary>
        /// Distinct bits combine: Password | DACP is 3, meaning both, and HasFlag(None) is always
        /// true.
        /// </summary>
        DACP = 2
    }

    /// <summary>
    /// What a speakerListChanged notification reports; it travels by name.
    /// </summary>
    public enum SSRChangeType {
        /// <summary>
        /// AddSpeaker is 0, so an unset value reads as an add.
        /// </summary>
        AddSpeaker,
        RemoveSpeaker
    }
}
