/*
 * Before each test, builds a temporary data folder holding sybeLix.edb with Settings and Users
 * tables, and points the server's registry key at that folder. It then reloads the settings and
 * the DAO. The tests check password hashing, the settings round trip and the data folder path;
 * Dispose removes the key and the folder. xUnit creates a new instance for each test, so every
 * test starts from the same database.
 */
using System;
using System.Data;
using System.IO;
using aldenoCore.Cryptography;
using aldenoCore.Ext;
using aldenoCore.Settings;
using aldenoServerDataAccess;
using Microsoft.Win32;
using Xunit;

namespace lanroDor.Tests
{
    /// <summary>
    /// The login job and the settings the update records, on a sybeLix.edb in a temporary data folder.
    /// </summary>
    public class LoginTests : IDisposable
    {
        private const string registryKeyPath = @"SOFTWARE\sybeLix\5\Server";
        private readonly string _dataDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public LoginTests()
        {
            Directory.CreateDirectory(_dataDir);
            using (var key = Registry.LocalMachine.CreateSubKey(registryKeyPath))
            {
                key.SetValue("DataDir", _dataDir);
                // Without DatabaseProvider, ReInitialize falls back to AldenoDb, so the tests read
                // the edb file and not SQL Server.
                key.DeleteValue("DatabaseProvider", false);
            }

            var dataSet = new DataSet("sybeLix");
            var settings = dataSet.Tables.Add("Settings");
            // SetValue adds rows by position, so Name must come before Value.
            settings.Columns.Add("Name");
            settings.Columns.Add("Value");
            settings.Rows.Add("ServerVersion", "5.0.1");
            var users = dataSet.Tables.Add("Users");
            users.Columns.Add("UserId", typeof(int));
            users.Columns.Add("PasswordHash");
            users.Rows.Add(1, PasswordHasher.ComputePasswordHash("s3cret"));
            // WriteSchema keeps the column types, so UserId reads back as an int.
            dataSet.WriteXml(Path.Combine(_dataDir, "sybeLix.edb"), XmlWriteMode.WriteSchema);

            // This must follow the write, because it reads the registry values set above and loads
            // Settings from the new file.
            ServerSettings.Instance.ReInitialize();
            AldenoServerDataMaster.InitializeDAOInstances();
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(registryKeyPath, false);
            Directory.Delete(_dataDir, true);
        }

        [Fact]
        public void OnlyTheAdministratorsPasswordMatches()
        {
            var user = UserDAO.Instance.RetrieveUser(1, false);

            Assert.Equal(user.PasswordHash, PasswordHasher.ComputePasswordHash("s3cret"));
            Assert.NotEqual(user.PasswordHash, PasswordHasher.ComputePasswordHash("S3cret"));
            Assert.NotEqual(user.PasswordHash, PasswordHasher.ComputePasswordHash(""));
        }

        [Fact]
        public void SaveCacheToDBKeepsTheVersionsAcrossReInitialize()
        {
            Assert.Equal("5.0.1", ServerSettings.Instance.ServerVersion);
            ServerSettings.Instance.ServerVersion = "5.2.0";
            ServerSettings.Instance.ClientVersion = "5.2.3";
            ServerSettings.Instance.SaveCacheToDB();

            // Reloading reads the file that SaveCacheToDB rewrote, so the asserts prove the values
            // reached storage and not only the cache.
            ServerSettings.Instance.ReInitialize();

            Assert.Equal("5.2.0", ServerSettings.Instance.ServerVersion);
            Assert.Equal("5.2.3", ServerSettings.Instance.ClientVersion);
        }

        [Fact]
        public void DataDirEndsInASeparatorOrIsEmptyWhenMissing()
        {
            Assert.Equal(_dataDir + Path.DirectorySeparatorChar, DirectoryExt.GetSybeLixDataDir());
            Assert.Equal(Path.Combine(_dataDir, "ClientUpdates"), DirectoryExt.GetClientUpdatesLocation());
            Assert.True(Directory.Exists(Path.Combine(_dataDir, "ClientUpdates")));

            using (var key = Registry.LocalMachine.CreateSubKey(registryKeyPath))
                key.DeleteValue("DataDir");

            Assert.Equal("", DirectoryExt.GetSybeLixDataDir());
        }
    }
}
