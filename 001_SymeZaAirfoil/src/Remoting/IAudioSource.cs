using System;
using System.Runtime.InteropServices;

namespace SymeZa.Airfoil.Remoting
{
    /// <summary>
    /// Per the header, a source is identified by Id together with whether it is an application or a
    /// device.
    /// </summary>
    [ComVisible(true)]
    [Guid("2D5443E0-9CA7-4749-8792-4701C59D9C4A")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IAudioSource
    {
        bool IsValid();

        string Name(); 
        string Id(); // The apps bundle Id or the device UID

        bool IsApplication();
        bool IsDevice();
    }
}
