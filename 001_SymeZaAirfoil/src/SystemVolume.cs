/*
 * Reads the master volume and mute state of the default multimedia playback device through the
 * Core Audio API, falling back to 0 or false when no device object is returned.
 */
using NAudio.CoreAudioApi;

// Based on http://stackoverflow.com/questions/933001/detecting-windows-endpoint-mute-state
namespace SymeZa.Airfoil
{
    public class SystemVolume
    {
        public static MMDevice GetAudioEndpoint()
        {
            var deviceEnumerator = new MMDeviceEnumerator();        
            // A new enumerator is created on each call, so the device returned reflects the
            // current default at the time of the call.
            return deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        }

        public static float GetVolume()
        {
            MMDevice defaultDevice = GetAudioEndpoint();
            if (defaultDevice != null) {
                // A scalar between 0.0 and 1.0, not a decibel value.
                return defaultDevice.AudioEndpointVolume.MasterVolumeLevelScalar;
            }
            return 0.0f;
        }

        public static bool GetMuted()
        {
            MMDevice defaultDevice = GetAudioEndpoint();
            if (defaultDevice != null) {
                return defaultDevice.AudioEndpointVolume.Mute;
            }
            return false;
        }
    }
}
