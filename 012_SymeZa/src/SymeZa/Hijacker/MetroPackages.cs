using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Media;
using System.Xml;

namespace SymeZa.Hijacker
{
   /// <summary>
   /// Holds the process-wide list of Store packages and the name-to-picture map. Both are static
   /// and shared by every caller.
   /// </summary>
   class MetroPackages
   {
      [DllImport("shlwapi.dll", CharSet = CharSet.Unicode , CallingConvention = CallingConvention.StdCall , EntryPoint= "SHLoadIndirectString")]
      //shlwapi.h: HRESULT SHLoadIndirectString(PCWSTR pszSource, PWSTR pszOutBuf, UINT   cchOutBuf, void  **ppvReserved);
      static extern int SHLoadIndirectString(string pszSource, StringBuilder pszOutBuf, int cchOutBuf, IntPtr ppvReserved);

      /// <summary>
      /// Reads packages from the current user's AppModel repository in the registry. Display names
      /// that are ms-resource references are resolved through shlwapi.
      /// </summary>
      internal static void LoadPackages()
      {
         Logger.Write("Loading metro packages.");
         BuildImageMap();
         // The list is replaced, not cleared, so repeated loads never duplicate entries.
         _packages = new List<MetroPackageInfo>(); // reset just in case
         Logger.Write("Getting metro package list.");

         // Get a list of Metro Packages
         using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Classes\\Local Settings\\Software\\Microsoft\\Windows\\CurrentVersion\\AppModel\\Repository\\Packages"))
         {
            var names = key.GetSubKeyNames();

            Logger.Write("Found {0} metro packages", names.Length);

            foreach (var name in names)
            {
               Logger.Write("Processing package {0}", name);

               try
               {
                  // Fetch info for each one and log it in the Packages array.
                  using (RegistryKey subkey = key.OpenSubKey(name))
                  {
                     MetroPackageInfo pkg = new MetroPackageInfo();
                     // A missing registry value makes ToString throw. The catch below logs it and
                     // skips only this package.
                     pkg.PackageID = subkey.GetValue("PackageID").ToString();
                     pkg.PackageRootFolder = subkey.GetValue("PackageRootFolder").ToString();
                     string discoveredName = subkey.GetValue("DisplayName").ToString();
                     if (!discoveredName.Contains("ms-resource"))
                     {
                        pkg.DisplayName = discoveredName;
                     }
                     else
                     {
                        pkg.DisplayName = GetName(pkg.PackageRootFolder, discoveredName, pkg.PackageID);
                     }
                     pkg.Image = GetMetroImage(pkg);
                     pkg.Icon = GetMetroIcon(pkg);

                     // PackageID is split at its first and last underscore. For
                     // "Porthole.Beta_1.9.2500.0_x86__57ysxqrxxyrxc", packageName is "Porthole.Beta" and
                     // publisherId is "57ysxqrxxyrxc", giving TempStorageFolder
                     // "Porthole.Beta_57ysxqrxxyrxc".
                     int start = pkg.PackageID.IndexOf("_");
                     string packageName = pkg.PackageID.Substring(0, start);

                     int lastIndex = pkg.PackageID.LastIndexOf("_") + 1;
                     string publisherId = pkg.PackageID.Substring(lastIndex);

                     pkg.TempStorageFolder = string.Format("{0}_{1}", packageName, publisherId);

                     _packages.Add(pkg);
                  }
               }
               catch (Exception ex)
               {
                  Logger.Write("Unable to parse subkey {0}: {1}", name, ex);
               }
            }
         }
      }

      /// <summary>
      /// Reads packages from the manifests under the WindowsApps folder instead of the registry.
      /// Folders without AppxManifest.xml are skipped.
      /// </summary>
      internal static void LoadPackagesEx()
      {
         Logger.Write("Loading metro packages.");
         // The image map is built before any package so GetMetroImage and GetMetroIcon can look
         // names up.
         BuildImageMap();
         _packages = new List<MetroPackageInfo>(); // reset just in case
         Logger.Write("Getting metro package list.");

         // Get a list of Metro Packages
         string[] packageDirectories = Directory.GetDirectories(@"c:\program files\WindowsApps\");
         Logger.Write("Found {0} metro packages", packageDirectories.Length);

         // Iterate through the package list
         foreach (var packageDirectory in packageDirectories)
         {
            Logger.Write("Processing package {0}", packageDirectory);

            // attempt to get attributes from AppXManifest file
            if (System.IO.File.Exists(packageDirectory + @"\AppxManifest.xml"))
            {
               try
               {
                  XmlDocument packageXml = new XmlDocument();
                  packageXml.Load(packageDirectory + @"\AppxManifest.xml");
                  // A continue inside the try still moves on to the next directory, so manifests
                  // without an Application element add no package.
                  if (packageXml.GetElementsByTagName("Application").Count < 1) continue;  // Some packages don't have an Application tag and are not affiliated with audio. Skip these.

                  var discoveredName = packageXml.GetElementsByTagName("DisplayName")[0].InnerText;
                  var discoveredIdentity = packageXml.GetElementsByTagName("Identity")[0].Attributes["Name"].Value;
                  var discoveredLogo = packageXml.GetElementsByTagName("Logo")[0].InnerText;
                  var nameOut = "";
                  var executableID = "Application";  // default value before attempting to parse

                  // Get the Executable name. As these Windows Store Applications are Win 10+ (1511+) we're using UWP AppContainers now.
                  // Thus use the Application node's id, OR use the more modern "Executable" attribute if present.
                  executableID = packageXml.GetElementsByTagName("Application")[0].Attributes["Id"].Value;
                  // When the Application node has an Executable attribute, it replaces the Id
                  // value read just above.
                  if (packageXml.GetElementsByTagName("Application")[0].Attributes["Executable"] != null)
                  {
                     executableID = packageXml.GetElementsByTagName("Application")[0].Attributes["Executable"].InnerText;
                  }

                  // Resolved ms-resources
                  if (!discoveredName.Contains("ms-resource"))
                  {
                     nameOut = discoveredName;
                  }
                  else  // if multiple tiles are affiliated with this application, e.g., "Player View", etc, attempt to obtain the correct DisplayName node
                  {
                     // If we don't find a display element with DisplayName attribute, then we'll just let this fall to the catch-all which will extrapolate a name from
                     // the msresource, e.g., "ms-resourceTunein-104981-u/AppName" as TuneIn
                     if (packageXml.GetElementsByTagName("Application").Count > 1)
                     {
                        // Iterate through all the Application nodes, found ones that have display names assigned.
                        foreach (XmlElement applicationNode in packageXml.GetElementsByTagName("Application"))
                        {
                           discoveredName = applicationNode.GetElementsByTagName("uap:VisualElements")[0].Attributes["DisplayName"].Value;
                           if (discoveredName.Contains("AppName"))
                           {
                              // A DisplayName resource ending in AppName is looked up under
                              // AppTitle instead.
                              discoveredName = discoveredName.Replace("AppName", "AppTitle");
                           }
                           nameOut = GetName(packageDirectory, discoveredName, discoveredIdentity);
                        }
                     }
                     nameOut = GetName(packageDirectory, discoveredName, discoveredIdentity);
                  }

                  MetroPackageInfo pkg = new MetroPackageInfo();
                  pkg.PackageID = discoveredIdentity;
                  pkg.PackageRootFolder = packageDirectory;
                  pkg.DisplayName = nameOut;
                  // Path.Combine joins the manifest's relative Logo path onto the package folder.
                  pkg.LogoPath = Path.Combine(packageDirectory, discoveredLogo);
                  pkg.ExeID = executableID; // For future

                  pkg.Image = GetMetroImage(pkg);
                  pkg.Icon = GetMetroIcon(pkg);

                  // Metro packages live in ProcessName bwith a path in the followin form:
                  //  C:\Program Files\WindowsApps\Porthole.Beta_1.9.2500.0_x86__57ysxqrxxyrxc\Porthole.exe
                  //  C:\Program Files\WindowsApps\SpotifyAB.SpotifyMusic_1.9.2.791.g41c298f5_x86__2p29v6kracfwe\Spotify.exe

                  DirectoryInfo dirinfo = new DirectoryInfo(packageDirectory);
                  string directoryname = dirinfo.Name;

                  // The text after the folder name's last underscore is paired with the manifest
                  // Identity name. For
                  // "SpotifyAB.SpotifyMusic_1.9.2.791.g41c298f5_x86__2p29v6kracfwe" this is
                  // "2p29v6kracfwe", giving "SpotifyAB.SpotifyMusic_2p29v6kracfwe".
                  int lastIndex = directoryname.LastIndexOf("_") + 1;
                  string publisherId = directoryname.Substring(lastIndex);

                  pkg.TempStorageFolder = string.Format("{0}_{1}", pkg.PackageID, publisherId);

                  _packages.Add(pkg);
               }
               catch (Exception e)
               {
                  Logger.Write("Exception loading package details: {0}", e);
                  continue;
               }
            }
         }
      }

      // Extract a Metro app name based on a string containing a ms-resource attribute.
      static string GetName(string dir, string name, string identity)
      {
         try
         {
            // The builder's capacity of 1024 characters is passed as the output buffer length.
            StringBuilder outString = new StringBuilder(1024);

            if (SHLoadIndirectString("@{" + Path.GetFileName(dir) + "? ms-resource://" + identity + "/resources/" +
                                     name.Split(':')[1] + "}", outString, outString.Capacity, IntPtr.Zero) == 0)
            {
               // A zero HRESULT with an empty result still counts as unresolved, so the fixed
               // backup names are tried.
               if (outString.Length == 0)
               {
                  return GetMetroBackupName(identity);
               }

               return outString.ToString();
            }
         }
         catch (AccessViolationException)
         {
            // OK.
         }

         // A non-zero HRESULT or an access violation gives an empty name. Empty names are never
         // matched on display name.
         return "";
      }

      /// <summary>
      /// Only the ZuneMusic identity has a fixed fallback. Any other identity gives an empty name.
      /// </summary>
      static string GetMetroBackupName(string identity)
      {
         if (identity.Contains("Microsoft.ZuneMusic"))
         {
            return "Groove Music";
         }

         return "";
      }

      /// <summary>
      /// Matches a process command line, or the optional auxiliary string, against the loaded
      /// packages. It returns null when nothing matches. If nothing has been loaded yet, it loads
      /// from the registry.
      /// </summary>
      internal static MetroPackageInfo GetMetroDataFromCommandLine(string commandLine, string sAuxString = null)
      {
         Logger.Write("GetMetroDataFromCommandLine \"{0}\", \"{1}\"", commandLine, sAuxString);
         if (_packages == null)
         {
            LoadPackages();
         }

         string sToCheck = null;
         // Only the auxiliary string is compared as given; the command line and names are
         // lowercased per package so the match ignores case.
         if (sAuxString != null) sToCheck = sAuxString.ToLower();

         foreach (MetroPackageInfo pkg in _packages)
         {
            string sCommandLine = commandLine.ToLower();

            // An empty display name is skipped because every string contains "", so it would match
            // any command line.
            if (pkg.DisplayName != "")
            {
               string displayNameLower = pkg.DisplayName.ToLower();
               string displayNameLowerNoSpaces = displayNameLower.Replace(" ", string.Empty).ToLower();

               if ((sCommandLine.Contains(displayNameLower)) || (sCommandLine.Contains(displayNameLowerNoSpaces)))
               {
                  return pkg;
               }

               if (!string.IsNullOrEmpty(sToCheck))
               {
                  if ((sToCheck.Contains(displayNameLower)) || (sToCheck.Contains(displayNameLowerNoSpaces)))
                  {
                     return pkg;
                  }
               }
            }

            // If no display name matched, the package ID is tried. Packages are checked in list
            // order and the first hit wins.
            if (sCommandLine.Contains(pkg.PackageID.ToLower()))
            {
               return pkg;
            }
         }

         return null;
      }

      internal static List<MetroPackageInfo> _packages;
      internal static Dictionary<string, string> _imageMap;

      //This really doesn't need to be a dictionary anymore but I've done it this way so that we can control the mapping of some names if needed, e.g., with Spotify app, we 
      //should use the spotify app icon from /metro-icons, however the package.DisplayName is "Spotify Music" so until we rename the icon, this lookup accounts for this, and returns a 
      //known name.
      internal static void BuildImageMap()
      {
         // A fresh dictionary each load keeps the Add calls from throwing on keys that already
         // exist.
         _imageMap = new Dictionary<string, string>();

         // mapping =   <dictionary key programmatically derived from package.xml>    ,   <existing facility for matching on icons, e.g., /metro-icons/<mappedName>-full.png conventional name>
         _imageMap.Add("Groove Music", "app-groove");
         _imageMap.Add("Zune Music Player", "app-groove");
         _imageMap.Add("TuneIn Radio", "app-tunein");
         _imageMap.Add("iHeartRadio", "app-iheartradio");
         _imageMap.Add("Pandora", "app-pandora");
      }

      // Fetch an icon for SA3 of a Metro Package.
      internal static Icon GetMetroIcon(MetroPackageInfo pkg)
      {
         try
         {
            string selectValue;
            // A null DisplayName makes ContainsKey throw. The catch then logs without a name and
            // returns null.
            if (_imageMap.ContainsKey(pkg.DisplayName))
            {
               selectValue = _imageMap[pkg.DisplayName];
            }
            else
            {
               // Any name not in the map gets the generic picture, so every package can still show
               // an image.
               selectValue = "app-generic";
            }

            // The icon is read from a pack URI resource embedded in the SymeZa.Hijacker
            // assembly. A missing resource ends in the catch and a null icon.
            var stream = Application.GetResourceStream(new Uri(string.Format("pack://application:,,,/SymeZa.Hijacker;component/source/apphijack/metro-icons/{0}-full.ico", selectValue))).Stream;
            Icon icon = new Icon(stream);
            stream.Close();
            stream.Dispose();
            return icon;
         }
         catch (Exception e)
         {
            if (pkg.DisplayName != null)
            {
               Logger.Write("Couldn't load icon {0}: {1}", pkg.DisplayName, e);
            }
            else
            {
               Logger.Write("Couldn't load icon: {0}", e);
            }

            return null;
         }
      }

      // Fetch an image for SA3 of a Metro Package.
      internal static ImageSource GetMetroImage(MetroPackageInfo pkg)
      {
         try
         {
            string selectValue;
            if (_imageMap.ContainsKey(pkg.DisplayName))
            {
               selectValue = _imageMap[pkg.DisplayName];
            }
            else
            {
               selectValue = "app-generic";
            }

            var stream = Application.GetResourceStream(new Uri(string.Format("pack://application:,,,/SymeZa.Hijacker;component/source/apphijack/metro-icons/{0}-full.png", selectValue))).Stream;
            BitmapImage icon = new BitmapImage();
            icon.BeginInit();
            icon.CacheOption = BitmapCacheOption.OnLoad;
            icon.StreamSource = stream;
            icon.EndInit();
            stream.Close();
            stream.Dispose();
            return icon;
         }
         catch (Exception e)
         {
            if (pkg.DisplayName != null)
            {
               Logger.Write("Couldn't load image {0}: {1}", pkg.DisplayName, e);
            }
            else
            {
               Logger.Write("Couldn't load image: {0}", e);
            }

            return null;
         }
      }
   }
}
