/*
 * Declares a COM-visible dual interface for reading a list of audio sources by count and index.
 */
using System;
using System.Runtime.InteropServices;

namespace SymeZa.Airfoil.Remoting
{
    [ComVisible(true)]
    [Guid("DB235C00-9436-495e-B656-21C35580D09D")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IAudioSourceCollection
    {
        int Count();
        IAudioSource Item(int index);
    }

}
