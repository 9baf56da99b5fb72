/*
 * Keeps on/off flags for named debug logs in one shared instance and stores them as values under a
 * per-application key in the current user's registry. The key and the log file name come from the
 * entry assembly's title, or from its name when the title is missing or empty. The first read of
 * SharedLogSettings creates the instance and loads the stored flags. Save writes every flag along
 * with a RememberLogLevels value, and Quit removes the key when levels are not remembered. Every
 * write to the dictionary happens under a lock on it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Win32;

namespace SymeZa
{
	public class LogSettings
	{
		Dictionary<string, bool> _debugLogs;
		bool _shouldRememberLevels;

		string _logSettingsKey;
		string _logFileName;
		string _defaultLogName;

		static LogSettings _sharedLogSettings;
		
		protected LogSettings()
		{
			_debugLogs = new Dictionary<string, bool>();
			_shouldRememberLevels = false;

			var title = GetMainAssemblyTitle();
			// For a title of Foo, the key is SOFTWARE\SymeZa\Foo\DebugSettings and the file is
			// Foo_Debug.log.
			_logSettingsKey = String.Format(@"SOFTWARE\SymeZa\{0}\DebugSettings", title);
			_logFileName = String.Format(@"{0}_Debug.log", title);
        }

        public void LoadSettingsFromApp(string appName)
        {
            _logSettingsKey = String.Format(@"SOFTWARE\SymeZa\{0}\DebugSettings", appName);
            _sharedLogSettings.Load();
        }
		
		public static LogSettings SharedLogSettings
		{
			get
			{
				// The instance is created and loaded only on first access, and later reads return
				// that same instance.
				if (_sharedLogSettings == null)
				{
					_sharedLogSettings = new LogSettings();
					_sharedLogSettings.Load();
				}
				
				return _sharedLogSettings;
			}
		}
		
		public String DefaultLogName
		{
			get
			{
				return _defaultLogName;
			}
			set
			{
				lock (_debugLogs)
				{
					_defaultLogName = value;
					
					// A new default log starts enabled, but an existing entry, even one set to
					// false, is left as it is.
					if (!_debugLogs.ContainsKey(_defaultLogName))
					{
						_debugLogs[_defaultLogName] = true;
					}
				}
			}
		}
		
		public Dictionary<string, bool> DebugLogs
		{
			get
			{
				return _debugLogs;
			}
		}
		
		public bool IsEnabled
		{
			get
			{
				// An empty dictionary or one with every flag false reports false.
				return _debugLogs.ContainsValue(true);
			}
		}
		
		public String LogFileName
		{
			get
			{
				return _logFileName;
			}
		}
		
		public bool IsActive(String logName)
		{
			if (_debugLogs.ContainsKey(logName))
			{
				return _debugLogs[logName];
			}
			else
			{
				// A name with no entry takes the default log's flag; for example, with a default
				// of Main set true, IsActive of Net is true until Net gets its own entry.
				return (_defaultLogName != null && _debugLogs.ContainsKey(_defaultLogName) && _debugLogs[_defaultLogName]);
			}
		}
		
		public void SetLogActive(String logName, bool active)
		{
			lock (_debugLogs)
			{
				_debugLogs[logName] = active;
			}
		}
		
		public void DisableAllLogs()
		{
			lock (_debugLogs)
			{
				_debugLogs.Clear();
			}
			
			// Create then delete the registry key for this app.
			Registry.CurrentUser.CreateSubKey(_logSettingsKey);
			Registry.CurrentUser.DeleteSubKeyTree(_logSettingsKey, false);
		}
		
		public void ConfigureLogs(List<String> logNames)
		{
			lock (_debugLogs)
			{
				foreach (var logName in logNames)
				{
					if (!_debugLogs.ContainsKey(logName))
					{
						// New names are added as disabled, and flags that already exist stay
						// unchanged.
						_debugLogs[logName] = false;
					}
				}
			}
		}
		
		public bool ShouldRememberLevels
		{
			get
			{
				return _shouldRememberLevels;
			}
			set
			{
				_shouldRememberLevels = value;
			}
		}
		
		public void Load()
		{
			var settingsKey = Registry.CurrentUser.OpenSubKey(_logSettingsKey);
			if (settingsKey == null)
			{
				return;
			}

			using (settingsKey)
			{
				try
				{
					// A missing or non-integer value makes the cast throw, so remembering is
					// turned off.
					_shouldRememberLevels = ((int)settingsKey.GetValue("RememberLogLevels") != 0);
				}
				catch {
					_shouldRememberLevels = false;
				}

				lock (_debugLogs)
				{
					_debugLogs.Clear();

					if (!_shouldRememberLevels)
					{
						foreach (var logName in _debugLogs.Keys.ToList())
						{
							_debugLogs[logName] = false;
						}
					}
					else
					{
						// Every value except the RememberLogLevels marker becomes a flag: a
						// positive integer means on, while zero, a negative number or a
						// non-integer means off.
						string[] valueNames = settingsKey.GetValueNames();
						
						foreach (var logName in valueNames) {
							if (logName.Equals("RememberLogLevels"))
							{
								continue;
							}
							
							try
							{
								int active = (int)settingsKey.GetValue(logName);
								_debugLogs[logName] = (active > 0);
							}
							catch {
								_debugLogs[logName] = false;
							}
						}
					}
				}
			}
		}
		
		public void Quit()
		{
			if (!_shouldRememberLevels)
			{
				try
				{
					// Passing false means a missing key raises no error.
					Registry.CurrentUser.DeleteSubKey(_logSettingsKey, false);
				}
				catch (Exception e)
				{
					Console.WriteLine("Couldn't clear log settings from registry: {0}", e);
				}
			}
		}
		
		public void Save()
		{
			try
			{
				// The key is cleared first so that names no longer in the dictionary do not stay
				// stored.
				Registry.CurrentUser.DeleteSubKey(_logSettingsKey, false);
				
				var settingsKey = Registry.CurrentUser.CreateSubKey(_logSettingsKey);
				if (settingsKey == null)
				{
					return;
				}

				using (settingsKey)
				{
					foreach (var logName in _debugLogs.Keys)
					{
						try
						{
							// A flag is stored as the integer 1 or 0, which Load reads back
							// through its int cast.
							var log = (_debugLogs[logName]) ? 1 : 0;
							settingsKey.SetValue(logName, log);
						}
						catch {}
					}
					
					settingsKey.SetValue("RememberLogLevels", (_shouldRememberLevels) ? 1 : 0);
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("Couldn't modify log registry: {0}", e);
			}
		}
		
		private String GetMainAssemblyTitle()
		{
			var attributes = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);	
			if (attributes.Length > 0)
			{
				var titleAttribute = (AssemblyTitleAttribute)attributes[0];
				// An empty title falls back to the assembly's simple name.
				if (titleAttribute.Title != "")
				{
					return titleAttribute.Title;
				}
			}
			
			return Assembly.GetEntryAssembly().GetName().Name;
		}
	}
}
