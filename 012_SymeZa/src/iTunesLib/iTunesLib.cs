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
    public interface IITArtwork
    {
        /// <summary>
        /// Writes the image to the given path. The caller chooses and owns the file.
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
    public interface IITArtworkCollection : System.Collections.IEnumerable
    {
        
        [System.Runtime.InteropServices.DispIdAttribute(1610743808)]
        int Count
        {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1610743808)]
            get;
        }
        
        /// <summary>
        /// The default-member indexer. Valid indices run from 1 to Count.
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
    public interface IITTrack : IITObject
    {
        
        /// <summary>
        /// Dispatch ids must match the iTunes type library. Changing them breaks late-bound calls.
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
        /// Can be empty for tracks without art, so check Count before indexing.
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
    /// OnAboutToPromptUserToQuitEventEventHandler delegate
    /// </summary>
    [TypeIdentifier("9e93c96f-cf0d-43f6-8ba8-b807a3370712", "iTunesLib._IiTunesEvents_OnAboutToPromptUserToQuitEventEventHandler")]
    public delegate void _IiTunesEvents_OnAboutToPromptUserToQuitEventEventHandler();
}
#pragma warning restore 1591
