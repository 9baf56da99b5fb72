using System;
using System.Collections.Generic;
using System.Windows;

using SymeZa.Neurotransmitter;

namespace SymeZa.Epidermis
{
	/// <summary>
	/// The log switches and hidden preferences of an app, written to its settings as they are
	/// ticked and saved when the window closes; and the factory reset, after a confirmation.
	/// </summary>
	public partial class DebugSettings : Window
	{
		private UserSettings _settings;

		/// <summary>
		/// Each hiddenPrefs key names a public bool property of the settings' type; its value is
		/// the label shown.
		/// </summary>
		public DebugSettings(UserSettings settings, Dictionary<string, string> hiddenPrefs, string appTitle)
		{
			InitializeComponent();

			_settings = settings;
			Title = string.Format("{0} Debug Settings", appTitle);
			DataContext = new DebugSettingsViewModel(settings, ConfirmReset, hiddenPrefs, appTitle);
		}

		private void ConfirmReset(string title, string message, Action reset)
		{
			AlertBoxResult result = AlertBox.ShowModal(title, message, AlertBoxType.Warning, false, "Reset", "Cancel");
			if (result.ButtonClicked == AlertBoxButton.Default)
				reset();
		}

		private void CloseClicked(object sender, RoutedEventArgs e)
		{
			Close();
		}

		protected override void OnClosed(EventArgs e)
		{
			_settings.Save();
			base.OnClosed(e);
		}
	}
}
