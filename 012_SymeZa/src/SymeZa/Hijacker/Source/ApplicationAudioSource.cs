using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Management;
using System.Runtime.CompilerServices;
using System.Threading;
using SymeZa.Epidermis;
using SymeZa.Hijacker.Source.Scripting;

namespace SymeZa.Hijacker
{
    /// <summary>
    /// An application, named by its executable. Capture puts the hook into each of its processes
    /// that the whitelist lets be hijacked (launching the application when none runs), and reads
    /// what the hook writes into the process's shared block (Intercept.cs).
    /// </summary>
    public class ApplicationAudioSource : AudioSource
    {
        readonly object _captureLock = new object();
        readonly bool _isStoreApp;
        Icon _icon;
        CancellationTokenSource _capture;
        Thread _reader;

        public ApplicationAudioSource(string exePath)
        {
            FileName = exePath;
            ID = exePath;
            LongName = exePath;
            FriendlyName = Path.GetFileNameWithoutExtension(exePath);
            try
            {
                string description = FileVersionInfo.GetVersionInfo(exePath).FileDescription;
                if (!String.IsNullOrEmpty(description))
                    FriendlyName = description;
            }
            catch (Exception e)
            {
                Logger.Write("Couldn't read the version info of {0}: {1}", exePath, e.Message);
            }

            // Windows Store apps live under WindowsApps; their package names them.
            _isStoreApp = exePath.IndexOf(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase) >= 0;
            if (_isStoreApp)
            {
                try
                {
                    ReadStorePackage();
                }
                catch (Exception e)
                {
                    Logger.Write("Couldn't read the Windows Store package of {0}: {1}", exePath, e);
                }
            }
        }

        public string FileName { get; private set; }

        public override Icon SourceIcon
        {
            get { return _icon ?? (_icon = IconHelper.ExtractLargeIcon(FileName)); }
        }

        // Apart, so that only store apps load the package types (which hold WPF images).
        [MethodImpl(MethodImplOptions.NoInlining)]
        void ReadStorePackage()
        {
            MetroPackageInfo package = MetroPackages.GetMetroDataFromCommandLine(FileName);
            if (package == null)
                return;
            if (!String.IsNullOrEmpty(package.DisplayName))
                FriendlyName = package.DisplayName;
            _icon = package.Icon;
        }

        /// <summary>
        /// The applications that show a window, other than this one.
        /// </summary>
        public static List<ApplicationAudioSource> RunningSources()
        {
            var sources = new List<ApplicationAudioSource>();
            int self = Process.GetCurrentProcess().Id;
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    if (process.Id != self && process.MainWindowHandle != IntPtr.Zero)
                    {
                        string path = process.MainModule.FileName;
                        if (!sources.Exists(source => String.Equals(source.FileName, path, StringComparison.OrdinalIgnoreCase)))
                            sources.Add(new ApplicationAudioSource(path));
                    }
                }
                catch (Exception)
                {
                    // A process of another user or bitness can't be read: it isn't offered.
                }
                finally
                {
                    process.Dispose();
                }
            }
            return sources;
        }

        /// <summary>
        /// The running processes of this executable.
        /// </summary>
        List<Process> Processes()
        {
            var found = new List<Process>();
            foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(FileName)))
            {
                try
                {
                    if (String.Equals(process.MainModule.FileName, FileName, StringComparison.OrdinalIgnoreCase))
                    {
                        found.Add(process);
                        continue;
                    }
                }
                catch (Exception)
                {
                }
                process.Dispose();
            }
            return found;
        }

        internal override TargetScriptInterface CreateScriptInterface()
        {
            List<Process> processes = Processes();
            int mainProcessID = processes.Count > 0 ? processes[0].Id : 0;
            processes.ForEach(process => process.Dispose());
            return TargetScriptInterface.ScriptInterfaceForApplication(FriendlyName, FileName, mainProcessID);
        }

        public override InterceptSourceResult StartInterceptingAudio()
        {
            lock (_captureLock)
            {
                if (IsActive)
                    return InterceptSourceResult.Success;

                // An application the user picks joins the user's whitelist, unless the shipped list
                // holds it; one on the user's blacklist stays refused.
                string exeName = Path.GetFileName(FileName);
                WhiteList whiteList = WhiteList.CurrentWhiteList;
                if (!whiteList.IsOnSystemWhiteList(exeName))
                    whiteList.AddToUserWhiteList(exeName, FileName);

                List<Process> processes = Processes();
                if (processes.Count == 0)
                {
                    if (_isStoreApp)
                        return InterceptSourceResult.StoreAppInterceptFail;
                    try
                    {
                        processes.Add(Process.Start(new ProcessStartInfo(FileName) { UseShellExecute = false }));
                    }
                    catch (Exception e)
                    {
                        Logger.Write("Couldn't launch {0}: {1}", FileName, e);
                        return InterceptSourceResult.FatalError;
                    }
                }

                var hooked = new List<HookedProcess>();
                foreach (Process process in processes)
                {
                    HookedProcess target = null;
                    if (whiteList.ShouldHijack(exeName, CommandLine(process.Id)))
                        target = HookedProcess.Attach(process);
                    if (target != null)
                        hooked.Add(target);
                    else
                        process.Dispose();
                }
                if (hooked.Count == 0)
                {
                    Logger.Write("No process of {0} could be hijacked", FileName);
                    return InterceptSourceResult.FatalError;
                }

                var capture = _capture = new CancellationTokenSource();
                _reader = new Thread(() => ReadAudio(hooked, capture.Token));
                _reader.IsBackground = true;
                _reader.Name = "Capture from " + FriendlyName;
                IsActive = true;
                _reader.Start();
                return InterceptSourceResult.Success;
            }
        }

        public override void StopInterceptingAudio()
        {
            Thread reader;
            lock (_captureLock)
            {
                if (_capture == null)
                    return;
                _capture.Cancel();
                _capture = null;
                reader = _reader;
                _reader = null;
                IsActive = false;
            }
            if (reader != Thread.CurrentThread)
                reader.Join();
        }

        /// <summary>
        /// Hands on what the hooks write until stopped, or until every hooked process has ended,
        /// which stops the source.
        /// </summary>
        void ReadAudio(List<HookedProcess> hooked, CancellationToken stop)
        {
            while (!stop.IsCancellationRequested && hooked.Count > 0)
            {
                foreach (HookedProcess process in hooked.ToArray())
                {
                    byte[] data = process.Read();
                    if (data.Length > 0)
                        OnAudioReceived(new AudioEventArgs(data, process.ProcessID));
                    if (process.HasExited)
                    {
                        process.Dispose();
                        hooked.Remove(process);
                    }
                }
                Thread.Sleep(10);
            }
            hooked.ForEach(process => process.Dispose());
            if (stop.IsCancellationRequested)
                return;
            lock (_captureLock)
            {
                if (_capture == null || _capture.Token != stop)
                    return;
                _capture = null;
                _reader = null;
                IsActive = false;
            }
            OnSourceStopped();
        }

        /// <summary>
        /// The process's command line, which the whitelist's exclusions are matched against; empty
        /// where it can't be read.
        /// </summary>
        static string CommandLine(int processID)
        {
            try
            {
                return QueryCommandLine(processID) ?? "";
            }
            catch (Exception e)
            {
                Logger.Write("Couldn't read the command line of process {0}: {1}", processID, e.Message);
                return "";
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static string QueryCommandLine(int processID)
        {
            using (var searcher = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + processID))
            {
                foreach (ManagementBaseObject process in searcher.Get())
                    return process["CommandLine"] as string;
            }
            return null;
        }
    }

    /// <summary>
    /// A process with the capture hook in it, and the shared block the hook writes its audio into:
    /// a file named for the process in the folder SYMEZA_HOOK_DIR names (the temp folder without
    /// it), laid out as Offsets says, the ring of audio running from Data to the end of the file.
    /// </summary>
    sealed class HookedProcess : IDisposable
    {
        // About a second and a half of audio.
        const int RingSize = 1 << 18;
        const int HookTimeout = 10000;
        static readonly Dictionary<int, Process> _injectors = new Dictionary<int, Process>();

        readonly Process _process;
        readonly string _path;
        readonly FileStream _stream;
        readonly MemoryMappedFile _file;
        readonly MemoryMappedViewAccessor _block;
        readonly long _ringSize;
        long _readPosition;

        HookedProcess(Process process)
        {
            _process = process;
            string folder = Environment.GetEnvironmentVariable("SYMEZA_HOOK_DIR");
            _path = Path.Combine(String.IsNullOrEmpty(folder) ? Path.GetTempPath() : folder, String.Format("SymeZa.Hijacker.{0}.block", process.Id));
            _stream = new FileStream(_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            if (_stream.Length == 0)
                _stream.SetLength((long)Offsets.Data + RingSize);
            _ringSize = _stream.Length - (long)Offsets.Data;
            _file = MemoryMappedFile.CreateFromFile(_stream, null, 0, MemoryMappedFileAccess.ReadWrite, null, HandleInheritability.None, true);
            _block = _file.CreateViewAccessor();
            _readPosition = _block.ReadUInt32((long)Offsets.WritePosition);
        }

        internal int ProcessID
        {
            get { return _process.Id; }
        }

        internal bool HasExited
        {
            get
            {
                try
                {
                    return _process.HasExited;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Asks the hook in the process for its audio, injecting it first if it isn't there, and
        /// waits for its heartbeat; null if the hook doesn't answer.
        /// </summary>
        internal static HookedProcess Attach(Process process)
        {
            HookedProcess hooked = null;
            try
            {
                hooked = new HookedProcess(process);
                uint heartbeat = hooked._block.ReadUInt32((long)Offsets.HeartBeat);
                hooked._block.Write((long)Offsets.Settings, (uint)BufferFlags.ShouldOutputAudio);
                Inject(process.Id, hooked._path);
                var clock = Stopwatch.StartNew();
                while (hooked._block.ReadUInt32((long)Offsets.HeartBeat) == heartbeat)
                {
                    if (clock.ElapsedMilliseconds > HookTimeout || hooked.HasExited)
                        throw new TimeoutException("the hook doesn't answer");
                    Thread.Sleep(10);
                }
                return hooked;
            }
            catch (Exception e)
            {
                Logger.Write("Couldn't hook process {0}: {1}", process.Id, e);
                if (hooked != null)
                    hooked.Dispose();
                return null;
            }
        }

        static void Inject(int processID, string blockPath)
        {
            lock (_injectors)
            {
                Process injector;
                if (_injectors.TryGetValue(processID, out injector) && !injector.HasExited)
                    return;
                string folder = Path.GetDirectoryName(new Uri(typeof(HookedProcess).Assembly.CodeBase).LocalPath);
                var start = new ProcessStartInfo(Path.Combine(folder, "SymeZa.Injector.exe"), String.Format("{0} \"{1}\"", processID, blockPath));
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                _injectors[processID] = Process.Start(start);
            }
        }

        /// <summary>
        /// What the hook has written since the last read.
        /// </summary>
        internal byte[] Read()
        {
            long writePosition = _block.ReadUInt32((long)Offsets.WritePosition);
            Thread.MemoryBarrier();
            long count = (writePosition - _readPosition + _ringSize) % _ringSize;
            var data = new byte[count];
            int first = (int)Math.Min(count, _ringSize - _readPosition);
            _block.ReadArray((long)Offsets.Data + _readPosition, data, 0, first);
            if (count > first)
                _block.ReadArray((long)Offsets.Data, data, first, (int)count - first);
            _readPosition = writePosition;
            return data;
        }

        /// <summary>
        /// The hook stays in a running process, silent; the block of an ended one is deleted.
        /// </summary>
        public void Dispose()
        {
            bool ended = HasExited;
            _block.Write((long)Offsets.Settings, 0u);
            _block.Dispose();
            _file.Dispose();
            _stream.Dispose();
            _process.Dispose();
            if (ended)
            {
                try
                {
                    File.Delete(_path);
                }
                catch (Exception)
                {
                    // Still open in the injector; it goes with the temp folder.
                }
            }
        }
    }
}
