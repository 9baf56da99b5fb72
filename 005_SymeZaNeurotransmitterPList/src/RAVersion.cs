using System;
using System.Reflection;

namespace SymeZa.Neurotransmitter
{
	/// <summary>
	/// The version of the running program (its entry assembly), as its informational version
	/// gives it, e.g. "5.8.0.0" for a final release or "5.8.0.0b2" for a beta.
	/// </summary>
	public class RAVersion
	{
		public enum VersionStage
		{
			Development,
			Alpha,
			Beta,
			Final,
		}

		static RAVersion _mainAssemblyVersion;

		RAVersion(string productVersion)
		{
			ProductVersion = productVersion;
			// The letters after the numbers give the stage: none for a final release.
			string suffix = productVersion.TrimStart("0123456789.".ToCharArray()).ToLowerInvariant();
			if (suffix.Length == 0)
				CurrentStage = VersionStage.Final;
			else if (suffix.StartsWith("a"))
				CurrentStage = VersionStage.Alpha;
			else if (suffix.StartsWith("b"))
				CurrentStage = VersionStage.Beta;
			else
				CurrentStage = VersionStage.Development;
		}

		public string ProductVersion { get; private set; }

		public VersionStage CurrentStage { get; private set; }

		public static RAVersion MainAssemblyVersion
		{
			get {
				if (_mainAssemblyVersion == null)
				{
					Assembly main = Assembly.GetEntryAssembly();
					var info = (AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(main, typeof(AssemblyInformationalVersionAttribute));
					_mainAssemblyVersion = new RAVersion(info != null ? info.InformationalVersion : main.GetName().Version.ToString());
				}
				return _mainAssemblyVersion;
			}
		}

		public static string GetMainAssemblyProduct()
		{
			var product = (AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(), typeof(AssemblyProductAttribute));
			return product != null ? product.Product : Assembly.GetEntryAssembly().GetName().Name;
		}
	}
}
