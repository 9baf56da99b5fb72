/*
 * Provides a user control whose view model gets callbacks to open and close the source-selection
 * context menu and to animate a remote command. The menu's Opened and Closed events keep the
 * selection button's checked state in step with the menu.
 */
using System;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Practices.Prism.PubSubEvents;
using System.Timers;
using SymeZa.SlipstreamRemote;
using SymeZa.Neurotransmitter;


namespace SymeZa.AirfoilSpeakers
{
	public partial class SourceControls : UserControl
	{
		public SourceControls() {
			InitializeComponent();
		}

		internal void Initialize(IEventAggregator eventAggregator)
		{
			SourceControlsViewModel viewModel = new SourceControlsViewModel(eventAggregator, ShowMenu, HideMenu, VisualizeRemoteCommand);
			DataContext = viewModel;
			
			// Setting PlacementTarget anchors the context menu to the button when the view model
			// opens it.
			selectionButton.ContextMenu.PlacementTarget = selectionButton;
		}

		/// <summary>
		/// PlayPause and NextTrack each have their own spinner, and any other command uses
		/// prevSpinner. Each call attaches a fresh RotateTransform, so the image turns once from 0
		/// to 360 degrees over two seconds and is then hidden.
		/// </summary>
		private void VisualizeRemoteCommand(SSRRemoteCommand theCommand)
		{
			Image theImage;
			
			if (theCommand == SSRRemoteCommand.PlayPause) {
				theImage = playSpinner;
			}
			else if (theCommand == SSRRemoteCommand.NextTrack) {
				theImage = nextSpinner;
			}
			else {
				theImage = prevSpinner;
			}
			
			DoubleAnimation animation = new DoubleAnimation(0.0, 360.0, TimeSpan.FromSeconds(2.0));
			
			animation.Completed += delegate {
				theImage.Visibility = Visibility.Hidden;
			};
			
			RotateTransform rotateTransform = new RotateTransform();
			
			theImage.RenderTransform = rotateTransform;
			theImage.Visibility = Visibility.Visible;

			rotateTransform.BeginAnimation(RotateTransform.AngleProperty, animation);
		}

		private void ShowMenu()
		{
			selectionButton.ContextMenu.IsOpen = true;
		}
		
		private void HideMenu()
		{
			selectionButton.ContextMenu.IsOpen = false;
		}

		private void ContextMenu_Closed(object sender, RoutedEventArgs e)
		{
			selectionButton.IsChecked = false;
		}

		private void ContextMenu_Opened(object sender, RoutedEventArgs e)
		{
			selectionButton.IsChecked = true;
		}
	}
}
