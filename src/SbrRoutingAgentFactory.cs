/*
 * Each CreateAgent call constructs a new OwnRoutingAgent, re-reading the registry and all three
 * table files.
 */
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;

namespace Microsoft.Exchange.SBR
{
    public sealed class SbrRoutingAgentFactory : RoutingAgentFactory
    {
        public override RoutingAgent CreateAgent(SmtpServer server)
        {
            return new OwnRoutingAgent();
        }
    }
}
