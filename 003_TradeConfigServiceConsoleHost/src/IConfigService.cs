/*
 * Declares the two WCF operations the configuration service exposes; each takes one request
 * message and returns one response.
 */
using System.ServiceModel;
using Trade.ConfigServiceDataContract;

namespace Trade.ConfigServiceContract
{
    [ServiceContract]
    public interface IConfigService
    {
        [OperationContract]
        ClientConfigResponse GetClientConfig(ClientConfigRequest request);

        [OperationContract]
        BSConfigResponse GetBSConfig(BSConfigRequest request);
    }
}
