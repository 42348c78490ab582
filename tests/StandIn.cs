using System;
using System.Configuration;
using System.Linq;
using System.Reflection;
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
        /// Starts the configuration service host once, through its own ConfigHost.startUp.
        /// </summary>
        public static void StartConfigHost()
        {
            lock (typeof(StandIn))
            {
                if (_configHost != null)
                    return;
                Install();
                _configHost = Nested(typeof(ConfigService), "ConfigHost");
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
        /// Creates an instance of a private class nested in the program class of type's assembly.
        /// </summary>
        public static object Nested(Type type, string name)
        {
            Type program = type.Assembly.GetTypes().Single(t => t.Name.EndsWith("ConsoleHost") && !t.IsNested);
            return Activator.CreateInstance(program.GetNestedType(name, BindingFlags.NonPublic | BindingFlags.Public), true);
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
