using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace SymeZa.Neurotransmitter
{
	/// <summary>
	/// Base of the applications' Settings: every public property is kept as JSON in the file the
	/// settings were loaded from.
	/// </summary>
	public class UserSettings : INotifyPropertyChanged
	{
		// Collections in the file replace the defaults instead of being added to them.
		static readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings {
			ObjectCreationHandling = ObjectCreationHandling.Replace,
			Formatting = Formatting.Indented,
		};

		string _path;
		Dictionary<string, bool> _Log_Settings = new Dictionary<string, bool>();
		bool _Remember_Log_Settings;
		string _Registration_Name = "";
		string _Registration_Key = "";

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// A missing file gives the defaults; Save writes to the same path either way.
		/// </summary>
		public static T LoadFromFile<T>(string path) where T : UserSettings, new()
		{
			T settings = new T();
			if (File.Exists(path))
			{
				JsonConvert.PopulateObject(File.ReadAllText(path), settings, _jsonSettings);
			}
			settings._path = path;
			return settings;
		}

		public void Save()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
			File.WriteAllText(_path, JsonConvert.SerializeObject(this, _jsonSettings));
		}

		/// <summary>
		/// Puts every property back to its default and saves that.
		/// </summary>
		public void Reset()
		{
			object defaults = Activator.CreateInstance(GetType());
			JsonConvert.PopulateObject(JsonConvert.SerializeObject(defaults, _jsonSettings), this, _jsonSettings);
			Save();
		}

		protected void OnPropertyChanged(string name)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}

		protected void SetProperty<T>(ref T field, T value, [CallerMemberName] string name = null)
		{
			if (EqualityComparer<T>.Default.Equals(field, value))
			{
				return;
			}
			field = value;
			OnPropertyChanged(name);
		}

		/// <summary>
		/// Log switches by log name.
		/// </summary>
		public Dictionary<string, bool> Log_Settings
		{
			get { return _Log_Settings; }
			set { SetProperty(ref _Log_Settings, value); }
		}

		public bool Remember_Log_Settings
		{
			get { return _Remember_Log_Settings; }
			set { SetProperty(ref _Remember_Log_Settings, value); }
		}

		public string Registration_Name
		{
			get { return _Registration_Name; }
			set { SetProperty(ref _Registration_Name, value); }
		}

		public string Registration_Key
		{
			get { return _Registration_Key; }
			set { SetProperty(ref _Registration_Key, value); }
		}
	}
}
