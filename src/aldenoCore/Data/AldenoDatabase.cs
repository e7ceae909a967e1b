using System.Data;
using System.Data.SqlClient;
using System.IO;
using aldenoCore.Ext;
using aldenoCore.Settings;

namespace aldenoCore.Data
{
    public enum AldenoDatabaseProviderSelection
    {
        AldenoDb,
        MsSql
    }

    /// <summary>
    /// Loads and saves a table of the server database: sybeLix.edb in the data folder (AldenoDb),
    /// a DataSet written as XML with its schema, or the SQL Server database of the settings (MsSql).
    /// </summary>
    public static class AldenoDatabase
    {
        #region AldenoDb

        private static string EdbPath
        {
            get { return Path.Combine(DirectoryExt.GetSybeLixDataDir(), "sybeLix.edb"); }
        }

        private static DataSet ReadEdb()
        {
            var dataSet = new DataSet("sybeLix");
            dataSet.ReadXml(EdbPath, XmlReadMode.ReadSchema);
            return dataSet;
        }

        #endregion // AldenoDb

        #region MsSql

        private static SqlConnection CreateConnection()
        {
            return new SqlConnection(new SqlConnectionStringBuilder
            {
                DataSource = ServerSettings.Instance.MsSqlServerAddress,
                InitialCatalog = ServerSettings.Instance.MsSqlServerDatabaseName,
                IntegratedSecurity = true
            }.ConnectionString);
        }

        #endregion // MsSql

        /// <summary>
        /// Loads the whole table.
        /// </summary>
        public static DataTable LoadTable(string tableName)
        {
            if (ServerSettings.Instance.SelectedDatabaseProvider == AldenoDatabaseProviderSelection.AldenoDb)
                return ReadEdb().Tables[tableName];

            using (var connection = CreateConnection())
            using (var adapter = new SqlDataAdapter("SELECT * FROM " + tableName, connection))
            {
                var table = new DataTable(tableName);
                adapter.Fill(table);
                return table;
            }
        }

        /// <summary>
        /// Saves a table that LoadTable returned, with its changed and added rows.
        /// </summary>
        public static void SaveTable(DataTable table)
        {
            if (ServerSettings.Instance.SelectedDatabaseProvider == AldenoDatabaseProviderSelection.AldenoDb)
            {
                table.DataSet.WriteXml(EdbPath, XmlWriteMode.WriteSchema);
                return;
            }

            using (var connection = CreateConnection())
            using (var adapter = new SqlDataAdapter("SELECT * FROM " + table.TableName, connection))
            using (var builder = new SqlCommandBuilder(adapter))
            {
                adapter.Update(table);
            }
        }
    }
}
