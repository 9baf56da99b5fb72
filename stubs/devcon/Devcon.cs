// Stand-in for devcon, Windows' device console (a host tool this machine lacks), as 006 runs it from the driver folder
// (laid out there as devcon32.exe and devcon64.exe). It keeps the root-enumerated devices it creates in the file
// "devices" of the folder that SYMEZA_DEVICES_DIR names (default: symeza-devices in the temp folder), one a line:
// instance ID, hardware ID and the INF it was installed from, tab-separated.
//   devcon install <inf> <hwid>   creates a device for the hardware ID, whose driver the INF must declare
//   devcon remove <hwid>          removes every device of the hardware ID
//   devcon find <hwid>            lists the devices of the hardware ID
// Exit codes, devcon's own: 0 done, 2 failed, 3 wrong usage (its 1, done once Windows restarts, never comes here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Devcon
{
	static class Devcon
	{
		static int Main(string[] args)
		{
			string folder = Environment.GetEnvironmentVariable("SYMEZA_DEVICES_DIR");
			if (string.IsNullOrEmpty(folder))
			{
				folder = Path.Combine(Path.GetTempPath(), "symeza-devices");
			}
			Directory.CreateDirectory(folder);
			string file = Path.Combine(folder, "devices");
			List<string[]> devices = File.Exists(file)
				? File.ReadAllLines(file).Where(line => line.Length > 0).Select(line => line.Split('\t')).ToList()
				: new List<string[]>();
			string command = args.Length > 0 ? args[0].ToLowerInvariant() : "";
			if (command == "install" && args.Length == 3)
			{
				return Install(args[1], args[2], devices, file);
			}
			if ((command == "remove" || command == "find") && args.Length == 2)
			{
				List<string[]> matching = devices.Where(device => device[1].Equals(args[1], StringComparison.OrdinalIgnoreCase)).ToList();
				foreach (string[] device in matching)
				{
					Console.WriteLine(command == "remove" ? "{0}: Removed" : "{0}: {1} ({2})", device[0], device[1], device[2]);
				}
				if (command == "find")
				{
					Console.WriteLine("{0} matching device(s) found.", matching.Count);
					return 0;
				}
				Save(file, devices.Except(matching));
				Console.WriteLine("{0} device(s) were removed.", matching.Count);
				return 0;
			}
			Console.WriteLine("Usage: devcon install <inf> <hwid> | remove <hwid> | find <hwid>");
			return 3;
		}

		static int Install(string inf, string hardwareID, List<string[]> devices, string file)
		{
			if (!File.Exists(inf))
			{
				Console.WriteLine("devcon failed: {0} not found.", inf);
				return 2;
			}
			if (File.ReadAllText(inf).IndexOf(hardwareID, StringComparison.OrdinalIgnoreCase) < 0)
			{
				Console.WriteLine("devcon failed: {0} has no driver for {1}.", inf, hardwareID);
				return 2;
			}
			int number = 0;
			while (devices.Any(device => device[0] == string.Format("ROOT\\MEDIA\\{0:D4}", number)))
			{
				number++;
			}
			string instanceID = string.Format("ROOT\\MEDIA\\{0:D4}", number);
			devices.Add(new[] { instanceID, hardwareID, Path.GetFullPath(inf) });
			Save(file, devices);
			Console.WriteLine("Device {0} created for {1}.", instanceID, hardwareID);
			Console.WriteLine("Drivers installed from {0}.", inf);
			return 0;
		}

		static void Save(string file, IEnumerable<string[]> devices)
		{
			File.WriteAllLines(file, devices.Select(device => string.Join("\t", device)).ToArray());
		}
	}
}
