/*
 * Holds the standard IUnknown and IDispatch interface IDs that the class factory compares a
 * requested riid against.
 */
using System;

namespace SymeZa.Airfoil.Remoting
{
    class ComGuids
    {
        public ComGuids() { }

        public static Guid IID_IUnknown = new Guid("{00000000-0000-0000-C000-000000000046}");
        public static Guid IID_IDispatch = new Guid("{00020400-0000-0000-C000-000000000046}");
    }
}
