/*
 * A gateway that always reports itself as not associated, so BaseByMeGateway.CompareTo sorts it
 * after associated gateways.
 */
using LibIpConnector.Model;
using Newtonsoft.Json;

namespace ByMeConfigurator.Common.Model
{
    public class UnassociatedByMeGateway : BaseByMeGateway
    {
        public UnassociatedByMeGateway(LocalIpConnectorDevice ipConnectorDevice) : base(ipConnectorDevice) { }

        [JsonIgnore]
        public override bool Associated => false;
    }
}
