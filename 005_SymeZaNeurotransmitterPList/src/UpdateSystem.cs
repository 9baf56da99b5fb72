using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Threading;
using SymeZa.Neurotransmitter.PList;

namespace SymeZa.Neurotransmitter
{
	/// <summary>
	/// What an update check found: whether the server offers a newer version than the running
	/// one, and the version, release notes and download address it offers.
	/// </summary>
	public class UpdateResult
	{
		public bool isNewer;
		public bool wasAutoCheck;
		public bool checkSucceeded;
		public string version;
		public string notes;
		public string downloadURL;
	}

	/// <summary>
	/// Asks the update server for the newest version of one program. The server is the
	/// "UpdateSite" entry of the program's appSettings, else the maker's; the update feed of a
	/// bundle is the plist dictionary (Version, Notes, DownloadURL) at
	/// &lt;site&gt;/updates/&lt;bundleID&gt;.plist, fetched by a POST of the running version and
	/// the usage figures.
	/// </summary>
	public class UpdateSystem
	{
		readonly string _bundleID;

		public UpdateSystem(string bundleID)
		{
			_bundleID = bundleID;
		}

		public static string Site
		{
			get { return (ConfigurationManager.AppSettings["UpdateSite"] ?? "https://keys.example/ping").TrimEnd('/'); }
		}

		/// <summary>
		/// Checks on a pool thread and calls back there, always with a result: a check that did
		/// not get an answer has checkSucceeded false. A silent check is an automatic one.
		/// </summary>
		public void CheckForUpdate(Action<UpdateResult> callback, bool isSilent, Dictionary<string, object> usage)
		{
			ThreadPool.QueueUserWorkItem(state => callback(Check(isSilent, usage)));
		}

		UpdateResult Check(bool isSilent, Dictionary<string, object> usage)
		{
			var result = new UpdateResult { wasAutoCheck = isSilent };
			try
			{
				string running = RAVersion.MainAssemblyVersion.ProductVersion;
				var request = new PLDictionary();
				request.Add("BundleID", new PLString(_bundleID));
				request.Add("Version", new PLString(running));
				if (usage != null)
				{
					request.Add("Usage", ToPList(usage));
				}
				PLDictionary feed = Fetch("/updates/" + _bundleID + ".plist", request);
				result.version = ((PLString)feed["Version"]).String;
				result.notes = Text(feed, "Notes");
				result.downloadURL = Text(feed, "DownloadURL");
				result.isNewer = IsNewer(result.version, running);
				result.checkSucceeded = true;
			}
			catch (Exception)
			{
				result.checkSucceeded = false;
			}
			return result;
		}

		/// <summary>
		/// Reads the pairs of a setting such as "Kitchen=2;Office=1". A part without '=' is
		/// skipped; an empty or null string gives an empty dictionary.
		/// </summary>
		public static Dictionary<string, string> StringToDictionary(string text)
		{
			var dictionary = new Dictionary<string, string>();
			foreach (string pair in (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int equals = pair.IndexOf('=');
				if (equals > 0)
				{
					dictionary[pair.Substring(0, equals)] = pair.Substring(equals + 1);
				}
			}
			return dictionary;
		}

		/// <summary>
		/// Compares the numbers before any stage letters, so "5.8.1" is newer than "5.8" and
		/// "5.8.0b2", and "5.8.0" is not newer than "5.8".
		/// </summary>
		static bool IsNewer(string offered, string running)
		{
			int[] a = Numbers(offered), b = Numbers(running);
			for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
			{
				int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
				if (x != y)
				{
					return x > y;
				}
			}
			return false;
		}

		static int[] Numbers(string version)
		{
			string numbers = version.Substring(0, version.Length - version.TrimStart("0123456789.".ToCharArray()).Length);
			return Array.ConvertAll(numbers.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries), int.Parse);
		}

		/// <summary>
		/// Fetches a plist dictionary from the site: a POST of the body where there is one, else a GET.
		/// </summary>
		internal static PLDictionary Fetch(string page, PLElement body)
		{
			var request = (HttpWebRequest)WebRequest.Create(Site + page);
			if (body != null)
			{
				byte[] data = new PLWriter().Write(body);
				request.Method = "POST";
				request.ContentType = "text/xml";
				using (Stream stream = request.GetRequestStream())
				{
					stream.Write(data, 0, data.Length);
				}
			}
			using (WebResponse response = request.GetResponse())
			using (var reader = new StreamReader(response.GetResponseStream()))
			{
				return (PLDictionary)new PLReader().Read(reader);
			}
		}

		internal static string Text(PLDictionary dict, string key)
		{
			return dict.ContainsKey(key) ? ((PLString)dict[key]).String : null;
		}

		static PLElement ToPList(object value)
		{
			if (value is IDictionary)
			{
				var dict = new PLDictionary();
				foreach (DictionaryEntry entry in (IDictionary)value)
				{
					dict.Add(entry.Key.ToString(), ToPList(entry.Value));
				}
				return dict;
			}
			if (value is IEnumerable && !(value is string))
			{
				var array = new PLArray();
				foreach (object item in (IEnumerable)value)
				{
					array.Add(ToPList(item));
				}
				return array;
			}
			return new PLString(Convert.ToString(value));
		}
	}
}
