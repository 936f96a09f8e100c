/*
 * Client side of the WCF AppConfigService: the client reports the MD5 and length of each external
 * configuration file it has, and receives new contents for the files that differ from the ones
 * stored for its realm.
 */
namespace SolriNix.Common.AppConfigServiceReference {
    using System;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    [DataContract(Namespace="http://schemas.solrinix.de/publicservices")]
    public class ClientStatus {

        [DataMember]
        public string ConfigSource { get; set; }

        /// <summary>
        /// A Guid can carry the 16-byte MD5 digest because both are 128 bits wide.
        /// </summary>
        [DataMember]
        public Guid Md5 { get; set; }

        [DataMember]
        public int Length { get; set; }
    }

    /// <summary>
    /// One replacement sent by the service: the new raw contents for the configuration source it
    /// names.
    /// </summary>
    [DataContract(Namespace="http://schemas.solrinix.de/publicservices")]
    public class UpdateItem {

        [DataMember]
        public string ConfigSource { get; set; }

        [DataMember]
        public byte[] Data { get; set; }
    }

    /// <summary>
    /// The namespace and the Action and ReplyAction strings make up the wire contract, so changing
    /// any of them stops messages matching the service's operation.
    /// </summary>
    [ServiceContract(Namespace="http://schemas.solrinix.de/publicservices", ConfigurationName="AppConfigServiceReference.AppConfigService")]
    public interface AppConfigService {

        [OperationContract(Action="http://schemas.solrinix.de/publicservices/AppConfigService/GetUpdates", ReplyAction="http://schemas.solrinix.de/publicservices/AppConfigService/GetUpdatesResponse")]
        UpdateItem[] GetUpdates(string sourceId, ClientStatus[] clientStatus, string realmName, string realmCredential, string tcpDomainName, string hostName);
    }

    /// <summary>
    /// Endpoint binding and address come in through the constructor, not from an application
    /// configuration section.
    /// </summary>
    public class AppConfigServiceClient : ClientBase<AppConfigService>, AppConfigService {

        public AppConfigServiceClient(Binding binding, EndpointAddress remoteAddress) :
                base(binding, remoteAddress) {
        }

        public UpdateItem[] GetUpdates(string sourceId, ClientStatus[] clientStatus, string realmName, string realmCredential, string tcpDomainName, string hostName) {
            // Each call is one synchronous round trip over the channel that ClientBase creates,
            // and WCF communication failures reach the caller as exceptions.
            return base.Channel.GetUpdates(sourceId, clientStatus, realmName, realmCredential, tcpDomainName, hostName);
        }
    }
}
