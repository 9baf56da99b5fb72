/*
 * Limits the speaker list's scroll area to the primary screen height minus 220; for example, 1080
 * gives 860.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Practices.Prism.PubSubEvents;
using SymeZa.AirTunes;

namespace SymeZa.Airfoil
	{
	internal partial class SpeakerList : UserControl
		{
		public SpeakerList()
			{
			InitializeComponent();
			scroller.MaxHeight = SystemParameters.PrimaryScreenHeight - 220;
			}
		}
	}
