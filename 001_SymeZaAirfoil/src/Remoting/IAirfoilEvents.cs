using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace SymeZa.Airfoil.Remoting
{
    /// <summary>
    /// This is dispatch-only, so handlers are bound by DispId, and those numbers must stay fixed.
    /// CreateInstance accepts this IID and returns what querying the new object for it gives.
    /// </summary>
    [ComVisible(true)]
    [Guid("033B8510-A611-4176-87E8-6F7DBA6B6152")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IAirfoilEvents
    {
        // Will be fired from a random thread
        [DispId(1)]
        void OnSpeakerAdded(string macAddress);
        [DispId(2)]
        void OnSpeakerRemoved(string macAddress);
        // Just indicates that somewhere some metadata has changed
        [DispId(3)]
        void OnMetadataChanged();
    }
}
