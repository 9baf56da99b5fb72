using System;
using System.Collections.Generic;
using SymeZa.Neurotransmitter;
using System.Windows;

using SymeZa.Epidermis;

namespace SymeZa.AirfoilSpeakers
{
    /// <summary>
    /// Persisted user preferences; each setter goes through SetProperty with a name string that
    /// must match the property name exactly, since that string is what change notification reports.
    /// </summary>
    internal sealed class Settings : UserSettings
    {
        /// <summary>
        /// Field initializers are the defaults used when the settings file lacks a value.
        /// </summary>
        private string _HostName = "";
        private string _Password = "";
        private bool _PasswordEnabled = false;
        private bool _AlwaysOnTop = false;
        /// <summary>
        /// MinValue means no update check has happened yet, so the first comparison against it is
        /// always overdue.
        /// </summary>
        private DateTime _LastUpdateCheck = DateTime.MinValue;
        private bool _AutoUpdateCheck = true;
        private bool _StartMinimized = false;
        private Guid _OutputDevice = Guid.Empty;
        /// <summary>
        /// Stored as a plain int; the meaning of each value is decided by whatever reads it.
        /// </summary>
        private int _SpecMeterColor = 0;

        private string _AirTunesKeyD = "";
        private string _AirTunesKeyE = "";
        private string _AirTunesKeyN = "";
        private long _AirTunesKeyVersion = 0;
        /// <summary>
        /// MinValue makes the key fetcher download on first run, because any current time is more
        /// than seven days past it.
        /// </summary>
        private DateTime _AirTunesKeyLastUpdate = DateTime.MinValue;

        /// <summary>
        /// The -1000 default marks a window position that has never been saved.
        /// </summary>
        private double _Main_Position_Left = -1000;
        private double _Main_Position_Top = -1000;

        private bool _RemoteSectionIsOpen = false;
        /// <summary>
        /// Left null by default, unlike the other strings, so readers must handle null.
        /// </summary>
        private string _PreferredProvider;

        private bool _Remember_Log_Settings = false;

        private Dictionary<string, bool> _Log_Settings = new Dictionary<string, bool>();

        /// <summary>
        /// Kept in the 0 to 1 range that the player's PlaybackVolume accepts; 0.5 is half scale.
        /// </summary>
        private float _LastVolume = 0.5f;

        private bool _Obscure_Code_In_License_Window = false;
        /// <summary>
        /// Do NOT rename.
        /// </summary>
        public string PreferredProvider
        {
            get { return _PreferredProvider; }
            set
            {
                SetProperty(ref _PreferredProvider, value, "PreferredProvider");
            }
        }
        public string HostName
        {
            get
            {
                return _HostName;
            }
            set
            {
                SetProperty(ref _HostName, value, "HostName");
            }
        }
        public string Password
        {
            get
            {
                return _Password;
            }
            set
            {
                SetProperty(ref _Password, value, "Password");
            }
        }
        public bool PasswordEnabled
        {
            get { return _PasswordEnabled; }
            set
            {
                SetProperty(ref _PasswordEnabled, value, "PasswordEnabled");
            }
        }
        public bool AlwaysOnTop
        {
            get { return _AlwaysOnTop; }
            set
            {
                SetProperty(ref _AlwaysOnTop, value, "AlwaysOnTop");
            }
        }

        /// <summary>
        /// LastUpdateCheck is used to determine when to ping the remote update DB
        /// to look for a new version of the software.
        /// </summary>
        public DateTime LastUpdateCheck
        {
            get { return _LastUpdateCheck; }
            set
            {
                SetProperty(ref _LastUpdateCheck, value, "LastUpdateCheck");
            }
        }
        /// <summary>
        /// AutoUpdateCheck is a value set by the user to determine if they want 
        /// auto-update checking or not.  Defaults to true.
        /// </summary>
        public bool AutoUpdateCheck
        {
            get { return _AutoUpdateCheck; }
            set
            {
                SetProperty(ref _AutoUpdateCheck, value, "AutoUpdateCheck");
            }
        }
        public bool StartMinimized
        {
            get
            {
                return _StartMinimized;
            }
            set
            {
                SetProperty(ref _StartMinimized, value, "StartMinimized");
            }
        }
        public Guid OutputDevice
        {
            get
            {
                return _OutputDevice;
            }
            set
            {
                SetProperty(ref _OutputDevice, value, "OutputDevice");
            }
        }
        public int SpecMeterColor
        {
            get
            {
                return _SpecMeterColor;
            }
            set
            {
                SetProperty(ref _SpecMeterColor, value, "SpecMeterColor");
            }
        }
        public string AirTunesKeyD
        {
            get
            {
                return _AirTunesKeyD;
            }
            set
            {
                SetProperty(ref _AirTunesKeyD, value, "AirTunesKeyD");
            }
        }
        public string AirTunesKeyE
        {
            get
            {
                return _AirTunesKeyE;
            }
            set
            {
                SetProperty(ref _AirTunesKeyE, value, "AirTunesKeyE");
            }
        }
        public string AirTunesKeyN
        {
            get
            {
                return _AirTunesKeyN;
            }
            set
            {
                SetProperty(ref _AirTunesKeyN, value, "AirTunesKeyN");
            }
        }
        public long AirTunesKeyVersion
        {
            get
            {
                return _AirTunesKeyVersion;
            }
            set
            {
                SetProperty(ref _AirTunesKeyVersion, value, "AirTunesKeyVersion");
            }
        }
        public DateTime AirTunesKeyLastUpdate
        {
            get
            {
                return _AirTunesKeyLastUpdate;
            }
            set
            {
                SetProperty(ref _AirTunesKeyLastUpdate, value, "AirTunesKeyLastUpdate");
            }
        }
        public double Main_Position_Left
        {
            get
            {
                return _Main_Position_Left;
            }

            set
            {
                SetProperty(ref _Main_Position_Left, value, "Main_Position_Left");
            }
        }
        public double Main_Position_Top
        {
            get
            {
                return _Main_Position_Top;
            }

            set
            {
                SetProperty(ref _Main_Position_Top, value, "Main_Position_Top");
            }
        }
        public bool RemoteSectionIsOpen
        {
            get
            {
                return _RemoteSectionIsOpen;
            }
            set
            {
                SetProperty(ref _RemoteSectionIsOpen, value, "RemoteSectionIsOpen");
            }
        }
        public float LastVolume
        {
            get { return _LastVolume; }
            set
            {
                SetProperty(ref _LastVolume, value, "LastVolume");
            }
        }

        /// <summary>
        /// Do NOT rename.
        /// </summary>
        public bool Obscure_Code_In_License_Window
        {
            get { return _Obscure_Code_In_License_Window; }
            set
            {
                SetProperty(ref _Obscure_Code_In_License_Window, value, "Obscure_Code_In_License_Window");
            }
        }

        /// <summary>
        /// Deserializes into this type through the base class loader; fields absent from the file
        /// keep the defaults above.
        /// </summary>
        internal static Settings LoadFromFile(string settingsPath)
        {
            return UserSettings.LoadFromFile<Settings>(settingsPath);
        }
    }
}
