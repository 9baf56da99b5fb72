using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Controls;
using SymeZa.Neurotransmitter;
using SymeZa.Epidermis;

namespace SymeZa.AirfoilSpeakers
{
	/// <summary>
	/// Interaction logic for About.xaml
	/// </summary>
	partial class About : Window
	{
		public About()
		{
			this.InitializeComponent();
			
			theMarquee.MouseDownOnMarquee += theMarquee_MouseDownOnMarquee;
			this.lblProduct.Content = RAVersion.GetMainAssemblyProduct();
			// get rid of the 4th version digit as it's not used in the marketing version (and will always be 0)
			string fullVersion = RAVersion.MainAssemblyVersion.ProductVersion;
			if (fullVersion.EndsWith(".0")) {
				fullVersion = fullVersion.Substring(0, fullVersion.Length - 2);
			}
			this.lblVersion.Text = "v" + fullVersion;
		}
		
		void theMarquee_MouseDownOnMarquee (object sender, RoutedEventArgs e)
		{
			CloseWindow(this, null);
		}
		
		/// <summary>
		/// Closes the window
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void CloseWindow(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// Set before Close so the Deactivated event raised while closing does not start a
			// second close.
			_closing = true;
			this.Close();
		}
		
		bool _closing;
		/// <summary>
		/// Clicking outside the window dismisses it.
		/// </summary>
		private void Window_Deactivated(object sender, EventArgs e)
		{
			if (!_closing) {
				CloseWindow(this, null);
			}
		}

		/// <summary>
		/// open hyperlinks
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Hyperlink_Click(object sender, RoutedEventArgs e)
		{
			Hyperlink hyperLink = (Hyperlink)e.OriginalSource;
			LocalSystem.OpenURL(hyperLink.NavigateUri.ToString());
			
		}
	}
}
