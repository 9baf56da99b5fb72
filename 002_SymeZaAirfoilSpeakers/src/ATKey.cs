using System;
using System.Collections.Generic;
using SymeZa.Neurotransmitter.PList;
using SymeZa.Epidermis;

namespace SymeZa.AirfoilSpeakers
{
	/// <summary>
	/// Carries the key that was current when the fetcher raised KeyChanged.
	/// </summary>
	public class KeyChangedEventArgs : EventArgs
	{
		private ATKey _key;
		public KeyChangedEventArgs(ATKey key)
		{
			_key = key;
		}
		public ATKey Key
		{
			get { return _key; }
		}
	}
	/// <summary>
	/// In-memory copy of the stream key parts. Setters change only this object; nothing is stored
	/// until Save is called.
	/// </summary>
	public class ATKey
	{
		private string _ATKeyMessage = null;
		private string _ATKeyD = null;
		private string _ATKeyE = null;
		private string _ATKeyN = null;
		private long _ATKeyVersion = -1;

		private Settings _appSettings;

		/// <summary>
		/// Copies the current key from settings. If reading fails, every part is reset to empty
		/// (version -1) and that empty key is written back.
		/// </summary>
		internal ATKey(Settings appSettings)
		{
			_appSettings = appSettings;
			try
			{
				_ATKeyD = _appSettings.AirTunesKeyD;
				_ATKeyE = _appSettings.AirTunesKeyE;
				_ATKeyN = _appSettings.AirTunesKeyN;
				_ATKeyVersion = _appSettings.AirTunesKeyVersion;
			}
			catch (Exception e)
			{
                Logger.Write("Error loading ATKey from settings: {0}", e);
				_ATKeyMessage = null;
				_ATKeyD = null;
				_ATKeyE = null;
				_ATKeyN = null;
				_ATKeyVersion = -1;

				Save();
			}
		}
		public string ATKeyD
		{
			get
			{
				return _ATKeyD;
			}
			set
			{
				_ATKeyD = value;
			}
		}
		public string ATKeyE
		{
			get
			{
				return _ATKeyE;
			}
			set
			{
				_ATKeyE = value;
			}
		}
		public string ATKeyN
		{
			get
			{
				return _ATKeyN;
			}
			set
			{
				_ATKeyN = value;
			}
		}
		public long ATKeyVersion
		{
			get
			{
				return _ATKeyVersion;
			}
			set
			{
				_ATKeyVersion = value;
			}
		}
		public string ATKeyMessage
		{
			get
			{
				return _ATKeyMessage;
			}
			set
			{
				_ATKeyMessage = value;
			}
		}

		/// <summary>
		/// Writes the key parts into settings and saves the whole settings file, so other pending
		/// setting changes are saved too.
		/// </summary>
		public void Save()
		{
			_appSettings.AirTunesKeyD = _ATKeyD;
			_appSettings.AirTunesKeyE = _ATKeyE;
			_appSettings.AirTunesKeyN = _ATKeyN;
			_appSettings.AirTunesKeyVersion = _ATKeyVersion;
			_appSettings.Save();
		}
		/// <summary>
		/// Keys are the lowercase part names used in the downloaded key plist.
		/// </summary>
		public Dictionary<string, string> ToDictionary()
		{
			Dictionary<string, string> d = new Dictionary<string, string>
			{
				{"d", _ATKeyD},
				{"e", _ATKeyE},
				{"n", _ATKeyN}
			};
			return d;
		}
		/// <summary>
		/// A key counts as usable only when all three parts are non-empty; the version is not
		/// checked.
		/// </summary>
		public bool IsValid()
		{
			if (_ATKeyD == null || _ATKeyD.Length == 0)
				return false;
			if (_ATKeyE == null || _ATKeyE.Length == 0)
				return false;
			if (_ATKeyN == null || _ATKeyN.Length == 0)
				return false;

			return true;
		}
	}
}
