using System;
using System.Configuration;
using System.Transactions;
using System.Data.SqlClient;
using SetupActions;
using SqlServerStandIn;
using Trade.ConfigServiceImplementation;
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
        private static object _configHost;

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

        /// <summary>
        /// Rebuilds the database and starts the configuration service host once, through its own
        /// ConfigHost.startUp.
        /// </summary>
        public static void StartConfigHost()
        {
            lock (typeof(StandIn))
            {
                Install();
                if (_configHost != null)
                    return;
                _configHost = Nested("ConfigHost");
                _configHost.GetType().GetMethod("startUp").Invoke(_configHost, null);
                ClearAmbientTransaction();
            }
        }

        /// <summary>
        /// Mono's ServiceHost.Open leaves an ambient transaction on the opening thread, which later
        /// SqlConnections on this test thread would try to enlist in.
        /// </summary>
        public static void ClearAmbientTransaction()
        {
            Transaction.Current = null;
        }

        /// <summary>
        /// Creates an instance of a private class nested in the configuration service host's program.
        /// </summary>
        public static object Nested(string name)
        {
            return Activator.CreateInstance(typeof(ConfigService).Assembly.GetType("Trade.ConfigServiceConsoleHost.ConfigService_ConsoleHost+" + name, true), true);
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
