/*
 * Selects the whole group name when its text box gains focus, so typing replaces the old name.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Practices.Prism.PubSubEvents;

namespace SymeZa.Airfoil
	{
	public partial class SpeakerGroupControl : UserControl
		{
		// Init
		public SpeakerGroupControl()
			{
			InitializeComponent();
			}


		void txtName_GotFocus(object sender, RoutedEventArgs e)
			{
			txtName.SelectAll();
			}
		}
	}
