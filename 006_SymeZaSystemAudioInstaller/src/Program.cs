using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Resources;
using SymeZa.Neurotransmitter;

namespace SymeZa.SystemAudioInstaller {
    class Program
    {
        /// <summary>
        /// Hardware ID passed to devcon for both install and remove; it must match the ID declared
        /// in the INF packages.
        /// </summary>
        const string HWID = "VBAudioVACWDM";

        static void Main(string[] args) {
            try {
                Console.WriteLine("Loading dependancies.");

                // The driver folder is resolved beside the executable, not the current directory,
                // so the tool works when started from any working directory.
                string execPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                String devconFile = GetDevConVersion();
                String devConPath = System.IO.Path.Combine(execPath, "driver", devconFile);

                // Handle driver removal
                if ((args.Length > 0) && (args[0] == "/r")) {
                    Console.WriteLine("Removing System Audio Driver");

                    Process proc = new Process();
                    proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    proc.StartInfo.FileName = devConPath;
                    proc.StartInfo.Arguments = string.Format("remove {0}", HWID);
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.StartInfo.RedirectStandardError = true;
                    proc.ErrorDataReceived += (sender, ev) => { if (ev.Data != null) Console.WriteLine(ev.Data); };
                    proc.Start();
                    // Echoes devcon's output while it runs, then checks its exit code before
                    // reporting success.
                    proc.BeginErrorReadLine();

                    String line;
                    while ((line = proc.StandardOutput.ReadLine()) != null) {
                        Console.WriteLine(line);
                    }

                    proc.WaitForExit();
                    int exitCode = proc.ExitCode;
                    proc.Close();

                    // devcon exits with 1 when the change waits for a restart, and above it when it fails.
                    if (exitCode > 1) {
                        Console.WriteLine("Removal failed");
                        Environment.Exit(-1);
                    }

                    Console.WriteLine("Removal succeeded");
                    return;
                }

                // Handle driver install
                else {
                    Console.WriteLine("Installing System Audio Driver");

                    // Returns null for any OS version not listed in GetInfName, and Path.Combine
                    // then throws, which the catch below reports with exit code -1.
                    string infName = GetInfName();
                    string infPath = System.IO.Path.Combine(execPath, "driver", infName);
                    Console.WriteLine(string.Format("Will install {0} with {1}.", infPath, devConPath));

                    // First set the driver as OEM
                    if (!SetupAPI.SetupCopyOEMInf(infPath, null,
                        OemSourceMediaType.SPOST_PATH, OemCopyStyle.SP_COPY_NEWER,
                        null, 0, IntPtr.Zero, null)) {

                        Console.WriteLine("INF setup failed");
                        // Exits with -1 on staging failure, so devcon install never runs against
                        // an unstaged INF.
                        Environment.Exit(-1);
                    }
                    else {
                        Console.WriteLine("INF setup succeeded");
                    }

                    // Register the driver in the system
                    Console.WriteLine("Registering driver");
                    Process proc = new Process();
                    proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    proc.StartInfo.FileName = devConPath;
                    // The INF path is quoted because it is built from the executable's directory,
                    // which may contain spaces; the hardware ID is not quoted and must hold no
                    // spaces.
                    proc.StartInfo.Arguments = string.Format("install \"{0}\" {1}", infPath, HWID);
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.StartInfo.RedirectStandardError = true;
                    proc.ErrorDataReceived += (sender, ev) => { if (ev.Data != null) Console.WriteLine(ev.Data); };
                    proc.Start();
                    // stdout and stderr are drained while devcon runs, and WaitForExit follows,
                    // so a full pipe buffer cannot stall either process.
                    proc.BeginErrorReadLine();

                    String line;
                    while ((line = proc.StandardOutput.ReadLine()) != null) {
                        Console.WriteLine(line);
                    }

                    proc.WaitForExit();
                    int exitCode = proc.ExitCode;
                    proc.Close();

                    // devcon exits with 1 when the change waits for a restart, and above it when it fails.
                    if (exitCode > 1) {
                        Console.WriteLine("Registration failed");
                        Environment.Exit(-1);
                    }

                    Console.WriteLine("Registration succeeded");
                }
            }
            catch (Exception e) {
                Console.WriteLine(string.Format("Excepting during installation {0}", e));
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Only bitness picks the devcon build; osInfo is read but plays no part in the result.
        /// </summary>
        static string GetDevConVersion() {
            LocalSystem.OSVersion osInfo = LocalSystem.LocalOSVersion();
            Boolean is64Bit = LocalSystem.isSystem64Bit();

            return is64Bit ? "devcon64.exe" : "devcon32.exe";
        }

        static string GetDriverVersion() {
            LocalSystem.OSVersion osInfo = LocalSystem.LocalOSVersion();
            Boolean is64Bit = LocalSystem.isSystem64Bit();

            switch (osInfo) {
                case LocalSystem.OSVersion.OSVersionWinXP:
                    return "vbaudio_cable_xp";
                case LocalSystem.OSVersion.OSVersionWinVista:
                    return is64Bit ? "vbaudio_cable64_vista" : "vbaudio_cable_vista";
                case LocalSystem.OSVersion.OSVersionWin7:
                    return is64Bit ? "vbaudio_cable64_win7" : "vbaudio_cable_win7";
                // Windows 8 shares the Windows 7 package.
                case LocalSystem.OSVersion.OSVersionWin8:
                    return is64Bit ? "vbaudio_cable64_win7" : "vbaudio_cable_win7";
            }
            return null;
        }

        /// <summary>
        /// Maps OS version and bitness to the INF file under the driver folder; XP has one INF for
        /// both bitnesses and Windows 8 reuses the Windows 7 INFs.
        /// </summary>
        static string GetInfName() {
            LocalSystem.OSVersion osInfo = LocalSystem.LocalOSVersion();
            Boolean is64Bit = LocalSystem.isSystem64Bit();

            // Versions not in this switch fall through to null.
            switch (osInfo) {
                case LocalSystem.OSVersion.OSVersionWinXP:
                    return "vbMmeCable_xp.inf";
                case LocalSystem.OSVersion.OSVersionWinVista:
                    return is64Bit ? "vbMmeCable64_vista.inf" : "vbMmeCable_vista.inf";
                case LocalSystem.OSVersion.OSVersionWin7:
                    return is64Bit ? "vbMmeCable64_win7.inf" : "vbMmeCable_win7.inf";
                case LocalSystem.OSVersion.OSVersionWin8:
                    return is64Bit ? "vbMmeCable64_win7.inf" : "vbMmeCable_win7.inf";
            }
            return null;
        }
    }


    enum OemSourceMediaType {
        SPOST_NONE  = 0x00000000,      // Private OS-dependent values, depend on presence of other flags
        SPOST_PATH  = 0x00000001,      // Path is required.  Passed Path is used and media is prompted for if needed.
        SPOST_URL   = 0x00000002,      // URL is required.  Passed Url is validated, no prompting if not found.
        SPOST_MAX   = 0x00000003
    }

    enum OemCopyStyle {
        SP_COPY_DELETESOURCE        = 0x000001,     // delete source file on successful copy
        SP_COPY_REPLACEONLY         = 0x000002,     // copy only if target file already present
        SP_COPY_NEWER               = 0x000004,     // copy only if source newer than or same as target
        SP_COPY_NEWER_OR_SAME       = SP_COPY_NEWER,
        SP_COPY_NOOVERWRITE         = 0x000008,     // copy only if target doesn't exist
        SP_COPY_NODECOMP            = 0x000010,     // don't decompress source file while copying
        SP_COPY_LANGUAGEAWARE       = 0x000020,     // don't overwrite file of different language
        SP_COPY_SOURCE_ABSOLUTE     = 0x000040,     // SourceFile is a full source path
        SP_COPY_SOURCEPATH_ABSOLUTE = 0x000080,     // SourcePathRoot is the full path

        SP_COPY_IN_USE_NEEDS_REBOOT = 0x000100,     // System needs reboot if file in use
        SP_COPY_FORCE_IN_USE        = 0x000200,     // Force target-in-use behavior
        SP_COPY_NOSKIP              = 0x000400,     // Skip is disallowed for this file or section
        SP_FLAG_CABINETCONTINUATION = 0x000800,     // Used with SPQ_DELAYED_COPY flag in file queue APIs

        SP_COPY_FORCE_NOOVERWRITE   = 0x001000,     // like NOOVERWRITE, but no callback notification made
        SP_COPY_FORCE_NEWER         = 0x002000,     // like NEWER, but no callback notification made
        SP_COPY_WARNIFSKIP          = 0x004000,     // system critical file: warn if user tries to skip

        SP_COPY_NOBROWSE            = 0x008000,     // browsing is disallowed for this file or section
        SP_COPY_NEWER_ONLY          = 0x010000,     // copy only if source file newer than target
        SP_COPY_SOURCE_SIS_MASTER   = 0x020000,     // source is SIS Master
        SP_COPY_OEMINF_CATALOG_ONLY = 0x040000,     // Copy only the INF and the CAT file used to verify the INF
        SP_COPY_REPLACE_BOOT_FILE   = 0x080000,     // File is a boot file - need to use Pending about reboot
        SP_COPY_NOPRUNE             = 0x100000,     // Don't prune this file
    }

    class SetupAPI
    {
        /// <summary>
        /// CharSet is not set, so string parameters marshal as ANSI and select the ANSI entry
        /// point; paths outside the ANSI code page may not survive.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupCopyOEMInf")]
        public static extern bool SetupCopyOEMInf(String SourceInfFileName,
                                        String OEMSourceMediaLocation,
                                        OemSourceMediaType OEMSourceMediaType,
                                        OemCopyStyle CopyStyle,
                                        String DestinationInfFileName,
                                        int DestinationInfFileNameSize,
                                        IntPtr RequiredSize,
                                        String DestinationInfFileNameComponent);
    }
}
