/*
 * Declares the contract for a player that receives data paired with a time value, and a factory
 * that builds one tied to a close signaler.
 */
using SymeZa.AirTunes.Server;
using SymeZa;

using SymeZa.AirTunes.Server;
namespace SymeZa.AirTunes.Server {
    public interface ISyncedAudioPlayer {
        void Flush();
        void Play(byte[] data, double time);
        float PlaybackVolume { get; set; }
        void StartPlay();
        void StopPlay();
        /// <summary>
        /// Set only; callers cannot read the adjustment back.
        /// </summary>
        double TimeAdjustment {
            set;
        }
        void Reset();
        void Stop();
        void Run();
    }
    public interface ISyncedAudioPlayerFactory {
        ISyncedAudioPlayer CreateSyncedAudioPlayer(ICloseSignaler closeSignaler);
    }
}
