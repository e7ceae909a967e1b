/*
 * Holds one shared set of server settings. ReInitialize first reads the provider and the SQL
 * Server location from the registry. It then loads the cached values through AldenoDatabase from
 * the Name/Value rows of the Settings table. Callers change ServerVersion or ClientVersion and
 * call SaveCacheToDB, which reloads the table, updates or adds each row, and saves it. Until
 * ReInitialize runs, the provider is AldenoDb, its default.
 */
using System;
using System.Data;
using System.Linq;
using aldenoCore.Data;
using aldenoCore.Install;

namespace aldenoCore.Settings
{
    /// <summary>
    /// The server's settings: the database from the registry, the rest cached from the Settings table.
    /// </summary>
    public class ServerSettings
    {
        public static readonly ServerSettings Instance = new ServerSettings();

        private const string settingsTableName = "Settings";

        #region Registry

        public AldenoDatabaseProviderSelection SelectedDatabaseProvider { get; private set; }
        public string MsSqlServerAddress { get; private set; }
        public string MsSqlServerDatabaseName { get; private set; }

        #endregion // Registry

        #region Cache

        public string LicenseKey { get; private set; }
        public string ServerVersion { get; set; }
        public string ClientVersion { get; set; }
        public bool WorkflowEnabled { get; private set; }

        #endregion // Cache

        /// <summary>
        /// Reads the registry key and the Settings table again.
        /// </summary>
        public void ReInitialize()
        {
            AldenoDatabaseProviderSelection provider;
            // A missing or unknown value makes TryParse fail, which leaves provider at its
            // default, AldenoDb.
            Enum.TryParse(AldenoServerInstall.ReadValue("DatabaseProvider"), out provider);
            SelectedDatabaseProvider = provider;
            MsSqlServerAddress = AldenoServerInstall.ReadValue("MsSqlServerAddress");
            MsSqlServerDatabaseName = AldenoServerInstall.ReadValue("MsSqlServerDatabaseName");

            // The table loads only after the registry properties above are set, because
            // AldenoDatabase reads them to choose the store.
            var settings = AldenoDatabase.LoadTable(settingsTableName);
            bool workflowEnabled;
            LicenseKey = GetValue(settings, "LicenseKey");
            ServerVersion = GetValue(settings, "ServerVersion");
            ClientVersion = GetValue(settings, "ClientVersion");
            // Only text that bool.TryParse accepts as true, such as "True", enables workflow; a
            // missing row or "yes" gives false. SaveCacheToDB writes "True" or "False", which
            // parse back.
            WorkflowEnabled = bool.TryParse(GetValue(settings, "WorkflowEnabled"), out workflowEnabled) && workflowEnabled;
        }

        /// <summary>
        /// Writes the cached values back to the Settings table, adding a row that is missing.
        /// </summary>
        public void SaveCacheToDB()
        {
            // With AldenoDb, SaveTable writes the table's whole DataSet, so the file's other
            // tables are written back with it.
            var settings = AldenoDatabase.LoadTable(settingsTableName);
            SetValue(settings, "LicenseKey", LicenseKey);
            SetValue(settings, "ServerVersion", ServerVersion);
            SetValue(settings, "ClientVersion", ClientVersion);
            SetValue(settings, "WorkflowEnabled", WorkflowEnabled.ToString());
            AldenoDatabase.SaveTable(settings);
        }

        private static DataRow FindRow(DataTable settings, string name)
        {
            return settings.Rows.Cast<DataRow>().FirstOrDefault(row => (string)row["Name"] == name);
        }

        private static string GetValue(DataTable settings, string name)
        {
            var row = FindRow(settings, name);
            return row == null ? null : row["Value"] as string;
        }

        private static void SetValue(DataTable settings, string name, string value)
        {
            var row = FindRow(settings, name);
            // Rows.Add fills columns by position, so the table needs Name first and Value second.
            if (row == null)
                settings.Rows.Add(name, value);
            else
                row["Value"] = value;
        }
    }
}
