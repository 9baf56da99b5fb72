/*
 * Base for the audio nodes: a Bypass flag that the derived nodes check before processing, plus
 * property-change notification.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SymeZa.Transduction
{
	public class AudioNode : INotifyPropertyChanged
	{
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
			// Raises the event only when a handler is subscribed.
			if ( PropertyChanged != null )		PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

		private bool	_bypass;
		public bool Bypass
		{
			get { return _bypass; }
			set { _bypass = value; NotifyPropertyChanged( "Bypass" ); }
		}
	}
}
