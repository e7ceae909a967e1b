// STAND-IN: replaces the maker's update and licence web service and its client, which can't be had here.
// Its "service" is the folder named by the environment variable ALDENO_UPDATE_DIR, holding update packages
// SU<version>.zip and, beside one, an optional SU<version>.txt with its update message.
// The maintenance plan (AMP) check is a licence check: this stand-in always refuses it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using aldenoCore.Classes.AldenoTool;

namespace aldenoCore
{
    /// <summary>
    /// Stand-in client of the update and licence web service, serving the packages of ALDENO_UPDATE_DIR.
    /// </summary>
    public class AldenoServiceClient : IDisposable
    {
        public static AldenoServiceClient CreateClient()
        {
            return new AldenoServiceClient();
        }

        /// <summary>
        /// Always a day before now, whatever the key: the maintenance plan is never current here.
        /// </summary>
        public DateTime GetAmpExpiration(string licenseKey)
        {
            return DateTime.UtcNow.AddDays(-1);
        }

        /// <summary>
        /// The newest package of that major version, or an info without a Version when there is none.
        /// </summary>
        public AldenoUpdateInfo GetLatestVersion(string licenseKey, string language, int majorVersion)
        {
            var newest = GetPackages(majorVersion).LastOrDefault();
            return newest.Value == null ? new AldenoUpdateInfo() : CreateInfo(newest.Value);
        }

        /// <summary>
        /// The newest package of the major version that is newer than the current version, open for reading; null when there is none.
        /// </summary>
        public AldenoUpdateStream GetLatestUpdate(AldenoUpdateRequest request)
        {
            var current = new Version(request.CurrentVersion);
            var newest = GetPackages(request.MajorVersion).LastOrDefault(p => p.Key > current);
            if (newest.Value == null)
                return null;
            var path = PackagePath(newest.Value, ".zip");
            return new AldenoUpdateStream
            {
                UpdateInfo = CreateInfo(newest.Value),
                UpdateSizeBytes = new FileInfo(path).Length,
                UpdateData = File.OpenRead(path)
            };
        }

        /// <summary>
        /// Leaves open the streams it handed out.
        /// </summary>
        public void Dispose()
        {
        }

        private static string PackagePath(string version, string extension)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("ALDENO_UPDATE_DIR"), "SU" + version + extension);
        }

        // the versions of the packages SU<version>.zip of that major version, oldest first
        private static IEnumerable<KeyValuePair<Version, string>> GetPackages(int majorVersion)
        {
            var packages = new List<KeyValuePair<Version, string>>();
            foreach (var file in Directory.GetFiles(Environment.GetEnvironmentVariable("ALDENO_UPDATE_DIR"), "SU*.zip"))
            {
                var text = Path.GetFileNameWithoutExtension(file).Substring(2);
                Version version;
                if (Version.TryParse(text, out version) && version.Major == majorVersion)
                    packages.Add(new KeyValuePair<Version, string>(version, text));
            }
            return packages.OrderBy(p => p.Key);
        }

        private static AldenoUpdateInfo CreateInfo(string version)
        {
            var messagePath = PackagePath(version, ".txt");
            return new AldenoUpdateInfo
            {
                Version = version,
                UpdateMessage = File.Exists(messagePath) ? File.ReadAllText(messagePath) : string.Empty
            };
        }
    }
}

namespace aldenoCore.Classes.AldenoTool
{
    public class AldenoUpdateInfo
    {
        public string Version { get; set; }
        public string UpdateMessage { get; set; }
    }

    public class AldenoUpdateRequest
    {
        public string RegistrationKey { get; set; }
        public string CurrentVersion { get; set; }
        public string Language { get; set; }
        public int MajorVersion { get; set; }
    }

    public class AldenoUpdateStream
    {
        public AldenoUpdateInfo UpdateInfo { get; set; }
        public long UpdateSizeBytes { get; set; }
        public Stream UpdateData { get; set; }
    }
}
