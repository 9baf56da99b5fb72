using System;
using System.ServiceProcess;

namespace SymeZa.Neurotransmitter
{
	/// <summary>
	/// A service of the Windows service manager, by its service name. Where there is no such
	/// manager (Mono on another system), the service counts as not started.
	/// </summary>
	public class WindowsService
	{
		readonly string _name;

		public WindowsService(string name)
		{
			_name = name;
		}

		/// <summary>
		/// Throws where the service manager does not know the service.
		/// </summary>
		public bool IsServiceStarted()
		{
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
			{
				return false;
			}
			using (var controller = new ServiceController(_name))
			{
				return controller.Status == ServiceControllerStatus.Running;
			}
		}

		/// <summary>
		/// Starts the service and waits for it to run.
		/// </summary>
		public void Start()
		{
			using (var controller = new ServiceController(_name))
			{
				controller.Start();
				controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
			}
		}
	}
}
