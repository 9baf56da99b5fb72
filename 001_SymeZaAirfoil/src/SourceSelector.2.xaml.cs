using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SymeZa.Hijacker;
using Microsoft.Win32;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Controls.Primitives;
using Microsoft.DirectX.DirectSound;
using SymeZa.Airfoil;
using SymeZa.Epidermis;
using SymeZa.Neurotransmitter;

namespace SymeZa.Airfoil
{
	/// <summary>
	/// Interaction logic for SourceSelector.xaml
	/// </summary>
	internal partial class SourceSelector : UserControl
	{
		// Delegates
		public delegate List<ApplicationAudioSource> RecentSourcesDelegate();

		// Events
		internal event EventHandler<SourceSelectionEventArgs> SourceChanged;

		// Variables
		public static DependencyProperty SourceTextProperty = DependencyProperty.Register("SourceText", typeof(string), typeof(SourceSelector));
		public static DependencyProperty SourceImageProperty = DependencyProperty.Register("SourceImage", typeof(ImageSource), typeof(SourceSelector));
		ContextMenu _sourceList;
		AudioSource _selectedSource;
		Settings _appSettings;
		RecentSourcesDelegate _recentSourcesDelegate;

		// Properties
		public RecentSourcesDelegate SourcesDelegate
		{
			get { return _recentSourcesDelegate; }
			set { _recentSourcesDelegate = value; }
		}

		public string SourceText
		{
			get { return (string)GetValue(SourceTextProperty); }
			set { SetValue(SourceTextProperty, value); }
		}

		public ImageSource SourceImage
		{
			get { return (ImageSource)GetValue(SourceImageProperty); }
			set { SetValue(SourceImageProperty, value); }
		}

		internal AudioSource SelectedSource
		{
			get { return _selectedSource; }
			set
			{
				// The setter marshals to the UI thread because it writes dependency properties, so
				// it may be called from any thread.
				Dispatcher.Invoke(new Action(() =>
				{
					_selectedSource = value;

					if (_selectedSource == null)
					{
						// A null source shows placeholder text and no image rather than leaving
						// the previous selection visible.
						SourceText = "<Select a Source>";
						SourceImage = null;
					}
					else
					{
						SourceText = _selectedSource.FriendlyName;

						if (_selectedSource.SourceImage != null)
						{
							// Only the Source of the converted Image is kept; the Image element
							// itself is discarded.
							SourceImage = ImageFromBitmap(_selectedSource.SourceImage).Source;
						}
						else
						{
							SourceImage = null;
						}
					}
				}));
			}
		}


		// Methods
		public SourceSelector()
		{
			InitializeComponent();
			selectionButton.Checked += new RoutedEventHandler(OnSelectionButtonDown);

			_sourceList = new ContextMenu();
			_sourceList.PlacementTarget = selectionButton;
			_sourceList.Placement = PlacementMode.Bottom;
			// ActualWidth is still zero while the constructor runs, so this minimum width has no
			// effect until set again after layout.
			_sourceList.MinWidth = selectionButton.ActualWidth;

			// subscribe to all MenuItem.Click events that bubble to us
			_sourceList.AddHandler(MenuItem.ClickEvent, new RoutedEventHandler(OnSourceSelected));

			// subscribe to context menu closing
			_sourceList.Closed += new RoutedEventHandler(OnSourceListClosed);
		}

		public void Initialize(Settings appSettings)
		{
			_appSettings = appSettings;
		}

		private void OnSourceListClosed(object sender, RoutedEventArgs e)
		{
			selectionButton.IsChecked = false;
		}

		private void OnSelectionButtonDown(object sender, RoutedEventArgs e)
		{
			// populate our source menu
			PopulateSourceList();
			// The menu is rebuilt on every opening so running applications and devices are
			// current.
			_sourceList.IsOpen = true;
		}

		private void OnSourceSelected(object sender, RoutedEventArgs e)
		{
			// Headers are disabled and cannot be clicked, so the original source is always a
			// selectable entry or "Other Application...".
			MenuItem selection = (MenuItem)e.OriginalSource;
			AudioSource newSource = _selectedSource;

			// This test must come before the general AudioSource test so the system device gets
			// the install check.
			if (selection.Tag is SystemAudioDevice)
			{
				// if the device isn't installed then offer to do so
				if (!SystemAudioDevice.IsInstalled())
				{
					// The alert and the install window are both modal, so install state is checked
					// again only after they close.
					Dispatcher.Invoke(new Action(() => 
					{
						// present the alert box and see if they want to download and install
						string title = "System Audio Driver Required";
						string message = "To transmit all audio, install the System Audio driver.";
						List<string> buttons = new List<string>();
						buttons.Add("Install...");
						buttons.Add("Cancel");
						AlertBoxResult result = AlertBox.ShowDialog(title,
																			message,
																			AlertBoxType.Question,
																			AlertBoxButtons.OKCancel, 
																			buttons);
						if (result == AlertBoxResult.Custom_1)
						{
							InstallDelegate installDelegate = new InstallDelegate(SystemAudioDevice.HandleInstall);
							InstallExtrasWindow installWindow = new InstallExtrasWindow(SystemAudioDevice.IsInstalled(), installDelegate);
							installWindow.ShowDialog();
						}
					}));

					// bail if they decided not to install the device
					if (SystemAudioDevice.IsInstalled())
					{
						newSource = (AudioSource)selection.Tag;
					}
				}
				else
				{
					newSource = (AudioSource)selection.Tag;
				}
			}
			else if (selection.Tag is AudioSource)
			{
				// they selected a source, grab it
				newSource = (AudioSource)selection.Tag;
			}
			else
			{
				// they selected "Other Application..." have them load an executable
				OpenFileDialog dialog = new OpenFileDialog();
				dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
				dialog.Filter = "Executable Files (*.exe;*.com)|*.exe;*.com";
				bool? loaded = dialog.ShowDialog();

				if (loaded == true)
				{
					// create a new audio source and give it to everyone
					newSource = new ApplicationAudioSource(dialog.FileName);
				}
			}

			// close up
			selectionButton.IsChecked = false;

			// let our caller know
			if (SourceChanged != null)
			{
				// The event fires even when nothing changed, carrying the previous source or null;
				// listeners should not treat it as a change.
				SourceChanged(this, new SourceSelectionEventArgs(newSource));
			}
		}

		private void PopulateSourceList()
		{
			_sourceList.Items.Clear();

			// Call Initialize before the first opening; otherwise _appSettings is null here.
			if (_appSettings.Interface_Show_Applications)
			{
				PopulateApplications();
			}

			if (_appSettings.Interface_Show_AudioDevices)
			{
				PopulateDevices();
			}

			// The system audio entry is offered on every OS version except MavericksOrLater.
			if (LocalSystem.LocalOSVersion() != LocalSystem.OSVersion.MavericksOrLater)
			{
				PopulateSystemAudio();
			}
		}

		private void PopulateApplications()
		{
			List<ApplicationAudioSource> recents = new List<ApplicationAudioSource>();

			// see what sources we've got in our recent list
			if (_recentSourcesDelegate != null)
			{
				recents = _recentSourcesDelegate();
				// Reverse changes the delegate's list in place, so the delegate should hand back a
				// list it doesn't mind being reordered; the menu shows it newest-first when it is
				// stored oldest-first.
				recents.Reverse();

				// list out any recent sources
				if (recents.Count > 0)
				{
					MenuItem recentsHeader = new MenuItem();
					recentsHeader.Header = "Recent Sources";
					recentsHeader.IsEnabled = false;
					recentsHeader.FontWeight = FontWeights.Bold;

					lock (_sourceList)
					{
						// recent list header
						_sourceList.Items.Add(recentsHeader);

						foreach (ApplicationAudioSource audioSource in recents)
						{
							MenuItem source = new MenuItem();
							source.Icon = ImageFromIcon(audioSource.SourceIcon);
							source.Header = audioSource.FriendlyName;
							source.Tag = audioSource;
							source.ToolTip = audioSource.LongName;

							// recent source entry
							_sourceList.Items.Add(source);
						}
					}
				}
			}

			// get the list of currently running applications
			List<ApplicationAudioSource> running = ApplicationAudioSource.RunningSources();

			// there's probably sources in the list now
			if (_sourceList.Items.Count > 0)
			{
				_sourceList.Items.Add(new Separator());
			}

			// create a new list of the sources that aren't in our recents
			running = running.Except(recents, new ApplicationAudioSourceComparer()).ToList();

			// list out running applications
			if (running.Count > 0)
			{
				MenuItem runningHeader = new MenuItem();
				runningHeader.Header = "Running Sources";
				runningHeader.IsEnabled = false;
				runningHeader.FontWeight = FontWeights.Bold;

				lock (_sourceList)
				{
					// running list header
					_sourceList.Items.Add(runningHeader);

					foreach (ApplicationAudioSource audioSource in running)
					{
						MenuItem source = new MenuItem();
						source.Icon = ImageFromIcon(audioSource.SourceIcon);
						source.Header = audioSource.FriendlyName;
						source.Tag = audioSource;
						source.ToolTip = audioSource.LongName;

						// running source entry
						_sourceList.Items.Add(source);
					}
				}
			}

			// add the option to load an exe
			MenuItem otherExe = new MenuItem();
			otherExe.Header = "Other Application...";
			// A null Tag is what OnSourceSelected uses to recognise this entry and open the file
			// dialog.
			otherExe.Tag = null;
			_sourceList.Items.Add(otherExe);
		}

		private void PopulateDevices()
		{
			if (_sourceList.Items.Count > 0)
			{
				_sourceList.Items.Add(new Separator());
			}

			// enumerate our audio devices
			List<DeviceAudioSource> devices = DeviceAudioSource.AvailableCaptureDevices();

			// When no devices are found the separator above is still left in place.
			if (devices.Count == 0)
			{
				return;
			}

			// make a header for the list
			MenuItem header = new MenuItem();
			header.Header = "Audio Devices";
			header.IsEnabled = false;
			header.FontWeight = FontWeights.Bold;

			lock (_sourceList)
			{
				// device list header
				_sourceList.Items.Add(header);

				// create a menu entry for each device
				foreach (DeviceAudioSource device in devices)
				{
					// don't add any of the driver devices, unless running on Mavericks or later
					if (LocalSystem.LocalOSVersion() == LocalSystem.OSVersion.MavericksOrLater || (!device.FriendlyName.Contains("VB-Audio Virtual Cable") &&
						!device.FriendlyName.Contains("Primary Sound Capture Driver")))
					{
						// also don't include the System Audio Driver; create one ourselves down below
						if (!device.FriendlyName.Contains("System Audio Driver"))
						{
							MenuItem entry = new MenuItem();
							entry.Icon = ImageFromIcon(device.SourceIcon);
							entry.Header = device.FriendlyName;
							entry.Tag = device;
							entry.ToolTip = device.LongName;

							// device entry
							_sourceList.Items.Add(entry);
						}
					}
				}
			}
		}

		private void PopulateSystemAudio()
		{
			if (_sourceList.Items.Count > 0)
			{
				_sourceList.Items.Add(new Separator());
			}

			MenuItem systemAudioHeader = new MenuItem();
			systemAudioHeader.Header = "System Audio";
			systemAudioHeader.IsEnabled = false;
			systemAudioHeader.FontWeight = FontWeights.Bold;

			DeviceInformation info = new DeviceInformation();

			// A fresh SystemAudioDevice is built on every opening, whether or not the driver is
			// installed.
			SystemAudioDevice systemDevice = new SystemAudioDevice(info);
			lock (_sourceList)
			{
				// item entry
				_sourceList.Items.Add(systemAudioHeader);

				// audio device entry
				MenuItem deviceEntry = new MenuItem();
				deviceEntry.Icon = ImageFromIcon(systemDevice.SourceIcon);
				deviceEntry.Header = systemDevice.FriendlyName;
				deviceEntry.Tag = systemDevice;
				deviceEntry.ToolTip = systemDevice.LongName;
				_sourceList.Items.Add(deviceEntry);
			}
		}

		private Image ImageFromIcon(System.Drawing.Icon icon)
		{
			// A missing icon gives a menu entry with no icon instead of failing.
			if (icon == null)
			{
				return null;
			}
			else
			{
				// convert the icon into a format that WPF can use
				Image sourceImage = new Image();
				sourceImage.Source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, new Int32Rect(0, 0, icon.Width, icon.Height), BitmapSizeOptions.FromEmptyOptions());
				return sourceImage;
			}
		}

		private Image ImageFromBitmap(System.Drawing.Bitmap bitmap)
		{
			if (bitmap == null)
			{
				return null;
			}
			else
			{
				Image sourceImage = new Image();
				// GetHbitmap creates a GDI bitmap handle that this method never frees.
				sourceImage.Source = Imaging.CreateBitmapSourceFromHBitmap(bitmap.GetHbitmap(),
																		 IntPtr.Zero,
																		 new Int32Rect(0, 0, bitmap.Width, bitmap.Height),
																		 BitmapSizeOptions.FromEmptyOptions());
				return sourceImage;
			}
		}

		private void selectionButton_Drop(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				try
				{
					String[] dropFiles = (String[])e.Data.GetData(DataFormats.FileDrop, true);
					// Only the first dropped file is used; any others are ignored.
					if (dropFiles == null || dropFiles.Length == 0)
						return;

					String dropFile = dropFiles[0];

					// Links are not valid executables for audio sources
					if (dropFile.EndsWith(".lnk"))
						return;

					ApplicationAudioSource newSource = new ApplicationAudioSource(dropFile);

					if (SourceChanged != null)
					{
						SourceChanged(this, new SourceSelectionEventArgs(newSource));
					}
				}
				catch (Exception ex)
				{
                    // Errors during the drop are logged and dropped so they do not escape into the
                    // drag-and-drop handling.
                    Logger.SharedLogger.Write("Drop source failed: {0}", ex);
				}
			}
		}
	}
}
