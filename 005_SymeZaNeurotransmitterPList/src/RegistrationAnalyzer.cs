namespace SymeZa.Neurotransmitter
{
	/// <summary>
	/// Judges a registration name and key for DefaultsManager.
	/// </summary>
	public abstract class BaseRegistrationAnalyzer
	{
		protected readonly string Name;
		protected readonly string AnalyzerKey;
		protected readonly string Version;
		protected readonly uint[] BanList;

		protected BaseRegistrationAnalyzer(string name, string key, string version, uint[] banList)
		{
			Name = name;
			AnalyzerKey = key;
			Version = version;
			BanList = banList;
		}

		public abstract SignalWellformedness Analyze(string message, string key);
	}

	/// <summary>
	/// The analyzer the programs configure, with the analyzer key and ban list they hand in. The
	/// way such a registration key is verified is not part of this code, so no key is accepted:
	/// every registration is refused and the programs run in trial mode.
	/// </summary>
	public class RASN2RegistrationAnalyzer : BaseRegistrationAnalyzer
	{
		public RASN2RegistrationAnalyzer(string name, string key, string version, uint[] banList)
			: base(name, key, version, banList)
		{
		}

		public override SignalWellformedness Analyze(string message, string key)
		{
			return SignalWellformedness.Invalid;
		}
	}
}
