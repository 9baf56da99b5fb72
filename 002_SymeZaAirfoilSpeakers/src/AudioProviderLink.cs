/*
 * Declares a key-change handler delegate and two enums, one for the kinds of remote audio source
 * and one for the states of a connection.
 */
using System.Runtime.CompilerServices;
using SymeZa.Neurotransmitter;
using SymeZa.SlipstreamRemote;

namespace SymeZa.AirfoilSpeakers {
	public delegate void ATKeyChangedHandler(object sender, KeyChangedEventArgs e);

	internal enum RemoteSourceType
	{
		RecentApplication, 
		RunningApplication,
		AudioDevice,   
		Special,      
		SystemAudio,
	}

	internal enum ConnectionStatus
	{
		Disconnected,
		Connected,     
		ConnectionError,
		ConnectionPending,
	}
}
