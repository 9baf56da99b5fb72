using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace SymeZa {
    public static class Logger {
        
        #region Static Variables
        
        static Thread _loggerThread = null;
        static ConcurrentQueue<LogEntry> _logEntries;
        static bool _isEnabled = false;
        
        public static string LogFileName { get; private set; }
        public static List<string> Exclusions { get; set; }
        
        #endregion
        
        #region Static Inits
    
        static Logger() {
        
            // Check to see if this is in a UI process or not
            var entryAssembly = Assembly.GetEntryAssembly();
            // Without an entry assembly the queue and Exclusions stay null, and Write prints to
            // the console before it can reach them.
            if(entryAssembly == null) {
                return;
            }
        
            Exclusions = new List<string>();
            // Used to cache entries so we can avoid logging right away and causing a Deadlock
            _logEntries = new ConcurrentQueue<LogEntry>();
        }
    
        private static void MonitorLogEntries() {
        
            // The loop runs only while logging is enabled; turning it off lets the thread fall out
            // of this loop and end.
            while(IsEnabled) {
            
                LogEntry entry = new LogEntry();
                // Drains everything queued before sleeping, so a burst is written in one pass
                // rather than one entry per 250 ms tick.
                while(_logEntries.TryDequeue(out entry)) {
                
                    // Exclude any log entries from any exclusions
                    bool shouldExclude = false;
                    foreach(string exclusion in Exclusions) {
                        // A prefix match, so an exclusion of "Audio" also skips "AudioEngine" and
                        // any other assembly name starting with it.
                        if(entry.caller.StartsWith(exclusion)) {
                            shouldExclude = true;
                        }
                    }
                    
                    // Nothing from the excluded 
                    if(!shouldExclude) {
                    
                        // The logger is named after the calling assembly, so the layout's logger
                        // field shows that assembly name.
                        var NLogger = LogManager.GetLogger(entry.caller);
                
                        // Get the time, it feels faster to do it this way, but keeps our times in unison to millisecond
                        var eventTime = entry.timestamp.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
                        string message = null;
                        // With no args the format is written verbatim, so braces in a plain
                        // message do not have to be escaped.
                        if(entry.args.Length > 0) {
                            try {
                                message = string.Format("{0} - {1}", eventTime, string.Format(entry.format, entry.args));
                            } catch(FormatException) {
                                message = string.Format("{0} - {1}", eventTime, entry.format);
                            }
                        } else {
                            message = string.Format("{0} - {1}", eventTime, entry.format);
                        }
                        
                        NLogger.Debug(message);
                    }
                }
                
                // Wait a little to let messages come in
                Thread.Sleep(250);
            }
        }
    
        // Toggle for the Debug Log to turn on and off
        public static bool IsEnabled {
            set {
                _isEnabled = value;
                if(_isEnabled) {
                    // Every enable starts a new background thread and keeps only the latest in
                    // _loggerThread; the loop reads IsEnabled, so setting true twice leaves two
                    // threads draining the same queue.
                    _loggerThread = new Thread((object s) => {
                        MonitorLogEntries();
                    });
                    _loggerThread.IsBackground = true;
                    _loggerThread.Start();
                } else {
                    if(_loggerThread != null) {
                        // Blocks the caller until the worker notices IsEnabled is false, up to one
                        // 250 ms sleep plus whatever is being drained; entries left in the queue
                        // stay there until logging is enabled again.
                        _loggerThread.Join();
                        _loggerThread = null;
                    }
                }
            }
            get {
                return _isEnabled;
            }
        }
        
        // Toggle for AudioEngine Logging which gets very noisy
        public static bool AudioEngineLoggingEnabled { get; set; }
        
        #endregion
    
        /// <summary>
        /// IsEnabled is set before NLog is configured, so entries dequeued in that window go to
        /// whatever configuration NLog had before.
        /// </summary>
        public static void Activate() {
        
            // Enable Logger
            IsEnabled = true;
            
            // Configure NLog
            LoggingConfiguration config = new LoggingConfiguration();
            
            string layout = "(${threadid}) ${logger:shortName=true}\t${message}";
            
            // The header records the full start date and time; entries only carry the time of day.
            var startTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            // The layout renderers in the header are filled in by NLog when the file is opened,
            // while startTime is fixed here at activation.
            string header = "Debug Log for ${processname} (${processid}) v${assembly-version}${newline}Started at " + startTime + "${newline}";
            string footer = "${newline}END OF LINE";

            LogFileName = GenerateLogFileName();
            var fileTarget = new FileTarget {
                FileName = LogFileName,
                Layout = layout,
                Header = header,
                Footer = footer,
                Name = "DebugLog"
            };
            
            config.AddTarget("file", fileTarget);
            // Debug is the minimum level, which matches the NLogger.Debug calls used for every
            // entry.
            config.LoggingRules.Add(new LoggingRule("*", LogLevel.Debug, fileTarget));

            LogManager.Configuration = config;
        }
    
        private static string GenerateLogFileName() {
            string appName = GetMainAssemblyTitle();

            // Make a prefix which is the Product Name. This should be filename safe
            string logPrefix = appName;
            
            // Convert to yyyyMMdd_HHmmss for optimal monotonic sorting
            var now = DateTime.Now;
            string timestamp = now.ToString("yyyyMMdd_HHmmss");
            
            // Get the Desktop path; the logs go into their own directory there so it can be bundled and shared for support
            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // The folder name is always "Airfoil_Logs" regardless of the entry assembly's title,
            // while the file name uses that title.
            string desktopLogsPath = string.Format("{0}_Logs", "Airfoil");
            
            // Example: Airfoil_Debug_20211130_123456.log
            string logFileName = string.Format("{0}_Debug_{1}.log", logPrefix, timestamp);
            
            string fullLogsPath = Path.Combine(desktopPath, desktopLogsPath);
            // With a desktop of C:\Users\x\Desktop and a title "App", this gives
            // C:\Users\x\Desktop\Airfoil_Logs\App_Debug_20211130_123456.log.
            string filePath = Path.Combine(desktopPath, desktopLogsPath, logFileName);
            
            // Check if the Logs directory exists, if not create it; fall back to Desktop path with filename if that fails
            if(!Directory.Exists(fullLogsPath)) {
                try {
                    Directory.CreateDirectory(fullLogsPath);
                }
                catch(Exception) {
                    // If the folder cannot be created, the file goes straight on the desktop under
                    // the same name.
                    filePath = Path.Combine(desktopPath, logFileName);
                }
            }
            
            return filePath;
        }
    
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Write(string format, params object[] args) {
            WriteFrom(Assembly.GetCallingAssembly(), format, args);
        }
        
        static void WriteFrom(Assembly caller, string format, object[] args) {
        
            // The time is taken at the call, not when the background thread writes, so entries
            // keep their order in time.
            var now = DateTime.Now;
            var entryAssembly = Assembly.GetEntryAssembly();
            
            // Only perform logic to support logging within non-Main contexts for lanuching GUI/UI processes
            if(entryAssembly == null) {
                // Assumes Console logging within Non-UI/GUI/Main contexts.
                Console.WriteLine(format, args);
                return;
            }
            
            // Noop when logging is off
            if(!IsEnabled) {
                return;
            }
            
            // Queue any logs if Debug Logging is on to be executed on a background thread
            string assemblyName = caller.GetName().Name;
            _logEntries.Enqueue(new LogEntry(format, args, assemblyName, now));
        }
        
        // Log levels of the SharedLogger call form; every line is written at NLog's Debug level.
        public enum Level { DEBUG, INFO, WARNING, ERROR }
        
        // The instance form `Logger.SharedLogger.Write(...)`, logging under its caller's assembly as Write does.
        public static readonly LoggerInstance SharedLogger = new LoggerInstance();
        
        public sealed class LoggerInstance {
        
            internal LoggerInstance() { }
            
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Write(string format, params object[] args) {
                WriteFrom(Assembly.GetCallingAssembly(), format, args);
            }
            
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Write(Level level, string format, params object[] args) {
                WriteFrom(Assembly.GetCallingAssembly(), format, args);
            }
            
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Write(int level, string format, params object[] args) {
                WriteFrom(Assembly.GetCallingAssembly(), format, args);
            }
        }
        
        #region Utility Functions
        
        private static string GetMainAssemblyTitle() {
        
            // Get the title of the entry assembly, falling back to its name
            var attributes = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
            if (attributes.Length > 0) {
                var titleAttribute = (AssemblyTitleAttribute)attributes[0];
                // An empty title falls through to the assembly's simple name.
                if (titleAttribute.Title != "") {
                    return titleAttribute.Title;
                }
            }
            return Assembly.GetEntryAssembly().GetName().Name;
        }
        
        #endregion
        
        struct LogEntry {
        
            public string format;
            public object[] args;
            public string caller;
            public DateTime timestamp;
            
            public LogEntry(string f, object[] a, string c, DateTime t) {
            
                format = f;
                args = a;
                caller = c;
                timestamp = t;
            }
        }
    }
}
