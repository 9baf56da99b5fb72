using System.Windows;
using SymeZa.Neurotransmitter;
using System.Windows.Input;
using System.Windows.Documents;
using System;


namespace SymeZa.Airfoil {
  internal partial class About : Window {
    /// <summary>
    /// Set before Close so that the Deactivated event raised while closing does not call Close a
    /// second time.
    /// </summary>
    bool                        _closing;

    public About () {
      InitializeComponent();

      theMarquee.MouseDownOnMarquee += theMarquee_MouseDownOnMarquee;
      lblProduct.Content = RAVersion.GetMainAssemblyProduct();
      var version = RAVersion.MainAssemblyVersion.ProductVersion;
      // Drops one trailing ".0", so "5.8.0" becomes "5.8" and "5.0.0" becomes "5.0".
      if (version.EndsWith(".0")) {
        version = version.Substring(0, version.Length - 2);
      }
      lblVersion.Text = $"v{version}";
    }

    void theMarquee_MouseDownOnMarquee(object sender, RoutedEventArgs e) {
      CloseWindow(this, null);
    }

    void CloseWindow(object sender, MouseButtonEventArgs e) {
      _closing = true;
      Close();
    }


    void Window_Deactivated(object sender, EventArgs e) {
      if (!_closing) {
        CloseWindow (this, null);
      }
    }

    void Hyperlink_Click(object sender, RoutedEventArgs e) {
			// The cast assumes the click came from a Hyperlink that has a NavigateUri.
			SymeZa.Neurotransmitter.LocalSystem.OpenURL (((Hyperlink)e.OriginalSource).NavigateUri.ToString ());
		}

	}
}
