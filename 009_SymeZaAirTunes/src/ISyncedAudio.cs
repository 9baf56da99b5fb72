using System;

namespace SymeZa.AirTunes
{
    /// <summary>
    /// Player that schedules audio blocks against a playback time so several outputs stay in sync.
    /// </summary>
    public interface ISyncedAudioPlayer
    {
        /// <summary>
        /// flush all queued and/or pending data - see DSound impl
        /// </summary>
        void Flush();

        /// <summary>
        /// hand over player ownership to the execution thread
        /// from here on all public calls on the player are considered async, and should not be
        /// made on the creating thread
        /// </summary>
        void Play(byte[] data, double time);

        float PlaybackVolume { get; set; }

        void Start();

        void Resume();

        /// <summary>
        /// destroy the player
        /// </summary>
        void Stop();

        /// <summary>
        /// temporarily pause playback
        /// </summary>
        void Pause();

        double TimeAdjustment { get; set; }

        void ChangePlaybackDevice(IntPtr ownerHwnd, Guid deviceID);

        bool Muted { get; set; }
    }

    /// <summary>
    /// Interface that determines which audio delivery engine is to be used for the speaker
    /// </summary>
    public interface ISyncedAudioPlayerFactory
    {
        /// <summary>
        /// Each player gets the close signaler so its blocking waits can end on close.
        /// </summary>
        ISyncedAudioPlayer CreateSyncedAudioPlayer(ICloseSignaler closeSignaler);
    }
}
