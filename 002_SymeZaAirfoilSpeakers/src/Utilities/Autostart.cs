using Microsoft.Win32;


namespace SymeZa.AirfoilSpeakers.Utilities
{
	/// <summary>
	/// Manages the per-user Run registry value named after the product, pointing at this
	/// executable.
	/// </summary>
	class AutoStart
	{
		string mApplicationName;
		string mApplicationPath;
		
		
		static AutoStart CurrentInstance;
		
		/// <summary>
		/// The Run key is opened or created for every instance; Current returns one shared
		/// instance.
		/// </summary>
		RegistryKey mStartupRegKey = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
		
		public AutoStart()
		{
			mApplicationName = System.Windows.Forms.Application.ProductName;
			mApplicationPath = System.Windows.Forms.Application.ExecutablePath;
		}
		
		/// <summary>
		///  Checks whether window application is currently set to run at startup.
		/// </summary>
		/// <value>true if currntly set to run at startup, otherwise false.</value>
		public bool WillAutoStart
		{
			get
			{
				// Only the value's presence counts, not whether its path matches this executable.
				return mStartupRegKey.GetValue(mApplicationName) != null;
			}
			set
			{
				// Check to see if the value already exists
				if(value == WillAutoStart)
				{
					return;
				}
				
				// Add the value to the registry, so that the program runs on start
				if(value)
				{
					// Quoted so a path with spaces starts correctly.
					string executablePath = string.Format("\"{0}\"", mApplicationPath);
					
					mStartupRegKey.SetValue(mApplicationName, executablePath);
				}
				//Remove the value from the registry, so that the program does not run on start
				else
				{
					mStartupRegKey.DeleteValue(mApplicationName);
				}
			}
		}
		
		public static AutoStart Current
		{
			get {
				if (CurrentInstance == null) {
					CurrentInstance = new AutoStart ();
				}
				
				return CurrentInstance;
			}
		}
	}
}
