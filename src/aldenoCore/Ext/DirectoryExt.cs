using System.IO;
using aldenoCore.Install;

namespace aldenoCore.Ext
{
    /// <summary>
    /// The server's folders.
    /// </summary>
    public static class DirectoryExt
    {
        /// <summary>
        /// The server's data folder, ending in a directory separator, or "" when the install recorded none.
        /// </summary>
        public static string GetSybeLixDataDir()
        {
            var dataDir = AldenoServerInstall.ReadValue("DataDir");
            if (string.IsNullOrEmpty(dataDir))
                return string.Empty;
            return dataDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? dataDir : dataDir + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// The folder ClientUpdates in the data folder, created when missing.
        /// </summary>
        public static string GetClientUpdatesLocation()
        {
            return Directory.CreateDirectory(Path.Combine(GetSybeLixDataDir(), "ClientUpdates")).FullName;
        }
    }
}
