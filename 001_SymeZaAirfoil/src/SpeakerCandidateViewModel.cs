/*
 * Represents one speaker as a checklist entry with a membership flag and an online state, used by
 * the group and auto-transmit preference lists. Owners subscribe to PropertyChanged and act on
 * IsMember changes.
 */
using System.ComponentModel;
using Microsoft.Practices.Prism.PubSubEvents;
using SymeZa.AirTunes;
using SymeZa.Hijacker;
using SymeZa.Transduction;
using SymeZa.Neurotransmitter;
using SymeZa.SlipstreamRemote;
using SymeZa.Epidermis;

namespace SymeZa.Airfoil
{
    internal class SpeakerCandidateViewModel : INotifyPropertyChanged
        {
        string	_name;

        // PROPS
        public string	DisplayName
		    {
		    get
			    {
			    // Example: an offline speaker named Kitchen displays as "Kitchen (offline)".
			    return _isOnline ? _name : string.Format("{0} (offline)", _name);
			    }
		    }

        public string	Name
		    {
		    get
			    {
			    return _name;
			    }
		    }

        public string	ID { get; private set; }

        bool	_isOnline;
        public bool	IsOnline
		    {
		    get { return _isOnline; }
		    // DisplayName depends on the online state, so its change is raised here too; both
		    // events fire even when the value is the same.
		    set { _isOnline = value; NotifyPropertyChanged("IsOnline"); NotifyPropertyChanged("DisplayName"); }
		    }

        bool	_isMember;
        public bool	IsMember
		    {
		    get { return _isMember; }
		    set { _isMember = value; NotifyPropertyChanged("IsMember"); }
		    }


        // Init
        internal SpeakerCandidateViewModel(string name, string id, bool online, bool member)
            {
            _name	 = name;
            ID		 = id;
            // No handler can be attached yet, so these notifications reach nobody.
            IsOnline = online;
            IsMember = member;
            }


        // BOILERPLATE
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
	}
