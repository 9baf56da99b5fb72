using System;
using System.IO;
using System.Net;
using SymeZa.Epidermis;
using SymeZa.Neurotransmitter.PList;

namespace SymeZa.AirfoilSpeakers
{
	internal class RequestSate
	{
		public WebRequest req;
		public RequestSate()
		{
			req = null;
		}
	}

    public class ATKeyFetcher
	{
		public event ATKeyChangedHandler KeyChanged;
		/// <summary>
		/// Seven days: a download happens only once this many days have passed since the last
		/// successful update.
		/// </summary>
		private int kDaysBetweenUpdates = 7;

		private Settings _appSettings;

		internal ATKeyFetcher(Settings appSettings)
		{
			_appSettings = appSettings;
		}
		/// <summary>
		/// Either starts an asynchronous download or, when the stored key is recent enough, raises
		/// KeyChanged at once from settings. When a download starts, KeyChanged is raised later
		/// from the response callback, with the stored key if the download fails.
		/// </summary>
		public void UpdateKey()
		{
			DateTime lastCheck = _appSettings.AirTunesKeyLastUpdate;
			if (DateTime.Now > lastCheck.AddDays(kDaysBetweenUpdates))
			{
				try
				{
					// Enables TLS 1.0 through 1.2 process-wide before the HTTPS request; this
					// setting affects every later request in the process.
					ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(SymeZa.Neurotransmitter.UpdateSystem.Site + "/airtunesKey.plist");
					RequestSate state = new RequestSate();
					state.req = req;
					req.BeginGetResponse(KeyFetchResponse, state);
				}
				catch (Exception e)
				{
					Logger.Write("Exception while downloading new key: {0}", e);
					LoadKeyFromSettings();
				}
			}
			else
			{
				LoadKeyFromSettings();
			}
		}

		/// <summary>
		/// Runs on a thread-pool thread. Any missing field or wrong plist type throws and lands in
		/// the catch, so a partial response never updates the last-update time.
		/// </summary>
		private void KeyFetchResponse(IAsyncResult ar)
		{
			try
			{
				RequestSate state = (RequestSate)ar.AsyncState;
				WebRequest req = state.req;

				WebResponse resp = req.EndGetResponse(ar);
				Stream s = resp.GetResponseStream();

				StreamReader reader = new StreamReader(s);
				PLReader plr = new PLReader();

				PLDictionary dict = (PLDictionary)plr.Read(reader);

				ATKey key = new ATKey(_appSettings);


				key.ATKeyMessage = ((PLString)dict["Message"]).String;
				PLDictionary keyDict = (PLDictionary)dict["Key"];
				key.ATKeyD = ((PLString)keyDict["d"]).String;
				key.ATKeyE = ((PLString)keyDict["e"]).String;
				key.ATKeyN = ((PLString)keyDict["n"]).String;
				key.ATKeyVersion = ((PLNumber)dict["Version"]).Integer;
				key.Save();

				// Stamped only after the key saved, so a failed download is retried the next time
				// UpdateKey runs.
				_appSettings.AirTunesKeyLastUpdate = DateTime.Now;
				_appSettings.Save();

				LoadKeyFromSettings();
			}
			catch (Exception e)
			{
				Logger.Write("Exception while parsing key fetch response {0}", e);

				// Reloads the stored key and writes it back unchanged; KeyChanged then hands on
				// the stored key.
				ATKey key = new ATKey(_appSettings);
				key.Save();
				LoadKeyFromSettings();
			}
		}

		private void LoadKeyFromSettings()
		{
			try
			{
				ATKey key = new ATKey(_appSettings);
				if (KeyChanged != null)
					KeyChanged(this, new KeyChangedEventArgs(key));
			}
			catch (Exception e)
			{
				Logger.Write("Couldn't load ATKey {0}", e);
			}
		}
	}
}
