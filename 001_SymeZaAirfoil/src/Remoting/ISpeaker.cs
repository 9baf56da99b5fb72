using System;
using System.Text;using System.Runtime.InteropServices;
namespace SymeZa.Airfoil.Remoting
{
    /// <summary>
    /// In _Speaker, after removal reads return null, false or 0 and actions are ignored. Call
    /// IsValid() first.
    /// </summary>
    [ComVisible(true)]
    [Guid("31861FC5-7835-4328-A091-2221923235A8")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISpeaker
    {
        bool IsValid();

        // Should be a user-friendly speaker name
        // Should be <(name) as filename> friendly
        string Name();

        // Used as identifier for AirfoilSpeaker
        // Should be unique device per-network
        string Id();

        // All ReadOnly properties 
        // true if speaker is currently connected to Airfoil 
        bool Connected();

        // Read/write - Airfoils current decibel volume for this speaker
        float Volume();
        /// <summary>
        /// The value is passed to the speaker unchanged.
        /// </summary>
        void SetVolume(float volume);

        bool RequiresPassword();

        // To connect the speaker
        void Connect();
        // To connect the speaker using a password
        void ConnectWithPassword(string password);
        // To disconnect AF Speaker. Will also disconnect speaker
        void Disconnect();
    }
}
