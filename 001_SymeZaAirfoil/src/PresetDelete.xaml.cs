/*
 * Hosts the dialog for deleting custom presets. The constructor binds a PresetDeleteViewModel over
 * the given settings as the DataContext, and Cancel just closes the window.
 */
using System;
using System.Windows;

namespace SymeZa.Airfoil
{
    /// <summary>
    /// Interaction logic for PresetDelete.xaml
    /// </summary>
    public partial class PresetDelete : Window
    {
        internal PresetDelete(Settings appSettings)
        {
            InitializeComponent();

            PresetDeleteViewModel viewModel = new PresetDeleteViewModel(appSettings);
            DataContext = viewModel;
        }

        void onCancel(Object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
