using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Resources;
using System.Windows;
using System.Windows.Media.Imaging;
using System;
using System.Security.Cryptography;
using System.IO;
using System.Windows.Media;

namespace SymeZa.AirTunes
{
	public class SpeakerGroupSerializer : JsonConverter
	{
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			// The value is assumed to be a SpeakerGroup; any other type becomes null and fails on
			// the next property access.
			SpeakerGroup group = value as SpeakerGroup;
			
			writer.WriteStartObject();
			
			// Write Group Attributes
			writer.WritePropertyName("name");
			writer.WriteValue(group.Name);
			writer.WritePropertyName("id");
			writer.WriteValue(group.Identifier);
			
			// Write Group Members
			writer.WritePropertyName("members");
			writer.WriteStartArray();
			
			// Member ids are written as "id" and display names as "name", in dictionary
			// enumeration order.
			Dictionary<string, string> members = group.MembershipSnapshot;
			foreach(string key in members.Keys)
			{
				string memberName = members[key];
				
				writer.WriteStartObject();
				writer.WritePropertyName("name");
				writer.WriteValue(memberName);
				writer.WritePropertyName("id");
				writer.WriteValue(key);
				writer.WriteEndObject();
			}
			
			writer.WriteEndArray();
			
			// End
			writer.WriteEndObject();
		}

		/// <summary>
		/// Reads what WriteJson writes; the members come back offline, until the cabinet finds them.
		/// </summary>
		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			JObject json = JObject.Load(reader);

			SpeakerGroup group = new SpeakerGroup((string)json["name"]);
			group.Identifier = (string)json["id"];
			foreach (JToken member in json["members"])
			{
				group.AddOfflineSpeaker((string)member["id"], (string)member["name"]);
			}

			return group;
		}

		public override bool CanConvert(Type objectType)
		{
			return typeof(SpeakerGroup).IsAssignableFrom(objectType);
		}
	}
	
	
	public class SpeakerIconManager
	{
		private static SpeakerIconManager mSharedManager;
		private static readonly object imLock = new object();
		
		private Dictionary<string, string> speakerMap;
		private List<string> sortedKeys;
		private string kDefaultName;
		
		private SpeakerIconManager()
		{
		}
		
		public static SpeakerIconManager Instance
		{
			get
			{
				// Creation and field setup both happen inside the lock, so no caller ever sees a
				// half-filled map.
				lock (imLock)
				{
					if (mSharedManager == null)
					{
						mSharedManager = new SpeakerIconManager();
						SpeakerIconManager instance = mSharedManager;
						instance.speakerMap = new Dictionary<string, string>();
						
						// Start with as much specificity as possible. If there are subsequent streaming devices, ensure
						// that they're tested before broader icon sets so specific cases are correctly handled
						
						instance.speakerMap.Add("SPEAKERGROUP", "af_icon_group");
						
						// Mac Icons
						instance.speakerMap.Add("POWERBOOK", "af_icon_macbook");
						instance.speakerMap.Add("MACBOOK", "af_icon_macbook");
						instance.speakerMap.Add("MACBOOKPRO", "af_icon_macbook");
						instance.speakerMap.Add("MACBOOKAIR", "af_icon_macbook");
						instance.speakerMap.Add("POWERMAC", "af_icon_imac");
						instance.speakerMap.Add("MACPRO", "af_icon_imac");
						instance.speakerMap.Add("IMAC", "af_icon_imac");
						instance.speakerMap.Add("MACMINI", "af_icon_imac");
						
						// Windows Icons
						instance.speakerMap.Add("WIN32", "af_icon_pc");	
						
						// Linux Icons
						instance.speakerMap.Add("LINUX", "af_icon_linux");
						
						// Android Icons
						instance.speakerMap.Add("ANDROID", "af_icon_android");
						
						// iOS Icons
						instance.speakerMap.Add("IPAD", "af_icon_ios");
						instance.speakerMap.Add("IPOD", "af_icon_ios");
						instance.speakerMap.Add("IPHONE", "af_icon_ios");
						
						// Streaming Icons
						instance.speakerMap.Add("BLUETOOTH", "af_icon_btspeaker");
						instance.speakerMap.Add("AIRPLAY", "af_icon_apspeaker");
						instance.speakerMap.Add("APPLETV", "af_icon_atv");
						instance.speakerMap.Add("AIRPORTEXPRESS", "af_icon_apx");
						instance.speakerMap.Add("CHROMECAST", "af_icon_chromecast");
						
						// We need the sortedKeys so we sort over keys in order of longest to shortest name so that
						// we don't return the name of, say, an iPhone ('IPHONE') for a device named 'IPHONE 3G'...
						
						instance.sortedKeys = instance.speakerMap.Keys.ToList();
						// Keys are sorted in descending ordinal order so that a longer key sharing
						// a prefix is tried first, e.g. "MACBOOKPRO" before "MACBOOK", "MACMINI"
						// before "MACBOOK".
						instance.sortedKeys.Sort();
						instance.sortedKeys.Reverse();
						instance.kDefaultName = "AIRPLAY";
					}
					
					return mSharedManager;
				}
			}
		}
		
		private string IconNameForMachineName(string name)
		{
			// Regardless of icon state, we need the core icon.
			foreach (string testKey in sortedKeys) 
			{
				// The first key that the upper-cased name starts with wins, so the order in
				// sortedKeys decides between overlapping prefixes. A null name throws here.
				if (name.ToUpper().StartsWith(testKey)) 
				{
					return speakerMap[testKey];
				}
			}
			
			// Names matching no key fall back to the AIRPLAY icon.
			return speakerMap[kDefaultName];
		}
		
		public ImageSource MachineImageFromName(string name, bool isLocked)
		{
			// We need to take two passes; one to get the core shape of the name, and a second to load the correct (optional) appendage.
			// eg, we might pick an icon for iPhone, but decorate it differently if it's locked etc.

			try {
				string iconFileName = IconNameForMachineName(name);
				

				if (isLocked == true) {
					// Locked devices use a resource named "<icon>_locked.png", which must exist
					// beside the plain "<icon>.png".
					iconFileName = string.Format("{0}_locked.png", iconFileName);
				} else {
					iconFileName = string.Format("{0}.png", iconFileName);
				}

				StreamResourceInfo resourceStream = Application.GetResourceStream(new Uri(string.Format("pack://application:,,,/SymeZa.AirTunes;component/resources/speakericons/{0}", iconFileName)));
				BitmapImage image = new BitmapImage();

				image.BeginInit();
				image.CacheOption = BitmapCacheOption.OnLoad;
				image.StreamSource = resourceStream.Stream;
				image.EndInit();

				// The stream is closed right after EndInit; OnLoad caching decodes the image
				// fully first, so the image does not need the stream afterwards.
				resourceStream.Stream.Close();
				resourceStream.Stream.Dispose();

				return image;
			} catch(Exception ex) {
				Logger.Write("Couldn't load {0}: {1}", name, ex);

				return null;
			}
		}
		
		public string AggregateStatisticsCategoryForMachine(string machineType)
		{
			// Only exact map keys get a category; any other machine type returns null before the
			// prefix lookup runs.
			if( !speakerMap.ContainsKey(machineType) ) return null;
			
			string	imageName = IconNameForMachineName(machineType);
			if( imageName.Equals("af_icon_ios") ) return "iAFS";
			if( imageName.StartsWith("af_icon_pc") ) return "AFSWin";
			if( imageName.StartsWith("af_icon_linux") ) return "AFSLinux";
			if( imageName.Equals("af_icon_atv") ) return "ATV";
			if( imageName.Equals("af_icon_apx") ) return "APX";
			if( imageName.Equals("af_icon_android") ) return "Android";
			if( imageName.Equals("af_icon_apspeaker") ) return "AirPlay";
			
			// Every key not listed above, including the Mac models, the group, Bluetooth and
			// Chromecast, is reported as "AFSMac".
			return "AFSMac";
		}
		
		public ImageSource LocalSpeakerIcon
		{
			get
			{
				return MachineImageFromName("Win32", false);
			}
		}
		
		public ImageSource BluetoothSpeakerIcon
		{
			get
			{
				return MachineImageFromName("BLUETOOTH", false);
			}
		}
	}	
}
