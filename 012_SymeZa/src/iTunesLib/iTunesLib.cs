/*
 * Hand-declared COM interop types for the iTunes automation library, covering only the members
 * this program uses: the application, its current track, that track's artwork and the events it
 * raises. Calls go through IDispatch, so each DispId must match the dispatch id of the running
 * library. Creating an iTunesApp goes through the coclass named in its CoClass attribute, and
 * ComAwareEventInfo uses the event interface to connect handlers to the application's events.
 * Missing XML-doc warnings are suppressed for the whole file.
 */
#pragma warning disable 1591

namespace iTunesLib
{
    using System.Runtime.InteropServices;
    
    /// <summary>
    /// Dispinterface IITArtwork
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("D0A6C1F8-BF3D-4CD8-AC47-FE32BDD17257")]
    [TypeIdentifier()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface IITArtwork
    {
        /// <summary>
        /// InternalCall on a ComImport member means the runtime supplies the body as a COM call.
        /// The path is marshalled as a BSTR, and iTunes writes the image to that file.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(1610743810)]
        void SaveArtworkToFile([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string filePath);
    }

    /// <summary>
    /// Dispinterface IITArtworkCollection
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("BF2742D7-418C-4858-9AF9-2981B062D23E")]
    [TypeIdentifier()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface IITArtworkCollection : System.Collections.IEnumerable
    {
        
        /// <summary>
        /// Number of images for the track; the scripting code checks that it is above zero before
        /// indexing.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610743808)]
        int Count
        {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1610743808)]
            get;
        }
        
        /// <summary>
        /// DispId 0 is DISPID_VALUE, the default member, so the indexer maps to the collection's
        /// default item; the scripting code passes 1 for the first image.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(0)]
        IITArtwork this [[System.Runtime.InteropServices.InAttribute()] int Index] {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            [System.Runtime.InteropServices.DispIdAttribute(0)]
            get;
        }
    }

    /// <summary>
    /// Dispinterface IITTrack
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("4CB0915D-1E54-4727-BAF3-CE6CC9A225A1")]
    [TypeIdentifier()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface IITTrack : IITObject
    {
        
        /// <summary>
        /// Name, Album and Artist each have a getter and a setter marshalled as BSTR; the scripting
        /// code only reads them.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610743809)]
        string Name {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            [System.Runtime.InteropServices.DispIdAttribute(1610743809)]
            get;
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1610743809)]
            [param: System.Runtime.InteropServices.InAttribute()]
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            set;
        }
        
        [System.Runtime.InteropServices.DispIdAttribute(1610809349)]
        string Album {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            [System.Runtime.InteropServices.DispIdAttribute(1610809349)]
            get;
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1610809349)]
            [param: System.Runtime.InteropServices.InAttribute()]
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            set;
        }
        
        [System.Runtime.InteropServices.DispIdAttribute(1610809351)]
        string Artist {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            [System.Runtime.InteropServices.DispIdAttribute(1610809351)]
            get;
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1610809351)]
            [param: System.Runtime.InteropServices.InAttribute()]
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            set;
        }
        
        /// <summary>
        /// Returned as an interface pointer; the scripting code treats null here as no artwork.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610809400)]
        IITArtworkCollection Artwork {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            [System.Runtime.InteropServices.DispIdAttribute(1610809400)]
            get;
        }
    }

    /// <summary>
    /// Dispinterface IITObject, the base of every iTunes object.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("9FAB0E27-70D7-4E3A-9965-B0C8B8869BB6")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface IITObject
    {
    }

    /// <summary>
    /// Dispinterface IiTunes, the application, created through its coclass (which starts iTunes
    /// if it isn't running). Members without a DispId are called by name.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("9DD6680B-3EDC-40DB-A771-E6FE4832E34A")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    [System.Runtime.InteropServices.CoClassAttribute(typeof(iTunesAppClass))]
    public interface iTunesApp
    {
        /// <summary>
        /// Transport commands on the running player. A failure surfaces as an exception, which the
        /// scripting code catches and turns into false.
        /// </summary>
        void PlayPause();
        void NextTrack();
        void PreviousTrack();

        /// <summary>
        /// The scripting code treats a null track as nothing playing.
        /// </summary>
        IITTrack CurrentTrack
        {
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Null unless a stream is playing.
        /// </summary>
        string CurrentStreamTitle
        {
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
        }
    }

    /// <summary>
    /// Because iTunesApp names this class in its CoClass attribute, new iTunesApp() compiles, and
    /// the runtime creates the COM object registered under this class's GUID.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("DC0C2640-1415-4644-875C-6F4D769839BA")]
    public class iTunesAppClass
    {
    }

    /// <summary>
    /// Dispinterface _IiTunesEvents, the events iTunes raises (the ones used here).
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("5846EB78-317E-4B6F-B0C3-11EE8C8FEEF2")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface _IiTunesEvents
    {
        /// <summary>
        /// These DispIds must equal the ids iTunes raises each event with, since incoming calls are
        /// routed by id. The track arrives as a VARIANT, which UnmanagedType.Struct denotes, and is
        /// handed over as object.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(4)]
        void OnPlayerPlayingTrackChangedEvent([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object iTrack);

        [System.Runtime.InteropServices.DispIdAttribute(8)]
        void OnQuittingEvent();

        [System.Runtime.InteropServices.DispIdAttribute(9)]
        void OnAboutToPromptUserToQuitEvent();
    }

    /// <summary>
    /// The events of _IiTunesEvents, for System.Runtime.InteropServices.ComAwareEventInfo, which
    /// connects a handler to the application's connection point (so no event provider is named).
    /// </summary>
    [System.Runtime.InteropServices.ComEventInterfaceAttribute(typeof(_IiTunesEvents), typeof(object))]
    internal interface _IiTunesEvents_Event
    {
        /// <summary>
        /// The event type is the delegate declared in iTunesScriptInterface, whose single object
        /// parameter matches the source method above.
        /// </summary>
        event SymeZa.Hijacker.Source.Scripting.iTunesScriptInterface.iTunesTrackChangedHandler OnPlayerPlayingTrackChangedEvent;
        event _IiTunesEvents_OnQuittingEventEventHandler OnQuittingEvent;
        event _IiTunesEvents_OnAboutToPromptUserToQuitEventEventHandler OnAboutToPromptUserToQuitEvent;
    }

    /// <summary>
    /// Takes no parameters, matching the quit event. The delegate below carries TypeIdentifier, so
    /// it can be treated as equivalent to a type with the same scope and identifier in another
    /// assembly.
    /// </summary>
    public delegate void _IiTunesEvents_OnQuittingEventEventHandler();

    /// <summary>
    /// OnAboutToPromptUserToQuitEventEventHandler delegate
    /// </summary>
    [TypeIdentifier("9e93c96f-cf0d-43f6-8ba8-b807a3370712", "iTunesLib._IiTunesEvents_OnAboutToPromptUserToQuitEventEventHandler")]
    public delegate void _IiTunesEvents_OnAboutToPromptUserToQuitEventEventHandler();
}
#pragma warning restore 1591
