/*
 * Defines a speaker's connection states and local or remote kind, plus event arguments carrying
 * one state value.
 */
using System;

namespace SymeZa.AirTunes
{
    public enum SpeakerState
    {
        Disconnected,
        WaitingForDisconnect,
        Connected,
        WaitingForConnect,
        BypassConnected
    }

    public enum SpeakerType
    {
        Local,
        Remote
    }

    /// <summary>
    /// Immutable: the state is fixed in the constructor and only read afterwards.
    /// </summary>
    public sealed class SpeakerStateDidChangeEventArgs : EventArgs
    {
        private SpeakerState mState;

        public SpeakerStateDidChangeEventArgs(SpeakerState state)
        {
            mState = state;
        }

        public SpeakerState State
        {
            get { return mState; }
        }
    }
}
