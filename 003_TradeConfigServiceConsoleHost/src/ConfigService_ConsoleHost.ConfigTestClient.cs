/*
 * Self-tests the configuration service by calling it over HTTP as a client. GetUri builds the same
 * host-name address on port 7000 that the console host opens, so the tests reach the in-process
 * service only while the two addresses match. RunClientTest asks for the client entry named by
 * CLIENT_LABEL. RunBsTest repeats that request, then follows the returned BSName into a second
 * lookup and prints the linked OPS and DB host names. Each test owns its own channel factory, logs
 * rather than rethrows any failure, and aborts the factory when done.
 */
using System;
using System.ServiceModel;
using Trade.ConfigServiceContract;
using Trade.ConfigServiceDataContract;
using Trade.ConfigServiceConfigurationSettings;
using Trade.Utility;

namespace Trade.ConfigServiceConsoleHost
{
    partial class ConfigService_ConsoleHost
    {
        /// <summary>
        /// Holds no state; each test builds and tears down its own factory and channel, so the
        /// tests can run in either order and more than once.
        /// </summary>
        class ConfigTestClient
        {
            private Uri GetUri()
            {
                // Resolves the machine's DNS host name, so the address names the host rather than
                // localhost; a failed lookup throws here, inside the calling test's try block.
                string hostName = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).HostName;
                return new Uri("http://" + hostName + ":7000/tradeconfigservice");
            }
            public void RunClientTest()
            {
                //This request uses (Settings object)
                // The binding is set in code, so these tests do not rely on any endpoint entry
                // in the application configuration file.
                ChannelFactory<IConfigService> factory =
                             new ChannelFactory<IConfigService>(new BasicHttpBinding());
                try
                {
                    IConfigService client = factory.CreateChannel(new EndpointAddress(this.GetUri()));
                    // DOTNET_CLIENT should be in the database
                    ClientConfigRequest request = new ClientConfigRequest();
                    request.ClientName = ConfigServiceConfigurationSettings.Settings.CLIENT_LABEL;
                    ClientConfigResponse response = client.GetClientConfig(request);

                    // A null response is turned into an exception so that a missing entry goes
                    // through the same logging path as a transport error.
                    if (response == null)
                        throw new Exception("No DB Entry for " + ConfigServiceConfigurationSettings.Settings.CLIENT_LABEL + ". Run SetupActions.sln to set up the database correctly");

                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("Test Success");
                    Console.WriteLine(" Current DOTNET_CLIENT-> BS = {0}", response.BSName);

                    Console.ForegroundColor = ConsoleColor.Gray;

                }
                catch (Exception e)
                {
                    // Failures are logged and swallowed, so Main still runs the next test and then
                    // shows the restart prompt.
                    StockTraderUtility.Logger.WriteErrorMessage("Error running tests: " + e.ToString());
                }
                finally
                {
                    // Aborting the factory also aborts the channel it made.
                    factory.Abort();
                }

            }

            public void RunBsTest()
            {
                //This request uses (Settings object)
                ChannelFactory<IConfigService> factory =
                             new ChannelFactory<IConfigService>(new BasicHttpBinding());
                try
                {
                    IConfigService client = factory.CreateChannel(new EndpointAddress(this.GetUri()));
                    // DOTNET_CLIENT should be in the database
                    ClientConfigRequest request = new ClientConfigRequest();
                    request.ClientName = ConfigServiceConfigurationSettings.Settings.CLIENT_LABEL;
                    ClientConfigResponse response = client.GetClientConfig(request);

                    if (response == null)
                        throw new Exception("No DB Entry for " + ConfigServiceConfigurationSettings.Settings.CLIENT_LABEL + ". Run SetupActions.sln to set up the database correctly");

                    BSConfigRequest BSrequest = new BSConfigRequest();
                    // The second lookup is keyed by the BSName that the client entry points to, so
                    // it can only run once the first call has returned an entry.
                    BSrequest.BSName = response.BSName;

                    BSConfigResponse BSresponse = client.GetBSConfig(BSrequest);
                    if (BSresponse == null)
                        throw new Exception("No DB Entry for " + ConfigServiceConfigurationSettings.Settings.BS_LABEL + ". Run SetupActions.sln to set up the database correctly");

                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("Test Success");
                    Console.WriteLine(" Current {0}-> OPS = {1}", response.BSName, BSresponse.OPSName);
                    Console.WriteLine(" Current {0}-> DBHost = {1}", response.BSName, BSresponse.DBHostName);

                    Console.ForegroundColor = ConsoleColor.Gray;

                }
                catch (Exception e)
                {
                    StockTraderUtility.Logger.WriteErrorMessage("Error running tests: " + e.ToString());
                }
                finally
                {
                    factory.Abort();
                }

            }
        }
    }
}
