/*
 * Installs a process-wide handler for unhandled exceptions that writes a crash log to the desktop,
 * tells the user through a critical alert, and ends the process. Install must be called at
 * start-up to attach the handler. The handler first tries DumpException. The alert text then
 * either names the log file or, if writing failed, embeds the exception type, message and stack
 * trace instead. Environment.Exit(0) runs last in every case, even if reporting throws.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Net.Sockets;
using SymeZa.Epidermis;
using System.Windows.Forms;
using System.IO;
using SymeZa.Neurotransmitter;
using System.Reflection;

namespace SymeZa.AirfoilSpeakers
{
	class UnhandledExceptionHandler
	{
		#region Properties
		#endregion

		#region Internal Properties
		internal static string DumpPath { get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + Path.DirectorySeparatorChar + DumpFile; } }
		/// <summary>
		/// Builds the name from the current time on each read, following the pattern &lt;assembly
		/// name&gt;_crash_yyyyMMdd_HHmmss.log.
		/// </summary>
		internal static string DumpFile { get { string time = DateTime.Now.ToString("yyyyMMdd_HHmmss"); return String.Format("{0}_crash_{1}.log", Assembly.GetExecutingAssembly().GetName().Name, time); } }
		#endregion

		#region Fields
		#endregion

		#region Methods
		internal static void Install()
		{
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
		}

		/// <summary>
		/// HandleProcessCorruptedStateExceptions lets this handler also receive corrupted-state
		/// exceptions such as access violations, which the runtime otherwise withholds from managed
		/// code.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		[SecurityCritical()]
		static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			try
			{
				// ExceptionObject need not be an Exception; in that case ex is null and both the
				// alert and the log report "null exception".
				Exception ex = e.ExceptionObject as Exception;

				bool dumped = DumpException(DumpPath, ex);
				string type = (ex == null) ? "null exception" : ex.GetType().FullName;
				string message;
				if(dumped)
				{
					message = String.Format("Oh no! {0} crashed! We're terribly sorry about this. A crash debug file has been generated and should be on your desktop as {1}. Please send this file to the developers to help fix this problem.", Assembly.GetExecutingAssembly().GetName().Name, DumpFile);
				}
				else
				{
					message = String.Format("Oh no! {0} crashed! We're terribly sorry about this. We were unable to generate a crash debug file, please contact the developers with the following information:" + Environment.NewLine + Environment.NewLine + type + Environment.NewLine + ((ex == null) ? "no info" : ex.Message + ex.StackTrace), Assembly.GetExecutingAssembly().GetName().Name);
				}

				AlertBox.ShowAlert("Fatal Error", message, AlertBoxType.Critical);

				// Application here is the Windows Forms class, from the System.Windows.Forms
				// import.
				Application.Exit();
			}
			catch(Exception) { }
			Environment.Exit(0);

		}

		/// <summary>
		/// Returns false if creating the file or writing to it throws; the writer is flushed and
		/// closed in finally either way.
		/// </summary>
		static bool DumpException(string dumpFile, Exception exception)
		{
			StreamWriter writer = null;
			try
			{
				writer = File.CreateText(dumpFile);
				writer.WriteLine("--------------------------------------------");
				string appVersion = "";
				string osVersion = "";
				// The version lookups have their own try, so a failure there leaves the strings
				// empty instead of losing the whole log.
				try
				{
					appVersion = RAVersion.MainAssemblyVersion.ProductVersion;
					osVersion = LocalSystem.OSVersionString();
				}
				catch { }

				writer.WriteLine("Crash occured in {0} {1} at {2}: {3}", Assembly.GetExecutingAssembly().GetName().Name, appVersion, DateTime.Now, (exception == null) ? "null exception" : exception.GetType().FullName);
				writer.WriteLine("OS Info: {0}", osVersion);
				
				Exception currentException = exception;
				int level = 0;
				// Follows InnerException down the chain, numbering levels from 0 for the
				// outermost. For example, a wrapper around a socket failure gives levels 0 and 1,
				// and the extra socket error codes appear under level 1.
				while(currentException != null)
				{
					writer.WriteLine("------------- exception level {0} -------------",level++);
					writer.WriteLine("Message:");
					writer.WriteLine(currentException.Message);
					writer.WriteLine("Source");
					writer.WriteLine(currentException.Source);
					writer.WriteLine("Stack Trace:");
					writer.WriteLine(currentException.StackTrace);
					writer.WriteLine("Target Site:");
					writer.WriteLine(currentException.TargetSite);

					if(currentException is SocketException)
					{
						writer.WriteLine("Exception is SocketException: {0} : {1} : {2}", ((currentException as SocketException).SocketErrorCode),((currentException as SocketException).ErrorCode),((currentException as SocketException).NativeErrorCode));
					}
					writer.WriteLine("----end exception----");

					currentException = currentException.InnerException;
				}

				writer.WriteLine("-------- end dump --------");
			}
			catch { 
				return false;
			}
			finally
			{
				if(writer != null)
				{
					writer.Flush();
					writer.Close();
					writer.Dispose();
				}
			}

			return true;
		}
		#endregion
	}
}
