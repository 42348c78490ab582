/*
 * Answers the configuration service's two lookups with one parameterized query each, both run
 * through ReadRow; a name with no matching row gives a null response instead of an error. The
 * connection string is a static field that only the Settings constructor sets, so a Settings
 * instance must be created before the first lookup, or the field is still null.
 */
using System.Data.SqlClient;
using Trade.ConfigServiceConfigurationSettings;
using Trade.ConfigServiceContract;
using Trade.ConfigServiceDataContract;

namespace Trade.ConfigServiceImplementation
{
    /// <summary>
    /// Answers from the configuration tables in StockTraderDB; null where no row matches.
    /// </summary>
    public class ConfigService : IConfigService
    {
        public ClientConfigResponse GetClientConfig(ClientConfigRequest request)
        {
            string[] row = ReadRow("SELECT BSNAME FROM CLIENTCONFIG WHERE CLIENTNAME = @name", request.ClientName);
            return row == null ? null : new ClientConfigResponse { BSName = row[0] };
        }

        public BSConfigResponse GetBSConfig(BSConfigRequest request)
        {
            string[] row = ReadRow("SELECT OPSNAME, DBHOSTNAME FROM BSCONFIG WHERE BSNAME = @name", request.BSName);
            return row == null ? null : new BSConfigResponse { OPSName = row[0], DBHostName = row[1] };
        }

        /// <summary>
        /// Opens a new connection for each call and returns only the first row, as strings in
        /// select-list order. For example, GetBSConfig reads OPSNAME from index 0 and DBHOSTNAME
        /// from index 1.
        /// </summary>
        private static string[] ReadRow(string sql, string name)
        {
            using (SqlConnection connection = new SqlConnection(Settings.TRADEDB_SQL_CONN_STRING))
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@name", name);
                connection.Open();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                        return null;
                    string[] row = new string[reader.FieldCount];
                    for (int i = 0; i < row.Length; i++)
                        row[i] = reader.GetString(i);
                    return row;
                }
            }
        }
    }
}
