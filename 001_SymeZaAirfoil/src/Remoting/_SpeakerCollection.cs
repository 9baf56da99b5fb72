/*
 * Presents the controller's AllSpeakers list to COM clients as an indexed collection. It reads the
 * list live on each call rather than copying it, and GetISpeakerForSpeaker on AirfoilApp supplies
 * each ISpeaker wrapper.
 */
using System.Text;using System.Runtime.InteropServices;
namespace SymeZa.Airfoil.Remoting
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class _SpeakerCollection : ISpeakerCollection
    {
        internal _SpeakerCollection(AirfoilApp airfoilApp, SpeakersController speakerController)
        {
            _AirfoilApp = airfoilApp;
            _SpeakerController = speakerController;
        }

        public int Count()
        {
            return _SpeakerController.Speakers.AllSpeakers.Count;
        } 
        public ISpeaker Item(int index)
        {
            // With 3 speakers, indexes 0 to 2 return a wrapper, while -1 or 3 return null instead
            // of throwing.
            if (index < 0 || index >= Count())
            {
                return null;
            }
            return _AirfoilApp.GetISpeakerForSpeaker(_SpeakerController.Speakers.AllSpeakers[index]);
        }
        SpeakersController _SpeakerController;
        AirfoilApp _AirfoilApp;
    }
}
