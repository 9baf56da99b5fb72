/*
 * Holds a reply that lists audio sources in five categories, each kept as a list of
 * SSRSourceDictionary. ToJSON copies only the non-empty category lists into the inherited _data
 * map and then hands off to the base serializer. PopulateWithJSON works the other way: it parses a
 * reply string, copies the error code, explanation and reply ID, then appends each category's
 * entries. Each entry is tagged with its category name in SourceType.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace SymeZa.SlipstreamRemote
{
	public class SSRGetSourceListReplyMessage: SSRReplyMessage
	{
		/// <summary>
		/// There is one list per category, and each is written to the "data" key that matches its
		/// name.
		/// </summary>
		private List<SSRSourceDictionary> _audioDevices;
		private List<SSRSourceDictionary> _recentApplications;
		private List<SSRSourceDictionary> _runningApplications;
		private List<SSRSourceDictionary> _specialApplications;
		private List<SSRSourceDictionary> _systemAudio;

		public List<SSRSourceDictionary> AudioDevices
		{
			get
			{
				return _audioDevices;
			}
			set
			{
				_audioDevices = value;
			}
		}

		public List<SSRSourceDictionary> RecentApplications
		{
			get
			{
				return _recentApplications;
			}
			set
			{
				_recentApplications = value;
			}
		}

		public List<SSRSourceDictionary> RunningApplications
		{
			get
			{
				return _runningApplications;
			}
			set
			{
				_runningApplications = value;
			}
		}

		public List<SSRSourceDictionary> SpecialApplications
		{
			get
			{
				return _specialApplications;
			}
			set
			{
				_specialApplications = value;
			}
		}

		public List<SSRSourceDictionary> SystemAudio
		{
			get
			{
				return _systemAudio;
			}
			set
			{
				_systemAudio = value;
			}
		}


		/// <summary>
		/// All five lists start empty, so PopulateWithJSON can append to them directly and a fresh
		/// message serializes with no category keys.
		/// </summary>
		public SSRGetSourceListReplyMessage(): base()
		{
			_audioDevices = new List<SSRSourceDictionary>();
			_recentApplications = new List<SSRSourceDictionary>();
			_runningApplications = new List<SSRSourceDictionary>();
			_specialApplications = new List<SSRSourceDictionary>();
			_systemAudio = new List<SSRSourceDictionary>();
		}

		public override string ToJSON()
		{
			///The getSourceListReply does not present a category's key in "data"
			///if there are no sources of that type at all.

			if (_audioDevices != null && _audioDevices.Count > 0)
				_data["audioDevices"] = _audioDevices;

			if (_recentApplications != null && _recentApplications.Count > 0)
				_data["recentApplications"] = _recentApplications;

			if (_runningApplications != null && _runningApplications.Count > 0)
				_data["runningApplications"] = _runningApplications;

			if (_specialApplications != null && _specialApplications.Count > 0)
				_data["specialApplications"] = _specialApplications;

			if (_systemAudio != null && _systemAudio.Count > 0)
				_data["systemAudio"] = _systemAudio;

			// The base serializer must run after the assignments above, or the category keys would
			// be missing from its output.
			return base.ToJSON();
		}

		/// <summary>
		/// Entries are appended, not replaced, so populating the same instance twice lists every
		/// source twice.
		/// </summary>
		public override void PopulateWithJSON(String json)
		{
			dynamic responseObj = JObject.Parse(json);
			
			this.ErrorCode = responseObj.errorCode;
			this.ErrorExplanation = responseObj.errExplanation;
			this.ReplyID = responseObj.replyID;

			// When the key is absent, dynamic access on the JObject yields null, and that category
			// stays empty.
			if (responseObj.data.audioDevices != null)
			{
				foreach (var device in responseObj.data.audioDevices)
				{
					// The element is turned back into JSON text and deserialized into its own
					// SSRSourceDictionary.
					SSRSourceDictionary source = JsonConvert.DeserializeObject<SSRSourceDictionary>(device.ToString());
					// The category name stored here is the same key that ToJSON writes.
					source.SourceType = "audioDevices";
					this.AudioDevices.Add(source);
				}
			}

			if (responseObj.data.recentApplications != null)
			{
				foreach (var app in responseObj.data.recentApplications)
				{
					SSRSourceDictionary source = JsonConvert.DeserializeObject<SSRSourceDictionary>(app.ToString());
					source.SourceType = "recentApplications";
					this.RecentApplications.Add(source);
				}
			}

			if (responseObj.data.runningApplications != null)
			{
				foreach (var app in responseObj.data.runningApplications)
				{
					SSRSourceDictionary source = JsonConvert.DeserializeObject<SSRSourceDictionary>(app.ToString());
					source.SourceType = "runningApplications";
					this.RunningApplications.Add(source);
				}
			}

			if (responseObj.data.specialApplications != null)
			{
				foreach (var app in responseObj.data.specialApplications)
				{
					SSRSourceDictionary source = JsonConvert.DeserializeObject<SSRSourceDictionary>(app.ToString());
					source.SourceType = "specialApplications";
					this.SpecialApplications.Add(source);
				}
			}

			if (responseObj.data.systemAudio != null)
			{
				foreach (var app in responseObj.data.systemAudio)
				{
					SSRSourceDictionary source = JsonConvert.DeserializeObject<SSRSourceDictionary>(app.ToString());
					source.SourceType = "systemAudio";
					this.SystemAudio.Add(source);
				}
			}
			
			// This check runs after the lists are filled, so a reply without replyID throws with
			// the object already partly populated.
			if (this.ReplyID == null)
				throw new SSRException("Invalid getSourceListReply message.");
		}
	}
}
