using System;

namespace SymeZa.AirTunes
{
	/// <summary>
	/// The Zeroconf (Bonjour) service that finds the speakers could not be reached.
	/// </summary>
	public class AirTunesBonjourException : Exception
	{
		public AirTunesBonjourException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
