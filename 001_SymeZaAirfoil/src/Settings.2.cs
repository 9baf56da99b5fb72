/*
 * Defines a settings object whose values are typed properties, each backed by a private field with
 * its own default. Every setter writes through the inherited UserSettings.SetProperty call instead
 * of a plain assignment. A caller gets an instance from LoadFromFile, which hands the path to the
 * base class's generic loader with Settings as the type argument, and then reads and writes the
 * properties. The field initializers give the values an instance holds for any property that has
 * not been set.
 */
using System;
using System.Collections.Specialized;
using System.Windows;

using SymeZa.AirTunes;
using SymeZa.Neurotransmitter;


namespace SymeZa.Airfoil {
  internal sealed class Settings : UserSettings {
    #region Inherited Settings
    /// <summary>
    /// Forwards the path unchanged and returns the base loader's result already typed as Settings,
    /// so callers need no cast.
    /// </summary>
    static internal Settings LoadFromFile(string settingsPath) {
      return UserSettings.LoadFromFile<Settings>(settingsPath);
    }

    /// <summary>
    /// Each setter has the same form: the backing field by ref, the new value, and a string literal
    /// equal to the property name. Because the name is a literal, renaming a property leaves its
    /// string unchanged unless that string is edited too.
    /// </summary>
    public bool Interface_Show_Applications {
      get { return _Interface_Show_Applications; }
      set { SetProperty<bool>(ref _Interface_Show_Applications, value, "Interface_Show_Applications"); }
    }
    /// <summary>
    /// The two interface visibility flags default to true, while the two tray flags below default
    /// to false.
    /// </summary>
    bool _Interface_Show_Applications = true;

    public bool Interface_Show_AudioDevices {
      get { return _Interface_Show_AudioDevices; }
      set { SetProperty<bool>(ref _Interface_Show_AudioDevices, value, "Interface_Show_AudioDevices"); }
    }
    bool _Interface_Show_AudioDevices = true;

    public bool Interface_Systray_Show{
      get { return _Interface_Systray_Show; }
      set { SetProperty<bool>(ref _Interface_Systray_Show, value, "Interface_Systray_Show"); }
    }
    bool _Interface_Systray_Show = false;

    public bool Interface_Systray_Minimize{
      get { return _Interface_Systray_Minimize; }
      set { SetProperty<bool>(ref _Interface_Systray_Minimize, value, "Interface_Systray_Minimize"); }
    }
    bool _Interface_Systray_Minimize = false;

    /// <summary>
    /// Each collection field starts as a new empty instance, so its getter returns a non-null
    /// collection until a caller assigns null. Adding or removing items changes that existing
    /// instance without calling the setter, so SetProperty is reached only when a whole collection
    /// is replaced.
    /// </summary>
    public StringCollection Startup_AutoTransmit_Speakers {
      get { return _Startup_AutoTransmit_Speakers; }
      set { SetProperty<StringCollection>(ref _Startup_AutoTransmit_Speakers, value, "Startup_AutoTransmit_Speakers"); }
    }
    StringCollection _Startup_AutoTransmit_Speakers = new StringCollection();

    /// <summary>
    /// The automatic update check defaults to on, while its last-check time below starts at
    /// DateTime.MinValue.
    /// </summary>
    public bool Startup_SoftwareUpdate_AutoCheck {
      get { return _Startup_SoftwareUpdate_AutoCheck; }
      set { SetProperty<bool>(ref _Startup_SoftwareUpdate_AutoCheck, value, "Startup_SoftwareUpdate_AutoCheck"); }
    }
    bool _Startup_SoftwareUpdate_AutoCheck = true;

    public StringCollection Targets_Applications_Recent {
      get { return _Targets_Applications_Recent; }
      set { SetProperty<StringCollection>(ref _Targets_Applications_Recent, value, "Targets_Applications_Recent"); }
    }
    StringCollection _Targets_Applications_Recent = new StringCollection();

    public bool Audio_LinkVolume {
      get { return _Audio_LinkVolume; }
      set { SetProperty<bool>(ref _Audio_LinkVolume, value, "Audio_LinkVolume"); }
    }
    bool _Audio_LinkVolume = false;

    /// <summary>
    /// The DateTime fields in this class default to DateTime.MinValue, which compares earlier than
    /// any other DateTime value.
    /// </summary>
    public DateTime Registration_DateModified {
      get { return _Registration_DateModified; }
      set { SetProperty<DateTime>(ref _Registration_DateModified, value, "Registration_DateModified"); }
    }
    DateTime _Registration_DateModified = DateTime.MinValue;

    public DateTime Startup_SoftwareUpdate_LastCheck {
      get { return _Startup_SoftwareUpdate_LastCheck; }
      set { SetProperty<DateTime>(ref _Startup_SoftwareUpdate_LastCheck, value, "Startup_SoftwareUpdate_LastCheck"); }
    }
    DateTime _Startup_SoftwareUpdate_LastCheck = DateTime.MinValue;

    public StringCollection Effects {
      get { return _Effects; }
      set { SetProperty<StringCollection>(ref _Effects, value, "Effects"); }
    }
    /// <summary>
    /// Same empty-collection default as the other StringCollection fields; only the type name is
    /// written out in full here.
    /// </summary>
    StringCollection _Effects = new System.Collections.Specialized.StringCollection();

    public bool EffectsEnabled {
      get { return _EffectsEnabled; }
      set { SetProperty<bool>(ref _EffectsEnabled, value, "EffectsEnabled"); }
    }
    bool _EffectsEnabled = true;

    public StringCollection SpeakerPassword {
      get { return _SpeakerPassword; }
      set { SetProperty<StringCollection>(ref _SpeakerPassword, value, "SpeakerPassword"); }
    }
    StringCollection _SpeakerPassword = new StringCollection();

    public StringCollection SpeakerVolume {
      get { return _SpeakerVolume; }
      set { SetProperty<StringCollection>(ref _SpeakerVolume, value, "SpeakerVolume"); }
    }
    StringCollection _SpeakerVolume = new StringCollection();

    /// <summary>
    /// Defaults to Guid.Empty, the same default OutputDevice uses.
    /// </summary>
    public Guid Targets_Devices_LastUsed {
      get { return _Targets_Devices_LastUsed; }
      set { SetProperty<Guid>(ref _Targets_Devices_LastUsed, value, "Targets_Devices_LastUsed"); }
    }
    Guid _Targets_Devices_LastUsed = Guid.Empty;

    /// <summary>
    /// Both WasLastUsed flags start false, so a fresh instance reports neither as last used.
    /// </summary>
    public bool Targets_Devices_WasLastUsed {
      get { return _Targets_Devices_WasLastUsed; }
      set { SetProperty<bool>(ref _Targets_Devices_WasLastUsed, value, "Targets_Devices_WasLastUsed"); }
    }
    bool _Targets_Devices_WasLastUsed = false;

    public bool System_Audio_WasLastUsed {
      get { return _System_Audio_WasLastUsed; }
      set { SetProperty<bool>(ref _System_Audio_WasLastUsed, value, "System_Audio_WasLastUsed"); }
    }
    bool _System_Audio_WasLastUsed = false;

    public Guid OutputDevice {
      get { return _OutputDevice; }
      set { SetProperty<Guid>(ref _OutputDevice, value, "OutputDevice"); }
    }
    Guid _OutputDevice = Guid.Empty;

    /// <summary>
    /// The reverse-connect and remote-control flags both default to true.
    /// </summary>
    public bool Allow_Reverse_Connect {
      get { return _Allow_Reverse_Connect; }
      set { SetProperty<bool>(ref _Allow_Reverse_Connect, value, "Allow_Reverse_Connect"); }
    }
    bool _Allow_Reverse_Connect = true;

    public bool Allow_Remote_Control {
      get { return _Allow_Remote_Control; }
      set { SetProperty<bool>(ref _Allow_Remote_Control, value, "Allow_Remote_Control"); }
    }
    bool _Allow_Remote_Control = true;

    /// <summary>
    /// These three speaker values are plain strings that default to empty rather than collections.
    /// Their SetProperty calls omit the type argument, so the compiler infers string from the
    /// field.
    /// </summary>
    public string Speaker_Active_Count {
      get { return _Speaker_Active_Count; }
      set { SetProperty(ref _Speaker_Active_Count, value, "Speaker_Active_Count"); }
    }
    string _Speaker_Active_Count = "";

    public string Speaker_Visible {
      get { return _Speaker_Visible; }
      set { SetProperty(ref _Speaker_Visible, value, "Speaker_Visible"); }
    }
    string _Speaker_Visible = "";

    public string Speaker_Active {
      get { return _Speaker_Active; }
      set { SetProperty(ref _Speaker_Active, value, "Speaker_Active"); }
    }
    string _Speaker_Active = "";

    /// <summary>
    /// Stored as a single string that defaults to empty, next to the collection of custom effects
    /// below.
    /// </summary>
    public string Effects_Preset{
      get { return _Effects_Preset; }
      set { SetProperty<string>(ref _Effects_Preset, value, "Effects_Preset"); }
    }
    string _Effects_Preset = "";

    public StringCollection Effects_CustomEffects {
      get { return _Effects_CustomEffects; }
      set { SetProperty<StringCollection>(ref _Effects_CustomEffects, value, "Effects_CustomEffects"); }
    }
    StringCollection _Effects_CustomEffects = new StringCollection();

    /// <summary>
    /// All four window coordinates share the default -1000, so a fresh instance reports -1000 for
    /// both the effects and main window positions.
    /// </summary>
    public double Effects_Position_Left {
      get { return _Effects_Position_Left; }
      set { SetProperty<double>(ref _Effects_Position_Left, value, "Effects_Position_Left"); }
    }
    double _Effects_Position_Left = -1000;

    public double Effects_Position_Top {
      get { return _Effects_Position_Top; }
      set { SetProperty<double>(ref _Effects_Position_Top, value, "Effects_Position_Top"); }
    }
    double _Effects_Position_Top = -1000;

    public double Main_Position_Left {
      get { return _Main_Position_Left; }
      set { SetProperty<double>(ref _Main_Position_Left, value, "Main_Position_Left"); }
    }
    double _Main_Position_Left = -1000;
    
    public double Main_Position_Top {
      get { return _Main_Position_Top; }
      set { SetProperty<double>(ref _Main_Position_Top, value, "Main_Position_Top"); }
    }
    double _Main_Position_Top = -1000;

    // Developer News:
    public DateTime Last_Dev_News_Check {
      get { return _Last_Dev_News_Check; }
      set { SetProperty<DateTime>(ref _Last_Dev_News_Check, value, "Last_Dev_News_Check"); }
    }
    DateTime _Last_Dev_News_Check = DateTime.MinValue;

    public string Last_Dev_News_UUID {
      get { return _Last_Dev_News_UUID; }
      set { SetProperty<string>(ref _Last_Dev_News_UUID, value, "Last_Dev_News_UUID"); }
    }
    string _Last_Dev_News_UUID = "";

    /// <summary>
    /// Has no initializer, so the interval starts at 0, the language default for int; the display
    /// count below does the same.
    /// </summary>
    public int Dev_News_Check_Interval {
      get { return _Dev_News_Check_Interval; }
      set { SetProperty<int>(ref _Dev_News_Check_Interval, value, "Dev_News_Check_Interval"); }
    }
    int _Dev_News_Check_Interval;

    public int Dev_News_Display_Count {
      get { return _Dev_News_Display_Count; }
      set { SetProperty<int>(ref _Dev_News_Display_Count, value, "Dev_News_Display_Count"); }
    }
    int _Dev_News_Display_Count;

    /// <summary>
    /// Defaults to true, unlike the sync-slider flag at the end, which defaults to false.
    /// </summary>
    public bool Enable_Track_Metadata {
      get { return _Enable_Track_Metadata; }
      set { SetProperty<bool>(ref _Enable_Track_Metadata, value, "Enable_Track_Metadata"); }
    }
    bool _Enable_Track_Metadata = true;

    public bool Obscure_Code_In_License_Window{
      get { return _Obscure_Code_In_License_Window; }
      set { SetProperty<bool>(ref _Obscure_Code_In_License_Window, value, "Obscure_Code_In_License_Window"); }
    }
    /// <summary>
    /// Also has no initializer, so it starts false, the language default for bool.
    /// </summary>
    bool _Obscure_Code_In_License_Window;

    /// <summary>
    /// Explicitly initialized to false, the same value the field would get without an initializer.
    /// </summary>
    public bool Show_Sync_Sliders {
      get { return _Show_Sync_Sliders; }
      set { SetProperty<bool>(ref _Show_Sync_Sliders, value, "Show_Sync_Sliders"); }
    }
    bool _Show_Sync_Sliders = false;

    
    #endregion

  }
}
