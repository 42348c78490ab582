/*
 * Runs a WS-Trust security token service in a console window and lets the operator restart it
 * without leaving the process. Main loops, creating a fresh ActiveSTSConsoleHost on each pass.
 * start reads the issuer name from app settings, sets up the token handlers and the STS type, and
 * opens a WSTrustServiceHost on port 9001 under the machine's DNS host name. A failed start is
 * logged, and the loop still waits for a key. The using block disposes the host before any
 * restart, so the old listener is shut down before the next Open.
 */
using System;
using System.ServiceModel;
using Trade.ActiveStsImplementation;
using Microsoft.IdentityModel.Configuration;
using System.Configuration;
using Microsoft.IdentityModel.Protocols.WSTrust;
using System.Net;
using Trade.Utility;
using System.IdentityModel.Selectors;
using Microsoft.IdentityModel.Tokens;

namespace Trade.ActiveStsConsole
{
    class ActiveSTS_ConsoleHost
    {
        [STAThread]
        static void Main(string[] args)
        {
            System.Console.Clear();
            // This runs outside the try block, so an exception here ends the program instead of
            // being logged.
            System.Console.SetWindowSize(System.Console.LargestWindowWidth - 30, System.Console.LargestWindowHeight - 30);
            System.Console.Title = ".NET StockTrader Active STS Host";

            bool continueExecution = true;
            while (continueExecution)
            {
                using (ActiveSTSConsoleHost secureStsHost = new ActiveSTSConsoleHost())
                {
                    try
                    {

                        secureStsHost.start();
                        System.Console.WriteLine(" {0} is started\n", System.Console.Title);

                    }
                    catch (Exception ex)
                    {
                        StockTraderUtility.Logger.WriteException(ex);
                    }

                    System.Console.WriteLine("Press Enter to quit or Ctrl+R to restart");
                    // True only for Ctrl+R. Leaving the using block disposes the current host
                    // before the loop builds a new one.
                    continueExecution = WaitForRestart();
                }
            }
        }

        static private bool WaitForRestart()
        {
            ConsoleKeyInfo cki;
            do
            {
                // ReadKey echoes the pressed key, so each pass blanks column 0 to keep stray
                // echoed characters off the line.
                System.Console.CursorLeft = 0;
                System.Console.Write(' ');
                System.Console.CursorLeft = 0;

                cki = System.Console.ReadKey();
                if ((cki.Modifiers & ConsoleModifiers.Control) != 0 && cki.Key == ConsoleKey.R)
                {
                    return true;
                }
            } while (cki.Key != ConsoleKey.Enter && cki.Key != ConsoleKey.Escape);

            return false;
        }

        public class ActiveSTSConsoleHost : IDisposable
        {
            /// <summary>
            /// Stays null if start throws before the host is constructed, for example during the
            /// DNS lookup. Dispose checks for that case.
            /// </summary>
            ServiceHost serviceHost;

            public void start()
            {

                string issuerName = ConfigurationManager.AppSettings["IssuerName"];
                // create new configuration object
                SecurityTokenServiceConfiguration config = new SecurityTokenServiceConfiguration(issuerName);
                config.SecurityTokenHandlers.AddOrReplace(new CustomUsernameTokenHandler());
                // inject our custom STS class
                config.SecurityTokenService = typeof(CustomSecurityTokenService);
                SecurityTokenHandlerCollection actAsTokenHandlers = config.SecurityTokenHandlerCollectionManager[SecurityTokenHandlerCollectionManager.Usage.ActAs];
                // Tokens handled under ActAs skip the audience URI check, and their issuers are
                // named by SimpleIssuerNameRegistry.
                actAsTokenHandlers.Configuration.AudienceRestriction.AudienceMode = AudienceUriMode.Never;
                actAsTokenHandlers.Configuration.IssuerNameRegistry = new SimpleIssuerNameRegistry();
                string hostName = Dns.GetHostName();
                IPHostEntry host = Dns.GetHostEntry(hostName);
                // Uses the name returned by the DNS lookup rather than the bare machine name, so
                // the endpoint address carries that host name.
                string fqdn = host.HostName;
                serviceHost = new WSTrustServiceHost(config, new Uri("http://" + fqdn + ":9001/tradeactivests"));
                
                StockTraderUtility.DescribeService(serviceHost);
                // If Open throws, the exception reaches Main's catch, and Dispose then aborts the
                // faulted host.
                serviceHost.Open();
            }

            public void Dispose()
            {
                if (serviceHost != null)
                {
                    // A host whose Open failed is Faulted, and Close would throw; Abort releases it.
                    if (serviceHost.State == CommunicationState.Faulted)
                        serviceHost.Abort();
                    else
                        serviceHost.Close();
                }
            }
        }
    }
}
