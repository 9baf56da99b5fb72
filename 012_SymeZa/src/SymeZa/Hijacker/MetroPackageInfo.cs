using System.Drawing;
using System.Windows.Media;

namespace SymeZa.Hijacker
{
   /// <summary>
   /// One Windows Store package as MetroPackages reads it: its identity, folders, display name
   /// and pictures.
   /// </summary>
   class MetroPackageInfo
   {
      public string PackageID { get; set; }
      public string PackageRootFolder { get; set; }
      public string DisplayName { get; set; }
      public string LogoPath { get; set; }
      public string ExeID { get; set; }
      public string TempStorageFolder { get; set; }
      public ImageSource Image { get; set; }
      public Icon Icon { get; set; }
   }
}
