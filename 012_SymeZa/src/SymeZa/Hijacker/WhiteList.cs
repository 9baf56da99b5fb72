using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Win32;
using static SymeZa.Logger;

namespace SymeZa.Hijacker
{
    /// <summary>
    /// A class that manages the list of apps that should be hijacked
    /// </summary>
    /// <remarks>
    /// The user lists are stored in the local application data folder under SymeZa.  By default,
    /// the _entries item is empty, and the Entries property must be used to access the list itself
    /// </remarks>
    sealed class WhiteList
    {
        internal const String kWhiteListSource = "kWhiteListSource";
        internal const String kWhiteListSourcePath = "kWhiteListSourcePath";
        internal const String kWhiteListExclusionList = "kWhiteListExclusionList";
        internal const String kWhiteListIsActive = "kWhiteListIsActive";

        internal const String kSystemWhiteListFile = "whitelist.dat";
        internal const String kUserWhiteListFile = "userWhite.dat";
        internal const String kUserBlackListFile = "userBlack.dat";
        const String AirfoilWhiteListKey = @"SOFTWARE\SymeZa\Airfoil\WhiteList";

        static readonly WhiteList instance = new WhiteList();
        object _listLock = new Object();
        internal Dictionary<String, Dictionary<String, Object>> _entries;

        private WhiteList()
        {
        }

        /// <summary>
        /// Returns the merged list of entries, loading it on first use
        /// </summary>
        internal Dictionary<String, Dictionary<String, Object>> Entries
        {
            get
            {
                lock (_listLock)
                {
                    if (_entries == null)
                    {
                        // The shipped list is loaded first, so its entries win over user whitelist
                        // entries with the same name; the user list only adds names not already
                        // present.
                        _entries = LoadList(WhiteList.kSystemWhiteListFile);
                        try
                        {
                            // Add whitelist items
                            Dictionary<String, Dictionary<String, Object>> userList = LoadList(WhiteList.kUserWhiteListFile);
                            List<String> keys = userList.Keys.ToList();
                            for (int userIndex = 0; userIndex < userList.Keys.Count; userIndex++)
                            {
                                string key = keys[userIndex];
                                if (!_entries.ContainsKey(key))
                                {
                                    _entries[key] = userList[key];
                                }
                            }

                            // "Delete" blacklist entries from whitelist
                            Dictionary<String, Dictionary<String, Object>> blackList = LoadList(WhiteList.kUserBlackListFile);
                            keys = blackList.Keys.ToList();
                            foreach (var key in keys)
                            {
                                if (_entries.ContainsKey(key))
                                {
                                    // Blacklisted names are kept in the dictionary but marked
                                    // inactive, so ShouldHijack and the registry mirror skip them;
                                    // a blacklisted name that is on neither the shipped nor the
                                    // user whitelist is ignored.
                                    _entries[key][kWhiteListIsActive] = false;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            SharedLogger.Write(@"Exception while loading user list {0}", ex);
                        }
                    }
                }
                // The returned dictionary is the shared cached instance and is read outside the
                // lock, so callers see whatever the field holds at that moment.
                return (_entries);
            }
        }

        /// <summary>
        /// Determines if filename is on the system whitelist
        /// </summary>
        /// <param name="filename">The filename to search for in the system whitelist</param>
        /// <returns>True if the filename is on the system whitelist, false if not</returns>
        internal bool IsOnSystemWhiteList(String filename)
        {
            // Reads the shipped file from disk on each call, without using the cached merged list,
            // and the name lookup is case-sensitive.
            Dictionary<String, Dictionary<String, Object>> systemList = LoadList(WhiteList.kSystemWhiteListFile);
            return systemList.ContainsKey(filename);
        }

        /// <summary>
        /// The whitelist object has one static public instance
        /// </summary>
        internal static WhiteList CurrentWhiteList
        {
            get { return (instance); }
        }

        /// <summary>
        /// Load a list from the specified file
        /// </summary>
        /// <param name="fileName">A user list file lives in the local application data folder under SymeZa.  The system white list must be in the same folder as the daemon</param>
        /// <returns>A dictionary consisting of filenames and metadata for each file</returns>
        Dictionary<String, Dictionary<String, Object>> LoadList(String fileName)
        {
            // An unreadable or missing file yields an empty dictionary rather than an exception,
            // so callers never receive null.
            Dictionary<String, Dictionary<String, Object>> whitelist = new Dictionary<String, Dictionary<String, Object>>();
            try
            {
                String path = "";
                // Only the shipped list is read from the application folder; any other name is
                // treated as a user list and created empty if absent.
                if (fileName == WhiteList.kSystemWhiteListFile)
                {
                    path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                }
                else
                {
                    path = CreateUserListIfMissing(fileName);
                }

                if (path == null)
                {
                    throw (new NullReferenceException("Failed to create " + fileName));
                }

                String[] lines = File.ReadAllLines(path);
                foreach (String line in lines)
                {
                    Dictionary<String, Object> metaData = new Dictionary<String, Object>();
                    String targetPath = "";
                    String sourcePath = "";
                    String executableName = "";
                    // Line format is name|folder token|relative path|exclusion|exclusion..., for
                    // example "app.exe|<LocalAppData>|Vendor\app.ico|--silent" gives name
                    // "app.exe", source path "<local app data>\Vendor\app.ico" and one exclusion
                    // "--silent".
                    String[] elements = line.Split('|');
                    try
                    {
                        if (elements.Length > 0)
                            executableName = elements[0];
                        if (elements.Length > 1)
                            targetPath = elements[1];
                        if (elements.Length > 2)
                            sourcePath = elements[2];
                        // With an empty second field the third field is kept unchanged, so entries
                        // written by AddToUserList as "name||icon" keep the icon path as given.
                        if (!targetPath.Equals(""))
                        {
                            String searchPath = "";
                            if (targetPath == "<LocalAppData>")
                            {
                                searchPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                            }
                            else if (targetPath == "<RoamingAppData>")
                            {
                                searchPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                            }
                            else if (targetPath == "<ProgramFiles>")
                            {
                                searchPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                            }
                            else if (targetPath == "<ProgramFiles64Bit>")
                            {
                                searchPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                            }
                            else
                            {
                                searchPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                            }

                            if (!searchPath.Equals(""))
                            {
                                sourcePath = Path.Combine(searchPath, sourcePath);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        SharedLogger.Write("Exception while parsing entry {0}: {1}", line, ex);
                    }

                    // Metadata is filled even when parsing the line threw, so a bad line still
                    // produces an active entry with whatever fields were read.
                    metaData[kWhiteListSource] = fileName;
                    metaData[kWhiteListIsActive] = true;
                    metaData[kWhiteListSourcePath] = sourcePath;

                    List<String> exceptionList = new List<String>();
                    // Fields from the fourth onward are command-line exclusions; a line with three
                    // or fewer fields gets an empty exclusion list.
                    for (int cmdIndex = 3; cmdIndex < elements.Length; cmdIndex++)
                    {
                        exceptionList.Add(elements[cmdIndex]);
                        SharedLogger.Write("(excluding command lines with {0})", elements[cmdIndex]);
                    }
                    metaData[kWhiteListExclusionList] = exceptionList;

                    // A later line with the same name replaces an earlier one, and a blank line
                    // produces an entry keyed by the empty string.
                    whitelist[executableName] = metaData;
                }
            }
            catch (Exception ex)
            {
                SharedLogger.Write("Unable to parse list file {0}", ex);
            }

            return (whitelist);
        }

        /// <summary>
        /// Adds the specified item to the user's whitelist
        /// </summary>
        /// <param name="appName">AppName is usually the executable name, but can also be a full path</param>
        /// <param name="iconPath">The icon path is the full path of a file to associate with the executable, such as a .app.  If omitted, None will be shown by the Airfoil UI</param>
        internal bool AddToUserWhiteList(String appName, String iconPath)
        {
            return (AddToUserList(kUserWhiteListFile, appName, iconPath));
        }

        /// <summary>
        /// Adds the specified item to the user's blacklist
        /// </summary>
        /// <param name="appName">AppName is usually the executable name, but can also be a full path</param>
        /// <param name="iconPath">The icon path is the full path of a file to associate with the executable, such as a .app.  If omitted, None will be shown by the Airfoil UI</param>
        internal bool AddToUserBlackList(String appName, String iconPath)
        {
            return (AddToUserList(kUserBlackListFile, appName, iconPath));
        }

        /// <summary>
        /// Create a user list if it's missing
        /// </summary>
        /// <param name="filename">The name of the list to create</param>
        /// <returns>The full path of the list, or null if creation failed</returns>
        /// <remarks>
        /// If for some reason we cannot create the file, we will return null; if the file already exists, we do
        /// nothing, but return its path. This method also creates the necessary directories if need be.
        /// </remarks>
        private String CreateUserListIfMissing(String filename)
        {
            // Make sure directory exists
            string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            path = Path.Combine(path, "SymeZa");
            String pathString = path;
            try
            {
                if (!Directory.Exists(pathString))
                {
                    Directory.CreateDirectory(pathString);
                }

                pathString = Path.Combine(pathString, filename);
                if (!File.Exists(pathString))
                {
                    // Creates an empty file so that later reads and opens find it; an existing
                    // file is left untouched.
                    StreamWriter sw = File.CreateText(pathString);
                    sw.Close();
                    sw.Dispose();
                }
            }
            catch (Exception e)
            {
                SharedLogger.Write("Exception while creating {0}: {1}", pathString, e);
                return (null);
            }
            return (pathString);
        }

        /// <summary>
        /// Adds the specified item to the user list
        /// </summary>
        /// <param name="listName">The file name of the user list to add to</param>
        /// <param name="appName">AppName is usually the executable name, but can also be a full path</param>
        /// <param name="iconPath">The icon path is the full path of a file to associate with the executable, such as a .app.  If omitted, None will be shown by the Airfoil UI</param>
        bool AddToUserList(String listName, String appName, String iconPath)
        {
            bool result;

            // Written with an empty folder token so LoadList leaves the icon path as is, for
            // example "player.exe||C:\icons\p.ico".
            String entry = String.Format("{0}||{1}", appName, iconPath);
            try
            {
                String path = CreateUserListIfMissing(listName);
                if (path == null)
                {
                    throw (new NullReferenceException("Failed to create " + listName));
                }

                using (FileStream fs = File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        String line;
                        while((line = sr.ReadLine()) != null)
                        {
                            // The duplicate check ignores case, so adding "App.exe||x" when
                            // "app.exe||x" exists writes nothing and still reports success; it
                            // returns before the cache reset and registry update.
                            if (line.ToLower().Equals(entry.ToLower()))
                            {
                                return true;
                            }
                        }
                        // The reader has already consumed the stream to its end, so the writer
                        // appends the new line after the existing content.
                        using (StreamWriter sw = new StreamWriter(fs))
                        {
                            sw.WriteLine(entry);
                        }
                    }
                }
                lock (_listLock)
                {
                    // Clearing the cache makes the next Entries access reload all three files, so
                    // the registry write below sees the new line.
                    _entries = null;
                }
                SaveWhiteListToRegistry();
                result = true;
            }
            catch (Exception e)
            {
                SharedLogger.Write("Exception while adding whitelist item: {0}", e);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Removes the specified item from the user whitelist
        /// </summary>
        /// <param name="appName">AppName is usually the executable name, but can also be a full path</param>
        /// <param name="iconPath">The icon path is the full path of a file to associate with the executable, such as a .app.  If omitted, None will be shown by the Airfoil UI</param>
        internal bool RemoveFromUserWhiteList(String appName, String iconPath)
        {
            return (RemoveFromUserList(kUserWhiteListFile, appName, iconPath));
        }

        /// <summary>
        /// Removes the specified item from the user blacklist
        /// </summary>
        /// <param name="appName">AppName is usually the executable name, but can also be a full path</param>
        /// <param name="iconPath">The icon path is the full path of a file to associate with the executable, such as a .app.  If omitted, None will be shown by the Airfoil UI</param>
        internal bool RemoveFromUserBlackList(String appName, String iconPath)
        {
            return (RemoveFromUserList(kUserBlackListFile, appName, iconPath));
        }

        /// <summary>
        /// Remove the specifed item from the list
        /// </summary>
        /// <param name="listName">The file name of the user list to remove from</param>
        /// <param name="appName">AppName is usually the executable name, but can also be a full path</param>
        /// <param name="iconPath">The icon path is the full path of a file to associate with the executable, such as a .app.  If omitted, None will be shown by the Airfoil UI</param>
        bool RemoveFromUserList(String listName, String appName, String iconPath)
        {
            bool result;

            String entry = String.Format("{0}||{1}", appName, iconPath);
            try
            {
                String path = CreateUserListIfMissing(listName);
                if (path == null)
                {
                    throw (new NullReferenceException("Failed to create " + listName));
                }
                List<String> lines = new List<String>();
                using (FileStream fs = File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        String line;
                        while((line = sr.ReadLine()) != null)
                        {
                            // Unlike adding, removal compares exactly with case, so only a line
                            // identical to "name||icon" is dropped, and every identical copy is
                            // removed.
                            if (line != entry)
                            {
                                lines.Add(line);
                            }
                        }
                        // Truncating before rewriting prevents leftover bytes from the old, longer
                        // content remaining after the rewritten lines.
                        fs.Seek(0, SeekOrigin.Begin);
                        fs.SetLength(0);
                        using (StreamWriter sw = new StreamWriter(fs))
                        {
                            foreach(String keptLine in lines)
                            {
                                sw.WriteLine(keptLine);
                            }
                        }
                    }
                }
                lock (_listLock)
                {
                    _entries = null;
                }
                SaveWhiteListToRegistry();
                result = true;
            }
            catch (Exception e)
            {
                SharedLogger.Write("Exception while removing item: {0}", e);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Determine if the specified executable should be hijacked instead of allowing to pass-through to the system
        /// </summary>
        /// <param name="filename">The name of the image being loaded, not a path, but the filename without the extension</param>
        /// <param name="commandLine">The command line is the parameters passed to the executable, and is searched through the exclusion list for occurences</param>
        /// <remarks>
        /// An entry matches the filename exactly, or, when it begins with *, when the filename contains the rest of the entry
        /// </remarks>
        /// <returns>True if app should be hijacked</returns>
        public bool ShouldHijack(String filename, String commandLine)
        {
            try
            {
                // Keys are copied to a list so the loop does not enumerate the live dictionary.
                List<String> entryList = Entries.Keys.ToList();

                bool isMatched = false;
                String entry = null;

                foreach(String key in entryList)
                {
                    // Check if we're on the active list or not
                    if ((bool)Entries[key][WhiteList.kWhiteListIsActive])
                    {
                        entry = key;
                        // If item begins with *, onlt compare the remaining entry
                        if (entry.StartsWith(@"*"))
                        {
                            String strippedEntry = entry.Substring(1);
                            if (filename.ToLower().Contains(strippedEntry.ToLower()))
                            {
                                isMatched = true;
                                break;
                            }
                        }
                        else if (filename.ToLower().Equals(entry.ToLower()))
                        {
                            isMatched = true;
                            break;
                        }
                    }
                }

                // If no match found, return false
                if (!isMatched)
                {
                    return false;
                }
                // A match has been found against some entry in the whitelist/blacklist, now process the exclusion list for that item
                List<String> exceptionList = (List<String>)Entries[entry][WhiteList.kWhiteListExclusionList];
                foreach (String exException in exceptionList)
                {
                    // Exclusion matching is case-sensitive and by substring, unlike the
                    // case-insensitive name match.
                    if (commandLine.Contains(exException))
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                SharedLogger.Write("Exception while determining hijackability: {0}", ex);
                return false;
            }

            return true;
        }

        public void SaveWhiteListToRegistry()
        {
            // The whole key tree is removed first so entries that are no longer active or were
            // removed do not linger; passing false avoids an exception when the key does not exist
            // yet.
            Registry.CurrentUser.DeleteSubKeyTree(AirfoilWhiteListKey, false);
            RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(AirfoilWhiteListKey);
            if (registryKey == null)
            {
                SharedLogger.Write("Failed to create whitelist registry key");
                return;
            }
            using (RegistryKey rk = registryKey)
            {
                List<String> keys = Entries.Keys.ToList();
                for (int keyIndex = 0; keyIndex < Entries.Keys.Count; keyIndex++)
                {
                    String key = keys[keyIndex];
                    if ((bool)Entries[key][WhiteList.kWhiteListIsActive])
                    {
                        // The subkey number is the entry's position in the merged list, so
                        // inactive entries leave gaps, for example WhiteListItem_0 and
                        // WhiteListItem_2 with item 1 blacklisted.
                        RegistryKey rkey = registryKey.CreateSubKey(String.Format(@"WhiteListItem_{0}", keyIndex));
                        rkey.SetValue(@"name", key);
                        List<String> exceptionList = (List<String>)Entries[key][WhiteList.kWhiteListExclusionList];
                        RegistryKey exceptionKey = null;
                        for (int exceptionIndex = 0; exceptionIndex < exceptionList.Count; exceptionIndex++)
                        {
                            // The Exclusions subkey is created only when there is at least one
                            // exclusion, so entries without exclusions have no such subkey.
                            if (exceptionIndex == 0)
                            {
                                exceptionKey = rkey.CreateSubKey("Exclusions");
                            }
                            exceptionKey.SetValue(String.Format(@"Exclusion_{0}", exceptionIndex), exceptionList[exceptionIndex], RegistryValueKind.String);
                        }
                    }
                }
            }
        }
    }
}
