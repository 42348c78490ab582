/*
 * Runs the configuration host's own nested self-test class with the console redirected, then
 * compares its printed lines with the rows Install loads. A second test checks that names with no
 * row give a null response rather than a fault.
 */
using System;
using System.IO;
using System.ServiceModel;
using Trade.ConfigServiceContract;
using Trade.ConfigServiceDataContract;
using Xunit;

namespace Trade.Tests
{
    public class ConfigServiceTests
    {
        [Fact]
        public void TheHostsSelfTestsReadTheConfigurationRows()
        {
            StandIn.StartConfigHost();
            object client = StandIn.Nested("ConfigTestClient");
            // The real console is restored in finally so that, even if a self-test throws, later
            // tests do not write into this buffer.
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                client.GetType().GetMethod("RunClientTest").Invoke(client, null);
                client.GetType().GetMethod("RunBsTest").Invoke(client, null);
            }
            finally
            {
                Console.SetOut(console);
            }

            // RemoveEmptyEntries drops the empty string that the final newline would leave at the
            // end of the split.
            string[] lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[]
            {
                "Test Success", " Current DOTNET_CLIENT-> BS = DOTNET_BS",
                "Test Success", " Current DOTNET_BS-> OPS = DOTNET_OPS", " Current DOTNET_BS-> DBHost = localhost"
            }, lines);
        }

        [Fact]
        public void AClientNameWithNoRowGetsNull()
        {
            StandIn.StartConfigHost();
            var factory = new ChannelFactory<IConfigService>("ConfigService");
            IConfigService service = factory.CreateChannel();

            Assert.Null(service.GetClientConfig(new ClientConfigRequest { ClientName = "NO_SUCH_CLIENT" }));
            Assert.Null(service.GetBSConfig(new BSConfigRequest { BSName = "NO_SUCH_BS" }));
        }
    }
}
