using System.ComponentModel;
using System.Runtime.CompilerServices;

using SymeZa.Neurotransmitter;

namespace SymeZa.Epidermis
{
	internal class LogRuleViewModel : INotifyPropertyChanged
	{
		private string _logName;
		private UserSettings _appSettings;
	
		public string Name			{ get { return _logName; } }
		/// <summary>
		/// Reads and writes Log_Settings directly under this name; nothing here listens for changes
		/// made elsewhere, so a binding only refreshes after this setter.
		/// </summary>
		public bool IsActive
		{
			get { return _appSettings.Log_Settings[_logName]; }
			set
			{
				_appSettings.Log_Settings[_logName] = value;
				NotifyPropertyChanged("IsActive");
			}
		}
	
	
		internal LogRuleViewModel(string logName, UserSettings appSettings)
		{
			_appSettings	= appSettings;
			_logName		= logName;
		}
	
	
		public event PropertyChangedEventHandler PropertyChanged;
	
		public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
