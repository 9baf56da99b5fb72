using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

using SymeZa.Neurotransmitter;


namespace SymeZa.Epidermis
{
	internal class HiddenPrefViewModel : INotifyPropertyChanged
	{
		private UserSettings _appSettings;
		private string _propertyName;
		
		public string DisplayName { get; private set; }
		
		
		/// <summary>
		/// _propertyName must name a public bool property on the settings' runtime type; a missing
		/// name throws NullReferenceException and a non-bool InvalidCastException.
		/// </summary>
		public bool IsActive
		{
			get
			{
				var type = _appSettings.GetType();
				PropertyInfo prop = type.GetProperty(_propertyName);
				bool result = (bool)prop.GetValue(_appSettings);
				return result;
			}

			set
			{
				var type = _appSettings.GetType();
				PropertyInfo prop = type.GetProperty(_propertyName);
				prop.SetValue(_appSettings, value);
				NotifyPropertyChanged("IsActive");
			}
		}
	
	
		internal HiddenPrefViewModel(UserSettings appSettings, string displayName, string propertyName)
		{
			_appSettings = appSettings;
			// Lets bindings refresh when the same property changes through another path.
			_appSettings.PropertyChanged += SettingsChanged;

			DisplayName	= displayName;
			_propertyName = propertyName;
		}


		private void SettingsChanged(object sender, PropertyChangedEventArgs e)
		{
			if(e.PropertyName == _propertyName)
				NotifyPropertyChanged("IsActive");
		}
	
	
		public event PropertyChangedEventHandler PropertyChanged;
	
		public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
