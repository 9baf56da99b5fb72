/*
 * Carries one SSR speaker entry with an event; the parameterless constructor leaves Speaker null.
 */
using SymeZa.SlipstreamRemote;

namespace SymeZa.AirfoilSpeakers
{
	public class RemoteSpeakerEventArgs {
		private SSRSpeakerDictionary _theSpeaker;
		public SSRSpeakerDictionary Speaker{
			get {
				return _theSpeaker;
			}
		}
		
		public RemoteSpeakerEventArgs(SSRSpeakerDictionary speaker) {
			_theSpeaker = speaker;
		}

		public RemoteSpeakerEventArgs() {
			_theSpeaker = null;
		}
		
	}
}
