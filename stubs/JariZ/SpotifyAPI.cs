// Stand-in for the JariZ SpotifyAPI library, which no package registry serves: a client of the web helper that the
// Spotify player runs on its computer. Written from its caller, 012's SpotifyScriptInterface. Each property get is a
// request, answered in JSON: oauth.json ({"token"}), csrf.json (CFID), status.json, pause.json?pause=true|false (Status)
// and art.json?uri= ({"url"}). The helper's address is the "SpotifyHelper" appSetting (a base URL), else port 4380 of
// the host the caller names.
using System;
using System.Configuration;
using System.Net;
using JariZ.Responses;
using Newtonsoft.Json;

namespace JariZ
{
	public class SpotifyAPI
	{
		readonly string _helper;
		readonly string _oauth;
		string _csrf = "";

		public SpotifyAPI(string oauth, string host)
		{
			_oauth = oauth;
			_helper = HelperAddress(host);
		}

		public static string GetOAuth()
		{
			return Get<Link>(HelperAddress("127.0.0.1"), "oauth.json").token;
		}

		// Starts the session: later requests carry its token.
		public CFID CFID
		{
			get
			{
				CFID session = Get<CFID>(_helper, "csrf.json");
				_csrf = session.token;
				return session;
			}
		}

		public Status Status => Request("status.json?");

		public Status Pause => Request("pause.json?pause=true&");

		public Status Resume => Request("pause.json?pause=false&");

		// The address of the album's artwork, or "" when the helper knows none.
		public string getArt(string uri)
		{
			return Get<Link>(_helper, "art.json?uri=" + Uri.EscapeDataString(uri)).url ?? "";
		}

		Status Request(string query)
		{
			return Get<Status>(_helper, String.Format("{0}oauth={1}&csrf={2}", query, Uri.EscapeDataString(_oauth ?? ""), Uri.EscapeDataString(_csrf ?? "")));
		}

		static string HelperAddress(string host)
		{
			string address = ConfigurationManager.AppSettings["SpotifyHelper"];
			return String.IsNullOrEmpty(address) ? String.Format("http://{0}:4380/", host) : address.TrimEnd('/') + "/";
		}

		static T Get<T>(string helper, string request)
		{
			using (var client = new WebClient())
			{
				return JsonConvert.DeserializeObject<T>(client.DownloadString(helper + request));
			}
		}

		class Link
		{
			public string token;
			public string url;
		}
	}
}

namespace JariZ.Responses
{
	public class Error
	{
		public string message;
		public string type;
	}

	public class CFID
	{
		public Error error;
		public string token;
	}

	public class Resource
	{
		public string name;
		public string uri;
	}

	public class Track
	{
		public Resource track_resource;
		public Resource artist_resource;
		public Resource album_resource;
	}

	public class Status
	{
		public Error error;
		public bool playing;
		public Track track;
	}
}
