using System.Management;
using System.Runtime.InteropServices;
using SymeZa.Hijacker.Source.Scripting;

namespace SymeZa.Hijacker
{
    /// <summary>
    /// InterceptResult declares the result of an intercept request.
    /// </summary>
    public enum InterceptSourceResult
    {
        /// <summary> Intercept enabled successfully </summary>
        Success,

        /// <summary> Intercept failed </summary>
        Failure,
        
        /// <summary> user needs to start the app before we can intercept it
        /// this is UWP and apps are no loaded until started. No intercept
        /// was attempted, we can't do that yet.
        /// </summary>
        MetroNeedsStart,

        /// <summary> result not used now, is reserved for an updated SysAudio. </summary>
        SysAudioNotInstalled,

        /// <summary> Capture needs the Media Foundation components, which this Windows lacks. </summary>
        NoMMFLibs,

        /// <summary> Failure, under the name the sender's window manager alerts on. </summary>
        FatalError = Failure,

        /// <summary> MetroNeedsStart, under the name the sender's window manager alerts on. </summary>
        StoreAppInterceptFail = MetroNeedsStart,
    }

    /// <summary>
    /// InterceptStatus
    /// </summary>
    public struct InterceptStatus
    {
        public string appName;
        public InterceptSourceResult result;
    };

    /// <summary>
    /// Packed to 1 so the managed layout matches the byte offsets listed in Offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    unsafe struct SharedMemory
    {
        public uint Settings;
        public uint Heartbeat;
        public uint WritePosition;

        public uint BufferAddressHigh;
        public uint BufferAddressLow;

        /// <summary>
        /// The Data pointer is 8 bytes in a 64-bit process and 4 bytes in a 32-bit one, so
        /// Marshal.SizeOf for this struct depends on the bitness.
        /// </summary>
        public byte* Data ;
    }

    /// <summary>
    /// Byte offsets of each field in the shared block. Each uint is 4 bytes, so Data starts at 5 ×
    /// 4 = 20.
    /// </summary>
    enum Offsets : long
    {
        Settings = 0,
        HeartBeat = 4,
        WritePosition = 8,
        BufferAddressHigh = 12,
        BufferAddressLow = 16,
        Data = 20
    }

    /// <summary>
    /// Bit flags combined in the Settings field. For example, logging plus audio output gives 1 | 2
    /// = 3.
    /// </summary>
    enum BufferFlags
    {
        ShouldLog = 1 << 0,
        ShouldOutputAudio = 1 << 1,
        ShouldBypassConvert = 1 << 2,
        ShouldBypassResample = 1 << 3
    }
}
