using System.Configuration;

namespace Trade.ConfigServiceConfigurationSettings
{
    /// <summary>
    /// The configuration service's settings; the constructor loads them from App.config.
    /// </summary>
    public class Settings
    {
        public const string CLIENT_LABEL = "DOTNET_CLIENT";
        public const string BS_LABEL = "DOTNET_BS";

        public static string TRADEDB_SQL_CONN_STRING;

        public Settings()
        {
            TRADEDB_SQL_CONN_STRING = ConfigurationManager.ConnectionStrings["StockTraderDB"].ConnectionString;
        }
    }
}
