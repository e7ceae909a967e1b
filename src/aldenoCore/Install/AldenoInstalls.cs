using Microsoft.Win32;

namespace aldenoCore.Install
{
    /// <summary>
    /// The installed sybeLix 5 programs, as their installs recorded them in the registry.
    /// </summary>
    public class AldenoInstalls
    {
        public static readonly AldenoInstalls Instance = new AldenoInstalls();

        private readonly AldenoServerInstall _server = new AldenoServerInstall();

        public AldenoServerInstall Server
        {
            get { return _server; }
        }
    }

    /// <summary>
    /// The sybeLix 5 server's install, read from HKEY_LOCAL_MACHINE\SOFTWARE\sybeLix\5\Server.
    /// </summary>
    public class AldenoServerInstall
    {
        private const string registryKeyPath = @"SOFTWARE\sybeLix\5\Server";

        public string InstallDir
        {
            get { return ReadValue("InstallDir"); }
        }

        /// <summary>
        /// Reads a string value of the server's registry key, or null when it is missing.
        /// </summary>
        public static string ReadValue(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(registryKeyPath))
            {
                return key == null ? null : key.GetValue(name) as string;
            }
        }
    }
}
