using System;
using System.Windows;
using System.Windows.Media;
using SymeZa.Neurotransmitter;

namespace SymeZa.Epidermis
{
    /// <summary>
    /// Tells of a newer version, with its notes; ShowDialog answers true when the user chooses to download it.
    /// </summary>
    public partial class UpdateWindow : CleanWindow, IDisposable
    {
        public UpdateWindow(UpdateResult result, ImageSource icon)
        {
            InitializeComponent();

            imgIcon.Source = icon;
            txtHeader.Text = String.Format("{0} {1} is available.", RAVersion.GetMainAssemblyProduct(), result.version);
            txtNotes.Text = result.notes;
            DowloadURL = result.downloadURL;
        }

        public string DowloadURL { get; private set; }

        private void Download_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        public void Dispose()
        {
            if (IsLoaded)
                Close();
        }
    }
}
