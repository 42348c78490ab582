using System;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace Trade.Utility
{
    /// <summary>
    /// Console output shared by the service hosts.
    /// </summary>
    public static class StockTraderUtility
    {
        public static class Logger
        {
            public static void WriteException(Exception e)
            {
                WriteErrorMessage(e.ToString());
            }

            public static void WriteErrorMessage(string message)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(message);
                Console.ForegroundColor = ConsoleColor.Gray;
            }
        }

        /// <summary>
        /// Prints each endpoint of the host: its address, binding and contract.
        /// </summary>
        public static void DescribeService(ServiceHost host)
        {
            foreach (ServiceEndpoint endpoint in host.Description.Endpoints)
            {
                Console.WriteLine(" Endpoint {0} ({1}, {2})", endpoint.Address, endpoint.Binding.Name, endpoint.Contract.Name);
            }
        }
    }
}
