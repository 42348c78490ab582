/*
 * Runs the configuration service in a console window, self-tests it, and lets the operator restart
 * it. Each pass of Main's loop creates a ConfigHost, opens the service at the host-name address on
 * port 7000, runs both client tests against it, and then waits for a key. The using block disposes
 * the host before any restart, so the next pass can open the same address again.
 */
using System;
using System.ServiceModel;
using Trade.ConfigServiceImplementation;
using Trade.Utility;
using System.ServiceModel.Description;

namespace Trade.ConfigServiceConsoleHost
{
    partial class ConfigService_ConsoleHost
    {
        [STAThread]
        static void Main(string[] args)
        {
            Console.SetWindowSize(Console.LargestWindowWidth - 30, Console.LargestWindowHeight - 30);
            Console.Title = ".NET StockTrader Configuration Service Host";
            bool restart = true;
            while (restart)
            {
                using (ConfigHost host = new ConfigHost())
                {
                    try
                    {
                        // If opening fails, the tests are skipped and the exception is logged, but
                        // the restart prompt still appears.
                        host.startUp();
                        Console.WriteLine(" {0} is started.", Console.Title);
                        Console.WriteLine();

                        Console.ForegroundColor = ConsoleColor.Yellow;
                        Console.WriteLine(" Running Tests for {0}", Console.Title);
                        Console.WriteLine();
                        ConfigTestClient client = new ConfigTestClient();
                        client.RunClientTest();
                        client.RunBsTest();

                        Console.WriteLine();
                    }
                    catch (Exception e) 
                    {
                        StockTraderUtility.Logger.WriteException(e);
                    }
                    Console.WriteLine("Press Enter to quit or Ctrl+R to restart");
                    restart = WaitForRestart();
                }
            }
        }

        static bool WaitForRestart()
        {
            // Wait for Control+R, Enter or Escape
            while (true)
            {
                // Blanks column 0 and returns the cursor there, so the echo of each ignored key is
                // overwritten rather than piling up on the line.
                Console.CursorLeft = 0;
                Console.Write(' ');
                Console.CursorLeft = 0;
                ConsoleKeyInfo k = Console.ReadKey();
                // Tests the Control bit by masking, so Ctrl+R still counts when Shift or Alt is
                // also held.
                if ((ConsoleModifiers.Control & k.Modifiers) != 0
                    && k.Key == ConsoleKey.R)
                {
                    return true;
                }
                if (k.Key == ConsoleKey.Enter || k.Key == ConsoleKey.Escape)
                {
                    return false;
                }
            }
        }
        class ConfigHost : IDisposable
        {
            ServiceHost host;
            public void startUp()
            {
                // Setting dynamic values for URLs...for test env only
                string hostName = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).HostName;

                ConfigServiceConfigurationSettings.Settings s = new ConfigServiceConfigurationSettings.Settings();
                Uri baseAddress = new Uri("http://" + hostName + ":7000/tradeconfigservice");
                host = new ServiceHost(typeof(ConfigService), baseAddress);
                // Called before Open, because a ServiceHost's description can no longer take
                // changes once the host is opened.
                StockTraderUtility.DescribeService(host);
                host.Open();

            }

            public void Dispose()
            {
                if (host != null)
                {
                    host.Abort();
                    host.Close();
                }
            }
        }
    }
}
