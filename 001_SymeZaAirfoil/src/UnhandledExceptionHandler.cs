using System;
using System.IO;
using System.Reflection;
using System.Windows;

namespace SymeZa.Airfoil {
    internal class UnhandledExceptionHandler
    {
        internal static string DumpPath
        {
            get
            {
                // For an assembly named "Airfoil" this gives "<Desktop>\Airfoil_Crash.log".
                return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
                    + System.IO.Path.DirectorySeparatorChar + DumpFile;
            }
        }

        internal static string DumpFile
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Name + "_Crash.log";
            }
        }

        /// <summary>
        /// Must run after the WPF Application exists, because Application.Current is used here.
        /// </summary>
        internal static void Install()
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            Application.Current.DispatcherUnhandledException += DispatcherUnhandledExceptionHandler;
        }

        private static void DispatcherUnhandledExceptionHandler(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled stops WPF from ending the process before the dialog
            // below is shown. The process still ends through Environment.Exit at the end of
            // CreateCrashLogFromException.
            e.Handled = true;
            CreateCrashLogFromException(e.Exception);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is not always an Exception, so the cast can yield null. Every later
            // step accepts null and reports it as "null exception".
            CreateCrashLogFromException(e.ExceptionObject as Exception);
        }

        /// <summary>
        /// Shared end point for both crash sources. It writes the log, tells the user, then ends
        /// the process.
        /// </summary>
        private static void CreateCrashLogFromException(Exception ex)
        {
            try
            {
                // The file is written before the dialog is shown, so the message can tell the user
                // whether the file is there.
                bool dumpSucceded = DumpException(DumpPath, ex);

                string exceptionType = (ex == null) ? "null exception" : ex.GetType().FullName;

                string msg;
                if (dumpSucceded)
                {
                    msg = String.Format("Oh no! {0} crashed! We're terribly sorry about this. A crash debug file has been generated and should be on your desktop as {1}. Please send this file to the developers to help fix this problem.",
                      Assembly.GetExecutingAssembly().GetName().Name, DumpFile);
                }
                else
                {
                    msg = String.Format("Oh no! {0} crashed! We're terribly sorry about this. We were unable to generate a crash debug file, please contact the developers with the following information:" +
                      Environment.NewLine + Environment.NewLine +
                      exceptionType + Environment.NewLine +
                      ((ex == null) ? "no info" : ex.Message + ex.StackTrace)
                      , Assembly.GetExecutingAssembly().GetName().Name);
                }

                Epidermis.AlertBox.ShowModal("Fatal Error", msg, Epidermis.AlertBoxType.Critical, false, "OK");

                // Whether or not the dialog or this call throws, control still reaches
                // Environment.Exit(0). So the process always ends here, with exit code 0 even
                // after a crash.
                System.Windows.Forms.Application.Exit();
            }
            catch (Exception)
            {
                // Do nothing here...
            }

            // kill all threads immediately
            Environment.Exit(0);
        }

        /// <summary>
        /// Writes the exception and its inner chain to dumpFile, replacing any earlier file.
        /// Returns true only if every write succeeded.
        /// </summary>
        private static bool DumpException(string dumpFile, Exception exception)
        {
            StreamWriter logFile = null;

            try
            {
                logFile = File.CreateText(dumpFile);

                logFile.WriteLine("--------------------------------------------");

                string appVersion = "";
                string OSVersion = "";
                // Version lookups have their own catch, so a failure there still leaves a log,
                // with blank version fields.
                try
                {
                    appVersion = Neurotransmitter.RAVersion.MainAssemblyVersion.ProductVersion;
                    OSVersion = Neurotransmitter.LocalSystem.OSVersionString();
                }
                catch
                {}

                logFile.WriteLine("Crash occured in {0} {1} at {2}: {3}", Assembly.GetExecutingAssembly().GetName().Name, appVersion, DateTime.Now, (exception == null) ? "null exception" : exception.GetType().FullName);
                logFile.WriteLine("OS Info: {0}", OSVersion);

                Exception walkException = exception;
                int recursionLevel = 0;
                // Walks the InnerException chain. Level 0 is the exception that was caught, and
                // higher levels are its inner causes. A null exception writes only the header and
                // footer.
                while (walkException != null)
                {
                    logFile.WriteLine("------------- exception level {0} -------------", recursionLevel++);
                    logFile.WriteLine("Message:");
                    logFile.WriteLine(walkException.Message);
                    logFile.WriteLine("Source");
                    logFile.WriteLine(walkException.Source);
                    logFile.WriteLine("Stack Trace:");
                    logFile.WriteLine(walkException.StackTrace);
                    logFile.WriteLine("Target Site:");
                    logFile.WriteLine(walkException.TargetSite);
                    if (walkException is System.Net.Sockets.SocketException)
                    {
                        logFile.WriteLine("Exception is SocketException: {0} : {1} : {2}", (walkException as System.Net.Sockets.SocketException).SocketErrorCode, (walkException as System.Net.Sockets.SocketException).ErrorCode, (walkException as System.Net.Sockets.SocketException).NativeErrorCode);
                    }
                    logFile.WriteLine("----end exception----");

                    walkException = walkException.InnerException;
                }

                logFile.WriteLine("-------- end dump --------");
            }
            catch
            {
                // Any write failure reports false, which leads to the message that puts the
                // details on screen. The finally block still closes the writer, so a partial file
                // may be left on the desktop.
                return false;
            }
            finally
            {
                if (logFile != null)
                {
                    logFile.Flush();
                    logFile.Close();
                    logFile.Dispose();
                }
            }
            return true;
        }
    }
}
