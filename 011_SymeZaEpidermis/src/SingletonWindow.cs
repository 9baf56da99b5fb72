using System;
using System.Collections.Generic;
using System.Windows;

namespace SymeZa.Epidermis
{
    /// <summary>
    /// A window of which one per subclass is open at a time: showing a second one brings the open
    /// one forward and closes the new one.
    /// </summary>
    public class SingletonWindow : Window
    {
        static readonly Dictionary<Type, SingletonWindow> _openWindows = new Dictionary<Type, SingletonWindow>();

        /// <summary>
        /// True while any singleton window is open.
        /// </summary>
        public static bool IsOpen
        {
            get { return _openWindows.Count > 0; }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            SingletonWindow open;
            if (_openWindows.TryGetValue(GetType(), out open))
            {
                open.Activate();
                // Closed once Show has finished with it.
                Dispatcher.BeginInvoke(new Action(Close));
                return;
            }
            _openWindows[GetType()] = this;
        }

        protected override void OnClosed(EventArgs e)
        {
            SingletonWindow open;
            if (_openWindows.TryGetValue(GetType(), out open) && open == this)
                _openWindows.Remove(GetType());

            base.OnClosed(e);
        }
    }
}
