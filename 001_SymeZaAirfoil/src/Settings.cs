/*
 * Holds the application's persisted user preferences as one object derived from UserSettings, and
 * a separate static table of unsigned integers. Each public property reads its private backing
 * field and writes through the inherited SetProperty, so all assignments take one shared path in
 * the base class. Field initializers at the bottom set the values a newly constructed instance
 * holds, and every collection starts empty rather than null. Code that edits a dictionary or list
 * in place must call DidChangeCollection afterwards, because such edits never pass through a
 * setter.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows;
using System.Xml.Serialization;
using System;

using SymeZa.AirTunes;
using SymeZa.Hijacker;
using SymeZa.Neurotransmitter;

namespace SymeZa.Airfoil
{
	/// <summary>
	/// Sealed, so the generic loader below is always instantiated with exactly this type and no
	/// subclass can add fields that it would need to handle.
	/// </summary>
	internal sealed class Settings : UserSettings
	{
		/// <summary>
		/// Delegates to the generic base loader with Settings as the type argument, so the result
		/// is already typed as this class and callers need no cast.
		/// </summary>
		internal static Settings LoadFromFile(string settingsPath)
		{
			return (UserSettings.LoadFromFile<Settings>(settingsPath));
		}

		/// <summary>
		/// Maps a preset name to an array of floats; nothing here enforces an array length or
		/// rejects a null array, so readers must check the length before indexing.
		/// </summary>
		public Dictionary<string, float[]> CustomPresets
		{
			get => _customPresets;
			set => SetProperty(ref _customPresets, value);
		}

		/// <summary>
		/// This property and the ones after it share one pattern: the getter returns the field, and
		/// the setter hands the field by reference and the new value to SetProperty, which stores
		/// the value.
		/// </summary>
		public bool Interface_Show_Applications
		{
			get => _Interface_Show_Applications;
			set => SetProperty(ref _Interface_Show_Applications, value);
		}

		public bool Interface_Show_AudioDevices
		{
			get => _Interface_Show_AudioDevices;
			set => SetProperty(ref _Interface_Show_AudioDevices, value);
		}

		public bool Interface_Systray_Show
		{
			get => _Interface_Systray_Show;
			set => SetProperty(ref _Interface_Systray_Show, value);
		}
		public bool Interface_Systray_Minimize
		{
			get => _Interface_Systray_Minimize;
			set => SetProperty(ref _Interface_Systray_Minimize, value);
		}

		public bool Startup_SoftwareUpdate_AutoCheck
		{
			get => _Startup_SoftwareUpdate_AutoCheck;
			set => SetProperty(ref _Startup_SoftwareUpdate_AutoCheck, value);
		}

		public bool Audio_LinkVolume
		{
			get => _Audio_LinkVolume;
			set => SetProperty(ref _Audio_LinkVolume, value);
		}

		/// <summary>
		/// Starts at DateTime.MinValue, so a comparison against any real timestamp treats a
		/// never-set value as the oldest possible date.
		/// </summary>
		public DateTime Registration_DateModified
		{
			get => _Registration_DateModified;
			set => SetProperty(ref _Registration_DateModified, value);
		}

		public DateTime Startup_SoftwareUpdate_LastCheck
		{
			get => _Startup_SoftwareUpdate_LastCheck;
			set => SetProperty(ref _Startup_SoftwareUpdate_LastCheck, value);
		}

		public Dictionary<string, float> SpeakerVolumes
		{
			get => _SpeakerVolumes;
			set => SetProperty(ref _SpeakerVolumes, value);
		}

		/// <summary>
		/// Guid.Empty on a new instance, so code choosing a device must treat the empty GUID as
		/// "none selected" rather than as a real identifier.
		/// </summary>
		public Guid OutputDevice
		{
			get => _OutputDevice;
			set => SetProperty(ref _OutputDevice, value);
		}

		public bool Allow_Reverse_Connect
		{
			get => _Allow_Reverse_Connect;
			set => SetProperty(ref _Allow_Reverse_Connect, value);
		}

		public bool Allow_Remote_Control
		{
			get => _Allow_Remote_Control;
			set => SetProperty(ref _Allow_Remote_Control, value);
		}

		/// <summary>
		/// Typed as a string although the name suggests a count; any numeric use requires parsing,
		/// and the default is an empty string, not "0".
		/// </summary>
		public string Speaker_Active_Count
		{
			get => _Speaker_Active_Count;
			set => SetProperty(ref _Speaker_Active_Count, value);
		}

		public string Speaker_Visible
		{
			get => _Speaker_Visible;
			set => SetProperty(ref _Speaker_Visible, value);
		}

		public string Speaker_Active
		{
			get => _Speaker_Active;
			set => SetProperty(ref _Speaker_Active, value);
		}

		public double Effects_Position_Left
		{
			get => _Effects_Position_Left;
			set => SetProperty(ref _Effects_Position_Left, value);
		}

		public double Effects_Position_Top
		{
			get => _Effects_Position_Top;
			set => SetProperty(ref _Effects_Position_Top, value);
		}

		public double Main_Position_Left
		{
			get => _Main_Position_Left;
			set => SetProperty(ref _Main_Position_Left, value);
		}

		public double Main_Position_Top
		{
			get => _Main_Position_Top;
			set => SetProperty(ref _Main_Position_Top, value);
		}

		public DateTime Last_Dev_News_Check
		{
			get => _Last_Dev_News_Check;
			set => SetProperty(ref _Last_Dev_News_Check, value);
		}

		public string Last_Dev_News_UUID
		{
			get => _Last_Dev_News_UUID;
			set => SetProperty(ref _Last_Dev_News_UUID, value);
		}

		/// <summary>
		/// No initializer, so this is 0 on a new instance; any code dividing by it or scheduling
		/// with it must handle zero.
		/// </summary>
		public int Dev_News_Check_Interval
		{
			get => _Dev_News_Check_Interval;
			set => SetProperty(ref _Dev_News_Check_Interval, value);
		}

		public int Dev_News_Display_Count
		{
			get => _Dev_News_Display_Count;
			set => SetProperty(ref _Dev_News_Display_Count, value);
		}

		public bool Enable_Bluetooth
		{
			get => _Enable_Bluetooth;
			set => SetProperty(ref _Enable_Bluetooth, value);
		}

		public bool Suppress_Bluetooth_Question
		{
			get => _Suppress_Bluetooth_Question;
			set => SetProperty(ref _Suppress_Bluetooth_Question, value);
		}

		/// <summary>
		/// Keyed by a string per speaker; values are kept as plain strings in this object.
		/// </summary>
		public Dictionary<string, string> Speaker_Passwords
		{
			get => _Speaker_Passwords;
			set => SetProperty(ref _Speaker_Passwords, value);
		}

		public string EQ_Preset_Name
		{
			get => _EQ_Preset_Name;
			set => SetProperty(ref _EQ_Preset_Name, value);
		}

		public bool Silence_Monitor_Enabled
		{
			get => _Silence_Monitor_Enabled;
			set => SetProperty(ref _Silence_Monitor_Enabled, value);
		}

		public int Silence_Monitor_Minutes
		{
			get => _Silence_Monitor_Minutes;
			set => SetProperty(ref _Silence_Monitor_Minutes, value);
		}

		public float Effects_Gain
		{
			get => _Effects_Gain;
			set => SetProperty(ref _Effects_Gain, value);
		}

		public float Effects_Balance
		{
			get => _Effects_Balance;
			set => SetProperty(ref _Effects_Balance, value);
		}

		public Dictionary<string, string> AutoTransmit_Speakers
		{
			get => _AutoTransmit_Speakers;
			set => SetProperty(ref _AutoTransmit_Speakers, value);
		}

		/// <summary>
		/// ObservableCollection raises its own notifications when items are added or removed, but
		/// assigning a whole new collection still goes through SetProperty like the other
		/// properties.
		/// </summary>
		public ObservableCollection<SpeakerGroup> Speaker_Groups
		{
			get => _Speaker_Groups;
			set => SetProperty(ref _Speaker_Groups, value);
		}

		public Dictionary<string, float> Speaker_SyncSettings
		{
			get => _Speaker_SyncSettings;
			set => SetProperty(ref _Speaker_SyncSettings, value);
		}

		/// <summary>
		/// The public name Ignored_Speakers is backed by a field spelled _IgnoredSpeakers, so a
		/// search for the property's underscore form will not find the field.
		/// </summary>
		public List<string> Ignored_Speakers
		{
			get => _IgnoredSpeakers;
			set => SetProperty(ref _IgnoredSpeakers, value);
		}

		public bool Enable_Track_Metadata
		{
			get => _Enable_Track_Metadata;
			set => SetProperty(ref _Enable_Track_Metadata, value);
		}

		public bool Obscure_Code_In_License_Window
		{
			get => _Obscure_Code_In_License_Window;
			set => SetProperty(ref _Obscure_Code_In_License_Window, value);
		}

		public bool Suppress_Quit_Confirmation
		{
			get => _Suppress_Quit_Confirmation;
			set => SetProperty(ref _Suppress_Quit_Confirmation, value);
		}

		public List<AudioSource> Recent_Sources
		{
			get => _Recent_Sources;
			set => SetProperty(ref _Recent_Sources, value);
		}

		/// <summary>
		/// Has no initializer, so it is null until assigned, unlike the list above it; readers must
		/// null-check.
		/// </summary>
		public AudioSource Last_Audio_Source
		{
			get => _Last_Audio_Source;
			set => SetProperty(ref _Last_Audio_Source, value);
		}

		/// <summary>
		/// Outer key selects an entry and the inner dictionary holds values typed only as object,
		/// so a reader must cast each value to the type it expects.
		/// </summary>
		public Dictionary<string, Dictionary<string, object>> PairVerifyTokens
		{
			get => _PairVerifyTokens;
			set => SetProperty(ref _PairVerifyTokens, value);
		}

		/// <summary>
		/// Mutating a dictionary or list returned by a getter never calls the setter, so
		/// SetProperty never runs; calling this with the property's name passes that name to
		/// OnPropertyChanged instead. For example, after adding a key to SpeakerVolumes, call
		/// DidChangeCollection("SpeakerVolumes").
		/// </summary>
		public void DidChangeCollection(string collectionName)
		{
			OnPropertyChanged(collectionName);
		}

		/// <summary>
		/// These initializers give a fresh instance its defaults; fields without one take the
		/// language default of false, 0, 0.0f or null.
		/// </summary>
		private bool _Interface_Show_Applications = true;
		private bool _Interface_Show_AudioDevices = true;
		private Dictionary<string, string> _AutoTransmit_Speakers = new Dictionary<string, string> ();
		private bool _Startup_SoftwareUpdate_AutoCheck = true;
		private DateTime _Registration_DateModified = DateTime.MinValue;
		private DateTime _Startup_SoftwareUpdate_LastCheck = DateTime.MinValue;
		private Dictionary<string, float> _SpeakerVolumes = new Dictionary<string, float> ();
		private Guid _OutputDevice = Guid.Empty;
		private bool _Allow_Reverse_Connect = true;
		private bool _Allow_Remote_Control = true;
		private string _Speaker_Active_Count = "";
		private string _Speaker_Visible = "";
		private string _Speaker_Active = "";
		/// <summary>
		/// All four window position fields default to -1000 rather than 0, so a stored value can be
		/// told apart from one never written.
		/// </summary>
		private double _Effects_Position_Left = -1000;
		private double _Effects_Position_Top = -1000;
		private double _Main_Position_Left = -1000;
		private double _Main_Position_Top = -1000;
		private DateTime _Last_Dev_News_Check = DateTime.MinValue;
		private string _Last_Dev_News_UUID = "";
		private bool _Interface_Systray_Show = false;
		private bool _Interface_Systray_Minimize = false;
		private bool _Audio_LinkVolume;
		private Dictionary<string, Dictionary<string, object>> _PairVerifyTokens = new Dictionary<string, Dictionary<string, object>> ();
		private Dictionary<string, string> _Speaker_Passwords = new Dictionary<string, string> ();
		private int _Dev_News_Check_Interval;
		private int _Dev_News_Display_Count;
		private bool _Enable_Bluetooth;
		private bool _Suppress_Bluetooth_Question;
		private Dictionary<string, float> _Speaker_SyncSettings = new Dictionary<string, float> ();
		private List<string> _IgnoredSpeakers = new List<string> ();
		private string _EQ_Preset_Name = "";
		private bool _Silence_Monitor_Enabled;
		/// <summary>
		/// The only non-zero integer default in the class; the matching enabled flag defaults to
		/// false, so this value is present but inactive on a fresh instance.
		/// </summary>
		private int _Silence_Monitor_Minutes = 15;
		private float _Effects_Gain;
		private float _Effects_Balance;
		private List<AudioSource> _Recent_Sources = new List<AudioSource> ();
		private AudioSource _Last_Audio_Source;
		private Dictionary<string, float[]> _customPresets = new Dictionary<string, float[]> ();
		private ObservableCollection<SpeakerGroup> _Speaker_Groups = new ObservableCollection<SpeakerGroup> ();
		private bool _Enable_Track_Metadata = true;
		private bool _Obscure_Code_In_License_Window;
		private bool _Suppress_Quit_Confirmation;
	}

	/// <summary>
	/// Has no instance state; its empty public constructor is unrelated to the static array, which
	/// needs no instance to be read.
	/// </summary>
	internal class __banList_rasn_HLFZ
	{
		public __banList_rasn_HLFZ()
		{
		}

		/// <summary>
		/// A public static, mutable array of unsigned integers whose last five entries are zero;
		/// because it is a field rather than a read-only copy, any code holding a reference can
		/// change its entries for every later reader.
		/// </summary>
		public static uint[] skipList = new uint[] { 164406038, 1475949154, 377361337, 2272512984, 2388242137, 235431315, 3251220457, 274824937, 2952620134, 122817954,
			292387249, 1893301997, 3647705991, 3098208304, 2973369320, 519582802, 3137537659, 1160995605, 2315564685, 4039354528, 687282601, 1492441790,
			3082618544, 1285411651, 3653365556, 790694990, 51365032, 668377951, 2278536608, 1916256715, 915796729, 444139037, 3268214642, 1582678447,
			4136865251, 1081463974, 320599933, 680746495, 4126117295, 3926008570, 1338516772, 930266143, 790099609, 526664962, 1313701522, 1406262275,
			3630524801, 1654550262, 2143913505, 1908481308, 1447471111, 997620350, 859301601, 1321243681, 4227107225, 1491741292, 3680698671, 1270041880,
			45053433, 3385686329, 2068687594, 3870265773, 2255565807, 1779851158, 3619982608, 2152173723, 13049464, 3334360033, 535381474, 2432555176,
			2302775960, 962652498, 2002644626, 2846899532, 3769327849, 2320977755, 287078724, 1125112686, 3520435019, 3809886487, 2413407262, 3768116148,
			3459938189, 1421695108, 1914949420, 2508547713, 3657344970, 1705197729, 384702874, 3550574444, 2524327126, 1403838987, 333028239, 3097912581,
			2698963397, 2563922027, 3660885459, 430992552, 1767931819, 935214655, 2566516264, 2451906841, 2260987323, 1211016006, 231652019, 2681568120,
			1285599611, 3803629998, 2399031383, 3765150063, 3137108910, 2407902684, 3202724847, 1731691492, 2227102902, 3276066052, 2050206245, 2386907416,
			1399459577, 311580673, 3320039529, 2543147166, 4051274410, 3093099041, 147438238, 3787618702, 4229528671, 1531660476, 3152968219, 2657507236,
			3944293995, 3812696335, 1108672792, 3905414043, 2301911503, 4145434849, 1406820544, 3932878802, 2833789286, 3721824467, 4186766144, 442615408,
			1762162512, 1479707024, 4186795849, 4217730412, 1994729214, 4191968279, 4046383615, 2906438716, 0, 0, 0, 0, 0 };
	}
}
