/*
 * Hosts the source selection button and its context menu, and hands the menu open and close
 * actions plus an application file picker to a SourceSelectorViewModel as callbacks. Initialize
 * must run after construction, because it creates the view model that the menu's Closed handler
 * uses.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Practices.Prism.PubSubEvents;
using SymeZa.Hijacker;
using SymeZa.Transduction;
using Microsoft.Win32;
using System.Windows.Threading;

namespace SymeZa.Airfoil
	{
	internal partial class SourceSelector : UserControl
		{
		SourceSelectorViewModel _vm;

		// Init
		public SourceSelector()
			{
			InitializeComponent();
			}

		// Init
		public void Initialize(Settings appSettings, IEventAggregator eventAggregator)
			{
			// View Model
			_vm = new SourceSelectorViewModel(
				appSettings, 
				ShowMenu,
				HideMenu,
				GetOtherSource,
				eventAggregator);
			DataContext = _vm;
			// Positions the context menu relative to the button when code opens it.
			selectionButton.ContextMenu.PlacementTarget = selectionButton;
			}

		// Select an application
		string GetOtherSource()
			{
			OpenFileDialog appFilePicker = new OpenFileDialog();

			appFilePicker.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
			appFilePicker.Filter           = "Executable Files (*.exe;*.com)|*.exe;*.com";

			// ShowDialog returns a nullable bool, so only an explicit confirmation returns the
			// chosen path; a cancel returns null.
			if (appFilePicker.ShowDialog() == true)
			    return appFilePicker.FileName;

			return null;
			}

		/// <summary>
		/// When the menu is already open, this only unchecks the button and does not close the
		/// menu.
		/// </summary>
		void ShowMenu()
			{
			// Just flip if open
			if (selectionButton.ContextMenu.IsOpen)
				{
				selectionButton.IsChecked = false;
				}
			else
				{
				selectionButton.ContextMenu.IsOpen = true; // We'll listen for open and reflect style on the button then.
				}
			}

		void HideMenu()
			{
			selectionButton.ContextMenu.IsOpen = false;
			}


		// Handle new Source selection
		void ContextMenu_Closed(object sender, RoutedEventArgs e)
			{
			// Resume Normal button coloring on close.
			selectionButton.IsChecked = false;
			// Resets the view model's flag; _vm is null until Initialize has run, so a close
			// before that throws.
			_vm.WasOpen = false;
			}

		void ContextMenu_Opened(object sender, RoutedEventArgs e)
			{
			selectionButton.IsChecked = true;
			}
		}
	}
