using System;
using System.Runtime.InteropServices;

namespace SymeZa.Airfoil.Remoting
{
    /*************************************************************
     BASIC CONCEPTS:

     Airfoil: Global interface into Airfoil, gets the control instances for
   interaction with the app. 

     Speaker: Exposes a single speaker, allows setting volume per-speaker, 
   connecting and disconnecting.

     AudioSource: An audio source, uniquely identified by the combination of
   ID and type (application / device).

     Metadata: Gives the current song name, album name, artist, album art,
   source name and source icon, and accepts remote control commands.

     AudioSourceCollection: A list of sources, used for the recent, device and
   running sources. 
  
     SpeakerCollection: an ordered list of all speakers.

    ***************************************************************/ 

    [ComVisible(true)]
    [Guid("CE582385-D23E-4BFA-9FFE-80165C4A1921")]
    public interface IAirfoil
    {
        /// <summary>
        /// The member order fixes the vtable. Append new members only at the end and keep the Guid,
        /// which CreateInstance matches through GenerateGuidForType.
        /// </summary>
        ISpeakerCollection GetSpeakers();

        IAudioSource GetCurrentSource();
        void SetCurrentSource(IAudioSource newSource);

        bool LinkedVolume();
        void SetLinkedVolume(bool link);

        // Used for synchronizing sources between Airfoil instances

        IAudioSource AudioSourceFromApplicationPath(string path);

        /// <summary>
        /// These are three separate lists: recent sources, device sources and running sources.
        /// </summary>
        IAudioSourceCollection GetRecentSources();
        IAudioSourceCollection GetDeviceSources();
        IAudioSourceCollection GetRunningSources();

        IMetadata GetMetadataProvider();
    }
}
