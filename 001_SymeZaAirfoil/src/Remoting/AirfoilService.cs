/*
 * Holds one process-wide service that owns the class factory and drives its COM registration, plus
 * static registry helpers for an installer. The first SharedService call with arguments creates
 * the instance, and later calls ignore their arguments. The parameterless overload throws until
 * that first call has happened. StartService registers the factory unsuspended, and StopService
 * revokes it. The external reference count is changed atomically and read with ExternalReferences.
 */
using System;
using System.Runtime.InteropServices;
using SymeZa;

namespace SymeZa.Airfoil.Remoting
{
    class AirfoilService
    {
        /// <summary>
        /// Changed only through Interlocked so increments and decrements from concurrent callers
        /// are not lost; ExternalReferences reads it without a lock.
        /// </summary>
        int _externalReferences = 0;
        private AirfoilClassFactory _classFactory;
        private Settings _appSettings;

        static private AirfoilService _sharedService;

        private AirfoilService(MainWindow afMainWindow, Settings appSettings)
        {
            _appSettings = appSettings;
            _classFactory = new AirfoilClassFactory(afMainWindow, _appSettings);
        }

        /// <summary>
        /// The window and settings are used only when the instance does not yet exist; otherwise
        /// the existing instance is returned unchanged.
        /// </summary>
        static public AirfoilService SharedService(MainWindow afMainWindow, Settings appSettings)
        {
            if (_sharedService == null)
            {     
                _sharedService = new AirfoilService(afMainWindow, appSettings);
            }
            return _sharedService;
        }

        static public AirfoilService SharedService()
        {
            if (_sharedService == null)
            {
                throw new System.ApplicationException("Shared Service not yet initilized");
            }
            return _sharedService;
        }

        internal void AddExternalReference()
        {
            System.Threading.Interlocked.Add(ref _externalReferences, 1);
        }

        internal void DecreaseExternalReference()
        {
            System.Threading.Interlocked.Add(ref _externalReferences, -1);
        }
    
        public int ExternalReferences()
        {
            return _externalReferences;
        }

        public void DoQuitEvent()
        {
            Logger.SharedLogger.Write("DoQuitEvent not implemented.");
        }

        public void StartService()
        {
            // Passing false registers unsuspended, so activations are accepted at once and
            // ResumeClassObject is not needed.
            _classFactory.RegisterClassObject(false);

        }

        public void StopService()
        {
            _classFactory.RevokeClassObject();
        }

        /// <summary>
        /// Writes HKCR\CLSID\{clsid}\LocalServer32 with this executable's path as its default
        /// value, so COM launches this executable for local activation. The "B" format puts braces
        /// around the CLSID.
        /// </summary>
        public static void RegisterInRegistry()
        {

            Console.WriteLine("Attempting to register in registry");
            // To be called by an installer

            try
            {
                // The empty finally catches nothing, so a failure creating these keys propagates
                // to the caller.
                using (var key = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey
                (
                    @"CLSID\" + Marshal.GenerateGuidForType(typeof(AirfoilApp)).ToString("B")))
                {
                    using (var subkey = key.CreateSubKey("LocalServer32"))
                    {
                        subkey.SetValue(null, System.Windows.Forms.Application.ExecutablePath);
                    }
                }
            }
            finally
            {

            }
            // Removes any InprocServer32 entry so the class is registered only as a local server.
            // Errors, such as the subkey not existing, are swallowed.
            try
            {
                using (var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"CLSID\" + Marshal.GenerateGuidForType(typeof(AirfoilApp)).ToString("B"), true))
                {
                    key.DeleteSubKeyTree("InprocServer32");
                }
            }
            catch (Exception ){}
        }

        /// <summary>
        /// Each step sits in one try, so if deleting LocalServer32 throws, for example because the
        /// key is absent and OpenSubKey returned null, the catch swallows it and InprocServer32 is
        /// not attempted.
        /// </summary>
        public static void UnregisterFromRegistry()
        {
            // Also to be called by an installer

            try
            {
                using (var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"CLSID\" + Marshal.GenerateGuidForType(typeof(AirfoilApp)).ToString("B"), true))
                {
                    key.DeleteSubKeyTree("LocalServer32");
                }
                using (var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"CLSID\" + Marshal.GenerateGuidForType(typeof(AirfoilApp)).ToString("B"), true))
                {
                    key.DeleteSubKeyTree("InprocServer32");
                }
            }
            catch (Exception ){}
        }
    }
}
