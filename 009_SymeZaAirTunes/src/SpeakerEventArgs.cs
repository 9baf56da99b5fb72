using System;
using System.Collections.Generic;

namespace SymeZa.AirTunes
{
    /// <summary>
    /// A speaker the cabinet added or removed.
    /// </summary>
    public class SpeakerCabinetEventArgs : EventArgs
    {
        public SpeakerCabinetEventArgs(Speaker speaker)
        {
            Speaker = speaker;
        }

        public Speaker Speaker { get; private set; }
    }

    public class ConnectionStateDidChangeEventArgs : EventArgs
    {
        public ConnectionStateDidChangeEventArgs(ConnectionState state)
        {
            State = state;
        }

        public ConnectionState State { get; private set; }
    }

    /// <summary>
    /// Handlers read the new volume from the speaker that sends it.
    /// </summary>
    public class SpeakerVolumeDidChangeEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Password holds the one just refused (null if none) until a handler sets the one to try;
    /// null then means the user cancelled.
    /// </summary>
    public class SpeakerRequestsPasswordEventArgs : EventArgs
    {
        public SpeakerRequestsPasswordEventArgs(string password, bool forcePrompt)
        {
            Password = password;
            ForcePrompt = forcePrompt;
        }

        public string Password { get; set; }

        public bool ForcePrompt { get; private set; }
    }

    /// <summary>
    /// IsRemote: the error came from a connection a remote (SSR) client asked for.
    /// </summary>
    public class SpeakerDidReceiveErrorEventArgs : EventArgs
    {
        public SpeakerDidReceiveErrorEventArgs(Exception exception, bool isRemote)
        {
            Exception = exception;
            IsRemote = isRemote;
        }

        public Exception Exception { get; private set; }

        public bool IsRemote { get; private set; }
    }

    /// <summary>
    /// A speaker paired by PIN: the pair-verify tokens (server-ltpk, client-ltpk, client-ltsk) to
    /// keep for its identifier.
    /// </summary>
    public class SpeakerAuthenticatedEventArgs : EventArgs
    {
        public SpeakerAuthenticatedEventArgs(string identifier, Dictionary<string, object> tokens)
        {
            Identifier = identifier;
            Tokens = tokens;
        }

        public string Identifier { get; private set; }

        public Dictionary<string, object> Tokens { get; private set; }
    }
}
