/*
 * Checks that the active STS console host, running against a database rebuilt by StandIn.Install,
 * issues a WS-Trust token over basic HTTP for one password and refuses another with a fault. The
 * token's name comes from the request, and its issuer must equal the IssuerName app setting.
 */
using System.Configuration;
using System.ServiceModel;
using Microsoft.IdentityModel.Protocols.WSTrust;
using Trade.ActiveStsConsole;
using Xunit;

namespace Trade.Tests
{
    public class ActiveStsTests
    {
        [Fact]
        public void TheStsIssuesForAGoodPasswordAndRefusesAWrongOne()
        {
            StandIn.Install();
            using (var host = new ActiveSTS_ConsoleHost.ActiveSTSConsoleHost())
            {
                host.start();
                // Opening the host can leave an ambient transaction on this thread, so it is
                // cleared before any later database work here tries to enlist in it.
                StandIn.ClearAmbientTransaction();
                var factory = new ChannelFactory<IWSTrustContract>(new BasicHttpBinding(), "http://localhost:9001/tradeactivests");

                IssuedToken token = factory.CreateChannel().Issue("uid:1", "yyy", "http://localhost/trade");
                Assert.Equal("uid:1", token.Name);
                Assert.Equal(ConfigurationManager.AppSettings["IssuerName"], token.Issuer);

                var refused = Assert.Throws<FaultException<ExceptionDetail>>(() => factory.CreateChannel().Issue("uid:1", "xxx", "http://localhost/trade"));
                Assert.Equal("Unknown user name or wrong password.", refused.Message);
            }
        }
    }
}
