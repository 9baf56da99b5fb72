/*
 * Declares a COM-visible dual interface for reading the speaker list by count and index.
 */
using System;
using System.Runtime.InteropServices;

namespace SymeZa.Airfoil.Remoting
{
    [ComVisible(true)]
    [Guid("6413E9F4-6675-4FD5-9E9C-3CBDDE69BED3")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISpeakerCollection
    {
        int Count();
        ISpeaker Item(int index);
    }
}
