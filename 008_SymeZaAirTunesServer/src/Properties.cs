using System.ComponentModel;

namespace SymeZa.AirTunes.Server {
    /// <summary>
    /// The server's settings, set by the application: the name it is published under and the RTSP
    /// password. Instance raises PropertyChanged with the name of each setting that changes.
    /// </summary>
    public sealed class Properties : INotifyPropertyChanged {
        static string mHostName = "";
        static bool mPasswordEnabled;
        static string mPassword = "";

        public static readonly Properties Instance = new Properties ();

        public event PropertyChangedEventHandler PropertyChanged;

        private Properties () {
        }

        public static string HostName {
            get { return mHostName; }
            set { mHostName = value; Instance.OnPropertyChanged ("HostName"); }
        }

        public static bool PasswordEnabled {
            get { return mPasswordEnabled; }
            set { mPasswordEnabled = value; Instance.OnPropertyChanged ("PasswordEnabled"); }
        }

        public static string Password {
            get { return mPassword; }
            set { mPassword = value; Instance.OnPropertyChanged ("Password"); }
        }

        void OnPropertyChanged (string name) {
            if (PropertyChanged != null)
                PropertyChanged (this, new PropertyChangedEventArgs (name));
        }
    }
}
