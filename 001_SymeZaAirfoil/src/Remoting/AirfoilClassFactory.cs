/*
 * Lets out-of-process COM clients get new AirfoilApp objects from this running process by acting
 * as its COM class factory. RegisterClassObject registers the factory under the CLSID derived from
 * AirfoilApp's type and keeps the cookie COM returns in _regid. RevokeClassObject hands that same
 * cookie back, so it only makes sense after a successful registration. If registration was
 * suspended, ResumeClassObject must run before any activation is served. Each activation calls
 * CreateInstance, which builds a fresh AirfoilApp from the window and settings given to the
 * constructor.
 */
using System;
using System.Runtime.InteropServices;

using SymeZa;

namespace SymeZa.Airfoil.Remoting
{
    /// <summary>
    /// COM reads an imported IUnknown-based interface by declaration order, so the methods below
    /// must keep the order of the standard IClassFactory layout.
    /// </summary>
    [ComVisible(false)]
    [Guid("00000001-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComImport]
    interface IClassFactory
    {
        void CreateInstance
        (
            IntPtr pUnkOuter,
            ref Guid riid,
            [Out]
            out IntPtr ppvObject);

        void LockServer(bool fLock);
    }

    class AirfoilClassFactory : IClassFactory
    {
        /// <summary>
        /// Cookie filled in by CoRegisterClassObject and needed by CoRevokeClassObject to undo that
        /// registration.
        /// </summary>
        private uint _regid;
        private MainWindow _mainWindow;
        private Settings _appSettings;

        public AirfoilClassFactory(MainWindow afMainWindow, Settings appSettings)
        {
            _mainWindow = afMainWindow;
            _appSettings = appSettings;
        }

        public void CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
        {
            Logger.SharedLogger.Write("AirfoilClassFactory::CreateInstance({0}, {1}, ...)", pUnkOuter, riid);
            // Each of the four accepted IIDs is queried on the new object, so the pointer returned
            // matches riid or the call fails. Any other riid fails.
            if (riid == Marshal.GenerateGuidForType(typeof(IAirfoil))
                ||
                riid == Marshal.GenerateGuidForType(typeof(IAirfoilEvents))
                ||
                riid == ComGuids.IID_IUnknown
                || riid == ComGuids.IID_IDispatch)
            {
                // Every accepted request gets its own AirfoilApp; no instance is cached or shared
                // between clients.
                AirfoilApp afApp = new AirfoilApp(_mainWindow, _appSettings);
                try
                {
                    // GetIUnknownForObject adds a reference that the finally block releases. The
                    // reference QueryInterface adds to ppvObject then becomes the only one the
                    // caller owns.
                    IntPtr pUnk = Marshal.GetIUnknownForObject(afApp);
                    try
                    {
                        // A nonzero HRESULT, such as the new object not supporting riid, is turned
                        // into an exception and reaches the catch below.
                        int qhr = Marshal.QueryInterface(pUnk, ref riid, out ppvObject);
                        if (qhr != 0)
                        {
                            Marshal.ThrowExceptionForHR(qhr);
                        }
                    }
                    finally
                    {
                        Marshal.Release(pUnk);
                    }
                }
                catch (Exception e)
                {
                    Logger.SharedLogger.Write("Couldn't get COM interface for object: {0}", e);
                    // Rethrowing after logging lets the failure reach the COM caller instead of a
                    // null pointer being returned as success.
                    throw;
                }
                Logger.SharedLogger.Write("AirfoilClassFactory::CreateInstance returning {0}", ppvObject);
                return;
            }
            // Reached for any riid outside the four accepted; the COMException's error code is
            // what the client sees as the failure.
            throw new System.Runtime.InteropServices.COMException("No interface", -2147467262);
        }

        /// <summary>
        /// fLock is ignored, so client lock and unlock calls have no effect on this server.
        /// </summary>
        public void LockServer(bool fLock)
        {
            // No server locking support
        }

        public void RegisterClassObject(bool suspended)
        {

            Guid clsid = Marshal.GenerateGuidForType(typeof(AirfoilApp));
            // MULTIPLEUSE lets one registration serve many activations. LOCAL_SERVER restricts it
            // to out-of-process clients. With suspended true, REGCLS_SUSPENDED is OR-ed in and
            // requests wait for ResumeClassObject. With false, 0 is OR-ed in and nothing changes.
            int hr = Win32COM.CoRegisterClassObject
                (
                    ref clsid,
                    this,
                    Win32COM.CLSCTX.CLSCTX_LOCAL_SERVER,
                    Win32COM.REGCLS.REGCLS_MULTIPLEUSE | (suspended ? Win32COM.REGCLS.REGCLS_SUSPENDED : 0),
                    out _regid
                );

            if (hr != 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }
        }

        public void ResumeClassObject()
        {
            // CoResumeClassObjects resumes every suspended class registration in the process, not
            // just this factory's.
            int hr = Win32COM.CoResumeClassObjects();
            if (hr != 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }
        }

        public void RevokeClassObject()
        {
            int hr = Win32COM.CoRevokeClassObject(_regid);
            if (hr != 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }
        }
    }

}
