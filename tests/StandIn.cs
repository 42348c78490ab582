using System.Configuration;
using System.Data.SqlClient;
using SetupActions;
using SqlServerStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Trade.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in once, on the port that dbServer names, and rebuilds
    /// StockTraderDB through the program's own SetupAction.
    /// </summary>
    internal static class StandIn
    {
        static StandIn()
        {
            new Server(int.Parse(ConfigurationManager.AppSettings["dbServer"].Split(',')[1])).Start();
        }

        public static void Start()
        {
        }

        public static void Install()
        {
            new SetupAction().Install();
        }

        public static object Scalar(string sql, string name, object value)
        {
            using (var connection = new SqlConnection(ConfigurationManager.ConnectionStrings["StockTraderDB"].ConnectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue(name, value);
                connection.Open();
                return command.ExecuteScalar();
            }
        }
    }
}
