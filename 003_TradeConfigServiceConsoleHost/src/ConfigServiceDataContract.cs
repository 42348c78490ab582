/*
 * Carries the messages of the configuration service's two lookups: a client name yields a
 * business-service name, and that name yields the OPS and database host names. Only properties
 * marked DataMember are serialized.
 */
using System.Runtime.Serialization;

namespace Trade.ConfigServiceDataContract
{
    [DataContract]
    public class ClientConfigRequest
    {
        [DataMember]
        public string ClientName { get; set; }
    }

    [DataContract]
    public class ClientConfigResponse
    {
        [DataMember]
        public string BSName { get; set; }
    }

    [DataContract]
    public class BSConfigRequest
    {
        [DataMember]
        public string BSName { get; set; }
    }

    [DataContract]
    public class BSConfigResponse
    {
        [DataMember]
        public string OPSName { get; set; }

        [DataMember]
        public string DBHostName { get; set; }
    }
}
