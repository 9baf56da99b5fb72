using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace SymeZa.Neurotransmitter
{
	public static class Restart
	{
		/// <summary>
		/// Starts the program anew, with the arguments it was given; the caller then exits.
		/// </summary>
		public static void RestartApp()
		{
			string arguments = String.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(a => "\"" + a + "\""));
			Process.Start(Assembly.GetEntryAssembly().Location, arguments);
		}
	}
}
