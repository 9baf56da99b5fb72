// Stand-in for the Bonjour service's record of registered services, on this one machine only: each
// registration is a file in one folder (SYMEZA_ZEROCONF_DIR, by default "mono-zeroconf" under the temp
// folder), which browsers in any process poll. Nothing is multicast and no socket is opened.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Mono.Zeroconf
{
	internal class Registration
	{
		public const string FolderVariable = "SYMEZA_ZEROCONF_DIR";
		const string Extension = ".reg";

		public int ProcessId;
		public string Host;
		public ushort Port;
		public string Name;
		public string RegType;
		public string ReplyDomain;
		public TxtRecord TxtRecord = new TxtRecord();

		/// <summary>
		/// The registration folder, made if missing. A folder that can't be had means there is no
		/// service to talk to, as a missing provider does.
		/// </summary>
		public static string Folder()
		{
			string folder = Environment.GetEnvironmentVariable(FolderVariable);
			if (String.IsNullOrEmpty(folder))
				folder = Path.Combine(Path.GetTempPath(), "mono-zeroconf");
			try
			{
				Directory.CreateDirectory(folder);
			}
			catch (Exception ex)
			{
				throw new MissingProviderException("No Zeroconf registration folder at " + folder, ex);
			}
			return folder;
		}

		/// <summary>
		/// Writes the registration as a new file, whole before it can be seen, and returns its path.
		/// </summary>
		public string Write()
		{
			var text = new StringBuilder();
			foreach (string line in new[] { ProcessId.ToString(), Host, Port.ToString(), Name, RegType, ReplyDomain })
				text.Append(line).Append('\n');
			for (int i = 0; i < TxtRecord.Count; i++)
			{
				TxtRecordItem item = TxtRecord.GetItemAt(i);
				text.Append(item.Key).Append('=').Append(Convert.ToBase64String(item.ValueRaw)).Append('\n');
			}
			string path = Path.Combine(Folder(), Guid.NewGuid().ToString("N"));
			File.WriteAllText(path + ".tmp", text.ToString(), Encoding.UTF8);
			File.Move(path + ".tmp", path + Extension);
			return path + Extension;
		}

		/// <summary>
		/// The registrations in the folder, by path. One whose process has ended is gone, as the
		/// service drops the registrations of a client that quits; so is one withdrawn while read.
		/// </summary>
		public static Dictionary<string, Registration> All()
		{
			var all = new Dictionary<string, Registration>();
			foreach (string path in Directory.GetFiles(Folder(), "*" + Extension))
			{
				string[] lines;
				try
				{
					lines = File.ReadAllLines(path, Encoding.UTF8);
				}
				catch (IOException)
				{
					continue;
				}
				var registration = new Registration
				{
					ProcessId = Int32.Parse(lines[0]),
					Host = lines[1],
					Port = UInt16.Parse(lines[2]),
					Name = lines[3],
					RegType = lines[4],
					ReplyDomain = lines[5]
				};
				for (int i = 6; i < lines.Length; i++)
				{
					int equals = lines[i].IndexOf('=');
					registration.TxtRecord.Add(lines[i].Substring(0, equals), Convert.FromBase64String(lines[i].Substring(equals + 1)));
				}
				if (IsRunning(registration.ProcessId))
					all.Add(path, registration);
			}
			return all;
		}

		static bool IsRunning(int processId)
		{
			try
			{
				return !Process.GetProcessById(processId).HasExited;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Whether a browse for this type in this domain finds the registration; the final dot is optional.
		/// </summary>
		public bool Matches(string regType, string domain)
		{
			return String.Equals(RegType.TrimEnd('.'), regType.TrimEnd('.'), StringComparison.OrdinalIgnoreCase)
				&& String.Equals(ReplyDomain.TrimEnd('.'), domain.TrimEnd('.'), StringComparison.OrdinalIgnoreCase);
		}

		public string FullName
		{
			get { return Name + "." + RegType.TrimEnd('.') + "." + ReplyDomain.TrimEnd('.') + "."; }
		}
	}
}
