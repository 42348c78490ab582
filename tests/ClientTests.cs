/*
 * Exercises the static cache behind Client. Clients for the same contract and endpoint name share
 * one connection object and channel, even when four are built at once. ClearCache makes later
 * clients start a new shared list. Assigning Channel rebuilds only a channel and factory that are
 * no longer open.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using Trade.ConfigServiceContract;
using Trade.ConfigServiceDataContract;
using Xunit;

namespace Trade.Tests
{
    using Client = Trade.Client.Client;

    public class ClientTests
    {
        /// <summary>
        /// The cast works because every channel here was built for IConfigService; the
        /// DOTNET_CLIENT row loaded by Install maps to DOTNET_BS.
        /// </summary>
        private static ClientConfigResponse Ask(IChannel channel)
        {
            return ((IConfigService)channel).GetClientConfig(new ClientConfigRequest { ClientName = "DOTNET_CLIENT" });
        }

        [Fact]
        public void ClientsOfOneContractShareOneAnsweringChannel()
        {
            StandIn.StartConfigHost();
            Client.ClearCache();
            var first = new Client(typeof(IConfigService), "ConfigService");
            var second = new Client(typeof(IConfigService), "ConfigService");

            Assert.Same(first.connection, second.connection);
            Assert.Same(first.Channel, second.Channel);
            Assert.Equal("DOTNET_BS", Ask(second.Channel).BSName);
        }

        [Fact]
        public void ClientsBuiltAtOnceShareOneClientList()
        {
            // Fifty rounds give a race in the cache a chance to show. The barrier of four releases
            // all builds together, and LongRunning gives each task its own thread so the barrier
            // cannot wait on a starved pool.
            for (int round = 0; round < 50; round++)
            {
                Client.ClearCache();
                var start = new Barrier(4);
                Task<Client>[] builds = new Task<Client>[4];
                for (int i = 0; i < builds.Length; i++)
                {
                    builds[i] = Task.Factory.StartNew(() =>
                    {
                        start.SignalAndWait();
                        return new Client(typeof(IConfigService), "ConfigService");
                    }, TaskCreationOptions.LongRunning);
                }

                foreach (Task<Client> build in builds)
                    Assert.Same(builds[0].Result.connection, build.Result.connection);
            }
        }

        [Fact]
        public void TheUserNameConstructorSetsTheFactoryCredentials()
        {
            // No host is started, because the test only reads the user name and password set on
            // the factory and checks that a channel object exists.
            Client.ClearCache();
            var client = new Client(typeof(IConfigService), "ConfigService", "uid:0", "xxx");

            Assert.NotNull(client.Channel);
            Assert.Equal("uid:0", client.connection._connection.Factory.Credentials.UserName.UserName);
            Assert.Equal("xxx", client.connection._connection.Factory.Credentials.UserName.Password);
        }

        [Fact]
        public void AssigningChannelDropsOnlyWhatIsNotOpened()
        {
            StandIn.StartConfigHost();
            Client.ClearCache();
            var client = new Client(typeof(IConfigService), "ConfigService");
            IChannel channel = client.Channel;
            Ask(channel);
            ChannelFactory factory = client.connection._connection.Factory;

            // The channel was opened by Ask just above, so assigning null keeps both the same
            // channel and the same factory.
            client.Channel = null;
            Assert.Same(channel, client.Channel);
            Assert.Same(factory, client.connection._connection.Factory);

            // After both are aborted, the same assignment builds a new factory and channel, and
            // the call to the new channel still gets DOTNET_BS back.
            channel.Abort();
            factory.Abort();
            client.Channel = null;
            Assert.NotSame(channel, client.Channel);
            Assert.NotSame(factory, client.connection._connection.Factory);
            Assert.Equal("DOTNET_BS", Ask(client.Channel).BSName);
        }

        [Fact]
        public void ClearCacheGivesLaterClientsANewClientList()
        {
            // This first client may reuse whatever earlier tests left in the cache, so only
            // clients built after ClearCache are expected to share one connection.
            var before = new Client(typeof(IConfigService), "ConfigService");
            Client.ClearCache();
            var after = new Client(typeof(IConfigService), "ConfigService");

            Assert.NotSame(before.connection, after.connection);
            Assert.Same(after.connection, new Client(typeof(IConfigService), "ConfigService").connection);
        }
    }
}
