using System;
using Trade.ConfigServiceConfigurationSettings;
using Trade.ConfigServiceContract;
using Trade.ConfigServiceDataContract;

namespace Trade.Client.Example
{
    /// <summary>
    /// Asks the running configuration service for this client's business service and then for
    /// that service's settings, both through the one cached channel of Client.
    /// </summary>
    class Program
    {
        static void Main()
        {
            Client client = new Client(typeof(IConfigService), "ConfigService");

            ClientConfigResponse clientConfig = ((IConfigService)client.Channel).GetClientConfig(new ClientConfigRequest { ClientName = Settings.CLIENT_LABEL });
            Console.WriteLine("{0} -> BS = {1}", Settings.CLIENT_LABEL, clientConfig.BSName);

            BSConfigResponse bsConfig = ((IConfigService)client.Channel).GetBSConfig(new BSConfigRequest { BSName = clientConfig.BSName });
            Console.WriteLine("{0} -> OPS = {1}", clientConfig.BSName, bsConfig.OPSName);
            Console.WriteLine("{0} -> DBHost = {1}", clientConfig.BSName, bsConfig.DBHostName);
        }
    }
}
