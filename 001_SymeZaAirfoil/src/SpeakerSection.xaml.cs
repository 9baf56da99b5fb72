using System.Windows;
using System.Windows.Controls;

namespace SymeZa.Airfoil {
  /// <summary>
  /// Interaction logic for SpeakerSection.xaml
  /// </summary>
  public partial class SpeakerSection : UserControl {
    /// <summary>
    /// Holds no logic. The section is defined entirely by its XAML.
    /// </summary>
    public SpeakerSection() {
      InitializeComponent();
    }
  }
}
