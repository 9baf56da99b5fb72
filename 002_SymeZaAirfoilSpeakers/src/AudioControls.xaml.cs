/*
 * Code-behind for a user control that gets its view model and VU meter data from one
 * AudioController and swaps the mute button's images whenever the view model's IsMuted changes.
 * Initialize must run after construction, because until then the control has no DataContext and no
 * meter data source.
 */
using System;
using System.Windows.Controls;
using SymeZa.Epidermis;
using System.ComponentModel;
using System.Windows;

namespace SymeZa.AirfoilSpeakers
{
	/// <summary>
	/// Interaction logic for AudioControls.xaml
	/// </summary>
	public partial class AudioControls : UserControl
	{
		public AudioControls()
		{
			InitializeComponent();
		}
		/// <summary>
		/// DataContext is set before the final OnMuteChanged call because that method casts
		/// DataContext to read IsMuted. The call sets the starting images, which are the unmuted
		/// ones because IsMuted starts false.
		/// </summary>
		internal void Initialize(AudioController audioController) {
			AudioControlsViewModel viewModel = new AudioControlsViewModel(audioController);
			this.DataContext = viewModel;
			viewModel.PropertyChanged += OnPropertyChanged;
			this.vuMeter.DataProvider = audioController;
			OnMuteChanged();
		}
		
		void OnPropertyChanged (object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "IsMuted") {
				OnMuteChanged();
			}
		}
		
		
		void OnMuteChanged() {
			// Dispatcher.Invoke runs the image swap on the button's own thread and waits for it to
			// finish, so PropertyChanged can be raised from any thread.
			this.btnMute.Dispatcher.Invoke(new Action(()=> {
			                                          	// Only the pressed state gets its own image; the
			                                          	// hover and disabled states reuse the normal image
			                                          	// of the same set.
			                                          	if (((AudioControlsViewModel)this.DataContext).IsMuted) {
			                                          		// UnMute
			                                          		this.btnMute.SetValue(ImageButtonExtensions.NormalImageSourceProperty, FindResource("VolumeMute"));
			                                          		this.btnMute.SetValue(ImageButtonExtensions.PressedImageSourceProperty, FindResource("VolumeMutePressed"));
			                                          		this.btnMute.SetValue(ImageButtonExtensions.HoverImageSourceProperty, FindResource("VolumeMute"));
			                                          		this.btnMute.SetValue(ImageButtonExtensions.DisabledImageSourceProperty, FindResource("VolumeMute"));
			                                          	} else {
			                                          		// Mute
			                                          		this.btnMute.SetValue(ImageButtonExtensions.NormalImageSourceProperty, FindResource("VolumeUnMute"));
			                                          		this.btnMute.SetValue(ImageButtonExtensions.PressedImageSourceProperty, FindResource("VolumeUnMutePressed"));
			                                          		this.btnMute.SetValue(ImageButtonExtensions.HoverImageSourceProperty, FindResource("VolumeUnMute"));
			                                          		this.btnMute.SetValue(ImageButtonExtensions.DisabledImageSourceProperty, FindResource("VolumeUnMute"));
			                                          	}
			                                          }));
		}
	}
}
