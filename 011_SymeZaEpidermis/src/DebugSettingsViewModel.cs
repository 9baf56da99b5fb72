using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using System.ComponentModel;
using System.Runtime.CompilerServices;

using System.IO;

using System.Windows.Input;

using SymeZa.Neurotransmitter;


namespace SymeZa.Epidermis
{
	/// <summary>
	/// Rows are built once, in the constructor; later changes to Log_Settings add or remove none.
	/// </summary>
	internal class DebugSettingsViewModel : INotifyPropertyChanged
	{
		private Action<string, string, Action> _resetConfirmation;
		private string _appTitle;
		public UserSettings Settings { get; private set; }
		public ObservableCollection<LogRuleViewModel> LogRules { get; private set; }
		public ObservableCollection<HiddenPrefViewModel> HiddenPrefs { get; private set; }
		public ICommand FactoryResetCommand { get; private set; }
	
	
		/// <summary>
		/// A null resetConfirmation makes the reset command do nothing. Each hiddenPrefs key names
		/// a bool property on UserSettings; its value is the display label.
		/// </summary>
		internal DebugSettingsViewModel(UserSettings appSettings, Action<string, string, Action> resetConfirmation, Dictionary<string, string> hiddenPrefs, string appTitle)
		{
			Settings = appSettings;
			LogRules = new ObservableCollection<LogRuleViewModel>();
			HiddenPrefs = new ObservableCollection<HiddenPrefViewModel>();
			
			_appTitle = appTitle;
			_resetConfirmation = resetConfirmation;
			
			FactoryResetCommand = new DelegateCommand(ExecuteFactoryResetCommand);
			
			BuildLogRules();
			BuildHiddenPrefs(hiddenPrefs);
		}


		private void ExecuteFactoryResetCommand(object context)
		{
			if(_resetConfirmation != null)
			{
				string factoryResetConfirmationTitle = "Factory Reset";
				string factoryResetConfirmationMessage = string.Format("Are you sure you want to reset all of your {0} application settings?", _appTitle);
			
				// The handler alone decides whether the reset runs.
				_resetConfirmation(factoryResetConfirmationTitle, factoryResetConfirmationMessage, ResetToFactorySettings);
			}
		}
	
	
		private void ResetToFactorySettings()
		{
			// Clear the Settings class
			try
			{
				// Failure is logged, not rethrown, so file deletion and the restart still happen.
				Settings.Reset();
			}
			catch (Exception e)
			{
				Logger.Write("Exception resetting prefs: {0}", e);
			}
			
			
			// Remove any lingering old config files.
			string localFolder			= Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			string companyLocalFolder	= Path.Combine(localFolder, "SymeZa");
			
			if(Directory.Exists(companyLocalFolder))
			{
				// Searches all subfolders; one failed delete is logged and the rest still go.
				string[] configFiles = Directory.GetFiles(companyLocalFolder, "user.config", SearchOption.AllDirectories);
				
				foreach(string configFile in configFiles)
				{
					try
					{
						File.Delete(configFile);
					}
					catch (Exception e)
					{
						Logger.Write("Exception deleting old config file: {0}", e);
					}
				}
			}
			
			
			// Restart the app
			Restart.RestartApp();
			// Exits as soon as Restart.RestartApp returns, so all cleanup must come before it.
			Environment.Exit(0);
		}


		private void BuildLogRules()
		{
			LogRules.Clear();
			
			foreach(KeyValuePair<string, bool> logPair in Settings.Log_Settings)
			{
				var logRule = new LogRuleViewModel(logPair.Key, Settings);
				LogRules.Add(logRule);
			}
		}
		
		
		private void BuildHiddenPrefs(IDictionary<string, string> prefs)
		{
			HiddenPrefs.Clear();
			
			foreach(KeyValuePair<string, string> pref in prefs)
			{
				var vm = new HiddenPrefViewModel(Settings, pref.Value, pref.Key);
				HiddenPrefs.Add(vm);
			}
		}

	
	
		public event PropertyChangedEventHandler PropertyChanged;
	
		public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
