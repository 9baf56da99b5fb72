/*
 * Two view models share the Settings object to manage equalizer presets. PresetDeleteViewModel
 * lists the stored custom presets, leaving out Manual, and removes the chosen one from
 * Settings.CustomPresets, saving straight away. EffectsWindowViewModel backs the effects window.
 * It builds the preset combo-box rows, sends two action rows to the save and delete flows through
 * callbacks from its creator, and applies the other choices to the AudioChain. It listens to the
 * settings, the chain and the chain's effects. Hand-made band changes become the Manual preset,
 * and any CustomPresets change drops its cached row list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace SymeZa.Airfoil
{
    class PresetDeleteViewModel : INotifyPropertyChanged
    {
        Epidermis.DelegateCommand _deletePresetCommand = null;

        Settings _appSettings = null;

        string _selectedPreset;

        public Epidermis.DelegateCommand DeletePresetCommand
        {
            get { return _deletePresetCommand; }
            set { _deletePresetCommand = value; }
        }

        /// <summary>
        /// The list is rebuilt from the custom preset keys on every read, so raising Presets after
        /// a deletion is enough to refresh it. Manual is never offered for deletion, and the rest
        /// is sorted: for example, keys Rock, Manual, Jazz give Jazz, Rock.
        /// </summary>
        public List<string> Presets
        {
            get
            {
                List<string> theList = _appSettings.CustomPresets.Keys.ToList();
                if(theList.Contains("Manual"))
                {
                    theList.Remove("Manual");
                }
                theList.Sort();

                return theList;
            }
        }

        public string SelectedPreset
        {
            get { return _selectedPreset; }
            set
            {
                _selectedPreset = value;
                NotifyPropertyChanged();
            }
        }

        internal PresetDeleteViewModel(Settings appSettings)
        {
            _appSettings = appSettings;
            this.DeletePresetCommand = new Epidermis.DelegateCommand(DeletePresetCommandExecuted, DeletePresetCommandCanExecute);
        }

        /// <summary>
        /// The preset is removed and the settings are saved only if the preset is still stored.
        /// Presets is raised either way, so the bound list reads the getter again.
        /// </summary>
        void DeletePresetCommandExecuted(Object context)
        {
            if(_appSettings.CustomPresets.ContainsKey(_selectedPreset))
            {
                _appSettings.CustomPresets.Remove(_selectedPreset);
                _appSettings.Save();
            }
            NotifyPropertyChanged("Presets");
        }

        /// <summary>
        /// The command can run only after a preset has been picked.
        /// </summary>
        bool DeletePresetCommandCanExecute(Object context)
        {
            return _selectedPreset != null;
        }

        #region INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this with no
        /// argument.
        /// </summary>
        public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }


    /// <summary>
    /// Presets mixes ComboBoxItem and Separator objects, so the combo box shows action rows,
    /// disabled headings and separators. The selection value reaches the SelectedPreset setter,
    /// which decides what to do with it.
    /// </summary>
    class EffectsWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the cached combo-box rows. A null value means the next read of Presets rebuilds
        /// them, and the save, delete and settings-change paths reset it to null.
        /// </summary>
        List<object> _cachedPresets = null;

        Settings _appSettings = null;

        /// <summary>
        /// The two action rows are shown with these texts, and the SelectedPreset setter compares
        /// its incoming value against these same constants to tell an action from a preset name.
        /// </summary>
        const string kSavePresetString = "Save Preset As...";
        const string kDeletePresetString = "Delete Custom Preset...";

        /// <summary>
        /// Both callbacks may be null and are checked before use. The first runs when the delete
        /// row is chosen. The second is asked before an existing name is overwritten, and returning
        /// false cancels the save.
        /// </summary>
        Action _showDeleteCallback = null;
        Func<bool> _saveDuplicateCallback = null;

        public AudioChain TheAudioChain { get; private set; }

        public Epidermis.DelegateCommand CenterVolumeCommand { get; private set; }

        public Epidermis.DelegateCommand CenterBalanceCommand { get; private set; }

        /// <summary>
        /// The colour is red when Gain is above zero, the centred value, and black at zero or
        /// below.
        /// </summary>
        public SolidColorBrush VolumeColor
        {
            get
            {
                if (TheAudioChain.Gain > 0f)
                {
                    return Epidermis.BrushExtensions.SolidColorFromHex("#FF0000");
                }

                return Epidermis.BrushExtensions.SolidColorFromHex("#000000");
            }
        }

        /// <summary>
        /// Gain is an offset from unity, so 1 is added before formatting as a whole percent. Gain 0
        /// shows as 100%, -0.5 as 50% and 0.25 as 125%, with spacing set by the current culture.
        /// </summary>
        public string VolumeLabel
        {
            get
            {
                return String.Format("{0:P0}", TheAudioChain.Gain + 1.0f);
            }
        }

        public EffectsWindowViewModel(AudioChain audioChain, Settings appSettings, Action showDeleteCallback, Func<bool> saveDuplicateCallback)
        {
            this.TheAudioChain = audioChain;
            _appSettings = appSettings;
            _appSettings.PropertyChanged += OnSettingsChanged;
            _showDeleteCallback = showDeleteCallback;
            _saveDuplicateCallback = saveDuplicateCallback;

            CenterVolumeCommand = new Epidermis.DelegateCommand(_ =>
            {
                TheAudioChain.Gain = 0;
            });

            CenterBalanceCommand = new Epidermis.DelegateCommand(_ =>
            {
                TheAudioChain.Balance = 0;
            });

            TheAudioChain.PropertyChanged += OnAudioChainChanged;
            TheAudioChain.Effects.PropertyChanged += OnEffectsChanged;
        }

        void OnEffectsChanged(Object sender, PropertyChangedEventArgs e)
        {
            // Only band level changes count, and only while no preset is being applied. Such a
            // change is stored as the Manual preset and saved, and SelectedPreset is raised so the
            // combo box shows Manual.
            if (e.PropertyName.StartsWith("Band") && !TheAudioChain.Effects.ChangingPreset)
            {
                _appSettings.EQ_Preset_Name = "Manual";
                _appSettings.CustomPresets["Manual"] = TheAudioChain.Effects.Levels;
                _appSettings.Save();
                NotifyPropertyChanged("SelectedPreset");
            }
        }

        void OnSettingsChanged(Object sender, PropertyChangedEventArgs e)
        {
            // A change to the preset collection clears the cache. Presets is raised before
            // SelectedPreset so the combo box holds the new rows before it looks up the selection.
            if(e.PropertyName == "CustomPresets")
            {
                _cachedPresets = null;
                NotifyPropertyChanged("Presets");
                NotifyPropertyChanged("SelectedPreset");
            }
        }

        void OnAudioChainChanged(Object sender, PropertyChangedEventArgs e)
        {
            // Gain changes refresh both derived volume properties. A SelectedPreset change on the
            // chain is passed on, because the getter here reads the name from settings.
            if(e.PropertyName == "Gain")
            {
                NotifyPropertyChanged("VolumeColor");
                NotifyPropertyChanged("VolumeLabel");
            }
            else if(e.PropertyName == "SelectedPreset")
            {
                NotifyPropertyChanged("SelectedPreset");
            }
        }

        public List<object> Presets
        {
            get
            {
                // The same list instance is returned until something resets the cache, which keeps
                // the combo box's items stable between reads.
                if (_cachedPresets != null)
                {
                    return _cachedPresets;
                }
                // The rows come in this order: Save and Delete actions, a separator, Manual, a
                // separator, an optional custom section with its header and a closing separator,
                // then the built-in header and the built-in presets.
                _cachedPresets = new List<object>();

                // Build-in presets
                List<string> builtins = TheAudioChain.Effects.Presets;

                // The stored keys may include Manual, which has its own fixed row, so the loop
                // below skips it.
                List<string> customPresets = _appSettings.CustomPresets.Keys.ToList();
                customPresets.Sort();

                // Save Preset As...
                ComboBoxItem saveItem = new ComboBoxItem();
                saveItem.Content = kSavePresetString;
                saveItem.IsEnabled = true;
                _cachedPresets.Add(saveItem);

                ComboBoxItem deleteItem = new ComboBoxItem();
                deleteItem.Content = kDeletePresetString;
                deleteItem.IsEnabled = true;
                _cachedPresets.Add(deleteItem);

                // Separator
                Separator theSeparator = new Separator();
                theSeparator.IsEnabled = false;
                _cachedPresets.Add(theSeparator);

                // Manual item
                ComboBoxItem item = new ComboBoxItem();
                item.Content = "Manual";
                item.IsEnabled = true;
                _cachedPresets.Add(item);

                // Separator
                theSeparator = new Separator();
                theSeparator.IsEnabled = false;
                _cachedPresets.Add(theSeparator);

                // Check to see if we already have custom presets
                if(customPresets.Count > 1)
                {
                    // Custom header
                    ComboBoxItem customItem = new ComboBoxItem();
                    // The custom section appears only with at least two keys. For example, Manual
                    // and Rock give a count of 2, so the disabled header and Rock are shown.
                    customItem.Content = "Custom Presets:";
                    customItem.IsEnabled = false;
                    _cachedPresets.Add(customItem);

                    // Custom presets
                    foreach (string theItem in customPresets)
                    {
                        if(theItem == "Manual")
                        {
                            continue;
                        }

                        ComboBoxItem newItem = new ComboBoxItem();
                        newItem.Content = theItem;
                        newItem.IsEnabled = true;
                        _cachedPresets.Add(newItem);
                    }

                    // Separator
                    theSeparator = new Separator();
                    theSeparator.IsEnabled = false;
                    _cachedPresets.Add(theSeparator);
                }

                // Build-in presets.
                ComboBoxItem builtinItem = new ComboBoxItem();
                builtinItem.Content = "Built-in Presets:";
                builtinItem.IsEnabled = false;
                _cachedPresets.Add(builtinItem);

                foreach (string theItem in builtins)
                {
                    // Manual already has its own row, and Custom is left out of the built-in list
                    // as well.
                    if (theItem == "Manual" || theItem == "Custom")
                    {
                        continue;
                    }

                    ComboBoxItem newItem = new ComboBoxItem();
                    newItem.Content = theItem;
                    newItem.IsEnabled = true;
                    _cachedPresets.Add(newItem);
                }

                return _cachedPresets;
            }
        }

        public string SelectedPreset
        {
            get
            {
                return _appSettings.EQ_Preset_Name;
            }
            set
            {
                // A null value is ignored with no notification, so the stored preset name stays as
                // it is.
                if(value == null)
                {
                    return;
                }

                // Action rows never become the stored name. The getter keeps returning
                // EQ_Preset_Name, so the change raised below moves the combo box back to a real
                // preset.
                if(value == kSavePresetString)
                {
                    // Save Preset as...
                    SavePreset();
                }
                else if(value == kDeletePresetString)
                {
                    // Delete a preset.
                    RemovePresets();
                }
                else
                {
                    // The name is stored in settings first, and the chain is then loaded from that
                    // stored name.
                    _appSettings.EQ_Preset_Name = value;
                    TheAudioChain.SetEQValues(_appSettings.EQ_Preset_Name);
                }
                NotifyPropertyChanged();
            }
        }

        void RefreshPresetOnMainThread()
        {
            // The assignment is queued at ContextIdle priority rather than run at once, so it
            // happens after work queued at higher priorities, such as the selection change in
            // progress. The setter then reapplies the stored preset and raises SelectedPreset.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                SelectedPreset = _appSettings.EQ_Preset_Name;
            }), System.Windows.Threading.DispatcherPriority.ContextIdle, null);
        }

        void RemovePresets()
        {
            // Present delete options.
            if (_showDeleteCallback != null)
            {
                _showDeleteCallback();
            }

            _cachedPresets = null;

            // The checks below read the preset set as it stands once the callback has returned.
            string preset = _appSettings.EQ_Preset_Name;

            // If the stored name is now neither a custom nor a built-in preset, as after deleting
            // the selected one, the current band levels are kept as Manual and selected. Otherwise
            // the existing name is reselected on the dispatcher.
            if(!_appSettings.CustomPresets.ContainsKey(preset) && !TheAudioChain.Effects.Presets.Contains(preset))
            {
                _appSettings.CustomPresets["Manual"] = TheAudioChain.Effects.Levels;
                _appSettings.EQ_Preset_Name = "Manual";
                _appSettings.Save();
                TheAudioChain.SetEQValues(_appSettings.EQ_Preset_Name);
            }
            else
            {
                RefreshPresetOnMainThread();
            }
            NotifyPropertyChanged("Presets");
            NotifyPropertyChanged("SelectedPreset");
        }

        void SavePreset()
        {
            string presetName = null;
            // A name is taken only when the Default button is clicked. Any other button leaves
            // presetName null, and nothing is saved.
            Epidermis.AlertBoxResult result = Epidermis.AlertBox.ShowModalPrompt("Save Preset", "Enter a name for your custom preset.", Epidermis.AlertBoxType.Question, false, "OK", "Cancel", null);
            if (result.ButtonClicked == Epidermis.AlertBoxButton.Default)
            {
                presetName = result.PromptText;
            }

            if(presetName != null)
            {
                // For an existing name the callback decides. False reselects the stored preset and
                // stops, while a null callback lets the overwrite go ahead.
                if(_appSettings.CustomPresets.ContainsKey(presetName))
                {
                    // Duplicate, check with the user.
                    if(_saveDuplicateCallback != null)
                    {
                        if(!_saveDuplicateCallback())
                        {
                            RefreshPresetOnMainThread();
                            return;
                        }
                    }

                    // Replace existing preset.
                    _appSettings.CustomPresets.Remove(presetName);
                }

                if(!_appSettings.CustomPresets.ContainsKey("Manual"))
                {
                    // Save the current state to Manual first, since we're switching to a preset now.
                    _appSettings.CustomPresets.Add("Manual", TheAudioChain.Effects.Levels);
                }
                // Assigning by key also replaces an entry already stored under this name.
                _appSettings.CustomPresets[presetName] = TheAudioChain.Effects.Levels;
                _cachedPresets = null;

                // The new preset becomes the selection, is saved with the settings and is applied
                // to the chain. Raising Presets before SelectedPreset lets the combo box find the
                // new row.
                _appSettings.EQ_Preset_Name = presetName;
                _appSettings.Save();
                TheAudioChain.SetEQValues(_appSettings.EQ_Preset_Name);
                NotifyPropertyChanged("Presets");
                NotifyPropertyChanged("SelectedPreset");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
