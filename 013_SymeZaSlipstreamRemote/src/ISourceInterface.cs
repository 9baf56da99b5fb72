using System.Collections.Generic;

namespace SymeZa.SlipstreamRemote
{
	/// <summary>
	/// The sender's audio sources, as the SSR server offers and switches them.
	/// </summary>
	public interface ISourceInterface
	{
		/// <summary>
		/// The sources by list name ("recentApplications", "runningApplications", "audioDevices",
		/// "systemAudio"), with icons of the requested size.
		/// </summary>
		Dictionary<string, List<SSRSourceDictionary>> GetAvailableSources(int requestedIconSize);

		/// <summary>
		/// Selects the source with this identifier in the list named by type; false if none.
		/// </summary>
		bool SetAudioSource(string identifier, string type);

		bool ExecuteRemoteCommand(SSRRemoteCommand command);
	}
}
