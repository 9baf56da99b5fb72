using System;
using System.Drawing;
using System.Threading;
using SymeZa.Neurotransmitter.PList;

namespace SymeZa.Neurotransmitter
{
	/// <summary>
	/// The developer news of one check: the item to show (its UUID, page and window), how often
	/// it may be shown, when to check again (hours) and whether to check for an update as well.
	/// </summary>
	public class NewsResult
	{
		public bool checkSucceeded;
		public string newsUUID;
		public bool displayNews;
		public int newsDisplayLimit;
		public string windowTitle;
		public string fullNewsURL;
		public Size windowSize;
		public DateTime checkDate;
		public int checkInterval;
		public bool checkForUpdate;
	}

	/// <summary>
	/// Fetches the developer news of one program from the update site (see UpdateSystem.Site):
	/// the plist dictionary at &lt;site&gt;/news/&lt;bundleID&gt;.plist, with the keys UUID,
	/// DisplayNews, DisplayLimit, WindowTitle, NewsURL, WindowWidth, WindowHeight, CheckInterval
	/// and CheckForUpdate.
	/// </summary>
	public class DevNews
	{
		readonly string _bundleID;

		public DevNews(string bundleID)
		{
			_bundleID = bundleID;
		}

		/// <summary>
		/// Fetches on a pool thread once interval hours have passed since lastCheck, or at once
		/// when forced, and calls back there. Before that it calls back at once with
		/// checkSucceeded false, as it does when the fetch fails.
		/// </summary>
		public void CheckForNews(Action<NewsResult> callback, DateTime lastCheck, int interval, bool force, string lastUUID)
		{
			if (!force && DateTime.Now < lastCheck.AddHours(interval))
			{
				callback(new NewsResult());
				return;
			}
			ThreadPool.QueueUserWorkItem(state => callback(Check(lastUUID)));
		}

		NewsResult Check(string lastUUID)
		{
			var result = new NewsResult();
			try
			{
				PLDictionary news = UpdateSystem.Fetch("/news/" + _bundleID + ".plist?lastUUID=" + Uri.EscapeDataString(lastUUID ?? ""), null);
				result.newsUUID = UpdateSystem.Text(news, "UUID");
				result.displayNews = ((PLBoolean)news["DisplayNews"]).Boolean;
				result.newsDisplayLimit = (int)((PLNumber)news["DisplayLimit"]).Integer;
				result.windowTitle = UpdateSystem.Text(news, "WindowTitle");
				result.fullNewsURL = UpdateSystem.Text(news, "NewsURL");
				result.windowSize = new Size((int)((PLNumber)news["WindowWidth"]).Integer, (int)((PLNumber)news["WindowHeight"]).Integer);
				result.checkInterval = (int)((PLNumber)news["CheckInterval"]).Integer;
				result.checkForUpdate = ((PLBoolean)news["CheckForUpdate"]).Boolean;
				result.checkDate = DateTime.Now;
				result.checkSucceeded = true;
				return result;
			}
			catch (Exception)
			{
				return new NewsResult();
			}
		}
	}
}
