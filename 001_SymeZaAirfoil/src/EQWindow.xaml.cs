using SymeZa.Airfoil.Effects;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SymeZa.Airfoil {

	/// <summary>
	/// Interaction logic for EQWindow.xaml
	/// </summary>
	internal partial class EQWindow : Epidermis.SingletonWindow {

		#region Properties

		private AudioEffectsPatch _patch;
		private List<Slider> _eqSliders;
		private bool _updatingSliders;
		private Settings _appSettings;

		private double GainValue {
			get {
				return _patch.GainEffect[0];
			}
			set {
				_patch.GainEffect[0] = (float)value;
				UpdateGainLabel();
			}
		}

		private double BalanceValue {
			get {
				return _patch.BalanceEffect[0];
			}
			set {
				_patch.BalanceEffect[0] = (float)value;
			}
		}

		#endregion

		#region Class implementation

		// Constructor
		internal EQWindow(AudioEffectsPatch patch, Settings appSettings) {

			_appSettings = appSettings;
			this.InitializeComponent();

			_patch = patch;
			_eqSliders = new List<Slider>();
			_eqSliders.Add(sliderEQ0);
			_eqSliders.Add(sliderEQ1);
			_eqSliders.Add(sliderEQ2);
			_eqSliders.Add(sliderEQ3);
			_eqSliders.Add(sliderEQ4);
			_eqSliders.Add(sliderEQ5);
			_eqSliders.Add(sliderEQ6);
			_eqSliders.Add(sliderEQ7);
			_eqSliders.Add(sliderEQ8);
			_eqSliders.Add(sliderEQ9);

			// Fill list of preset names from combination of predefined names and user defined names.
			// Insert horizontal line after the last non-custom preset.
			foreach (string presetName in _patch.PresetNames) {
				this.cmbPresets.Items.Add(presetName);
				// These names must match the strings assigned in sliderEQ_ValueChanged exactly, or
				// the separator and the automatic preset selection fall out of step.
				if (presetName.Equals("Custom") || presetName.Equals("Flat (Off)")) {
					this.cmbPresets.Items.Add(new Separator());
				}
			}

			// Select saved preset.
			this.cmbPresets.SelectedItem = _patch.Preset;
			this.sliderGain.Value = GainValue;
			this.sliderBalance.Value = BalanceValue;

			UpdateGainLabel();
			SetSlidersFromEffects();
		}

		private void UpdateGainLabel() {
			// Gain is an offset from unity in -1..1, so 0 shows "100 %", 0.5 shows "150 %" and -1
			// shows "0 %".
			this.lblGainPercent.Content = String.Format("{0:P0}", GainValue + 1.0);

			// Red marks a boost above unity.
			if (GainValue > 0.0) {
				this.lblGainPercent.Foreground = Brushes.Red;
			} else {
				this.lblGainPercent.Foreground = Brushes.Black;
			}
		}

		private void sliderBalance_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
			BalanceValue = e.NewValue;
		}

		private void sliderGain_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
			GainValue = e.NewValue;
		}

		// Called when user adjusts one of the EQ sliders.
		private void sliderEQ_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
			// Slider ValueChanged can fire during InitializeComponent, before _patch is assigned
			// in the constructor.
			if (_patch == null) {
				return;
			}

			// Turn slider's "Tag" into a usable band number.
			// We do this because setting this on the slider itself causes design time issues with unrecognized attributes.
			int bandNum = -1;
			try {
				// Tag holds the band index as a string, "0" to "9", set in the XAML.
				bandNum = int.Parse((string)(((Slider)e.OriginalSource).Tag));
			} catch {
				return;
			}

			if ((bandNum < 0) || (bandNum > 9)) {
				return;
			}

			float volumeChange = (float)(((Slider)e.OriginalSource).Value);
			_patch.SetEQSetting(bandNum, volumeChange);

			// If the user fiddles with the sliders, immediately switch to the proper custom preset.
			// In the unlikely event the user actually nails one of the user defined custom presets, we don't change it exactly to spec. 
			// Checking would too cumbersome and we really don't need all this special case code.
			if (!_updatingSliders) {
				if (_patch.IsEQZero) {
					_patch.Preset = "Flat (Off)";
					// Setting SelectedItem raises cmbPresets_SelectionChanged, which reloads the
					// sliders from the patch with _updatingSliders set, so this handler does not
					// recurse into the preset switch.
					this.cmbPresets.SelectedItem = "Flat (Off)";
				} else {
					_patch.Preset = "Custom";
					this.cmbPresets.SelectedItem = "Custom";
				}
			}
		}

		// Called when user chooses a new preset from the popup.
		private void cmbPresets_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			_patch.Preset = (string)cmbPresets.SelectedItem;
			SetSlidersFromEffects();
		}

		// Move the sliders to match the current effect state.
		private void SetSlidersFromEffects() {
			// While the sliders are moved from code, this flag stops sliderEQ_ValueChanged from
			// switching the preset. Without it, loading a named preset would immediately replace
			// it with "Custom" or "Flat (Off)".
			_updatingSliders = true;
			// Band indices 0 to 9 match the order of _eqSliders and the slider Tags.
			for (int iIndex = 0; iIndex < 10; iIndex++) {
				float volumeChange = _patch.EQSetting(iIndex);
				_eqSliders[iIndex].Value = volumeChange;
			}
			_updatingSliders = false;
		}

		#endregion

		#region WPF stuff

		private void Window_Closing(object sender, CancelEventArgs e) {
			// Only the position is stored, because the window sizes to its content and cannot be
			// resized.
			_appSettings.Effects_Position_Left = this.Left;
			_appSettings.Effects_Position_Top = this.Top;
			_appSettings.Save();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e) {
		}

		private void lblGainPercent_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
			// Assigning GainValue directly refreshes the label even when the slider already sits
			// at 0 and raises no ValueChanged.
			GainValue = 0.0;
			this.sliderGain.Value = 0.0;
		}

		private void labelBalanceCenter_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
			BalanceValue = 0.0;
			this.sliderBalance.Value = 0.0;
		}
		private void sliderLabel0_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
			// 0.5 is the middle of the 0..1 band range. The resulting ValueChanged writes the band
			// to the patch and may switch the preset to "Custom" or "Flat (Off)".
			this.sliderEQ0.Value = 0.5;
		}
		private void sliderLabel1_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
			this.sliderEQ1.Value = 0.5;
		}
		private void sliderLabel2_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
			this.sliderEQ2.Value = 0.5;
		}
		private void sliderLabel3_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
			this.sliderEQ3.Value = 0.5;
		}
		private void sliderLabel4_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
			this.sliderEQ4.Value = 0.5;
		}
		private void sliderLabel5_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
			this.sliderEQ5.Value = 0.5;
		}
		private void sliderLabel6_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
			this.sliderEQ6.Value = 0.5;
		}
		private void sliderLabel7_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
			this.sliderEQ7.Value = 0.5;
		}
		private void sliderLabel8_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
			this.sliderEQ8.Value = 0.5;
		}
		private void sliderLabel9_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
			this.sliderEQ9.Value = 0.5;
		}
		#endregion
	}
}
