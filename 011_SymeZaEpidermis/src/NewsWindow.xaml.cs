/*
 * Shows a page from a URL in a WebBrowser inside a window with a given title and size, with the
 * browser's context menu suppressed. The URL and size are stored by the constructor, and the page
 * loads only once the window's Loaded handler runs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Drawing;

namespace SymeZa.Epidermis
{
    public partial class NewsWindow : SymeZa.Epidermis.SingletonWindow
    {
        public NewsWindow(string title, string url, System.Drawing.Size windowSize)
        {
            InitializeComponent();

            Title = title;
            _url = url;
            _htmlSize = windowSize;

            // Removing the menu and marking the opening event handled together keep any context
            // menu from showing.
            webBrowser.ContextMenu = null;
            webBrowser.ContextMenuOpening += webBrowser_ContextMenuOpening;
            webBrowser.LoadCompleted += webBrowser_LoadCompleted;
        }

        private void webBrowser_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
        }

        private void webBrowser_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Navigation waits until the window has loaded; the stored size is then applied as WPF
        /// device-independent units.
        /// </summary>
        private void SingletonWindow_Loaded(object sender, RoutedEventArgs e)
        {
            webBrowser.Navigate(_url);
            
            Width = _htmlSize.Width;
            Height = _htmlSize.Height;
        }

        private string _url;
        private System.Drawing.Size _htmlSize;
    }
}
