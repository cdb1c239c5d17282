// Stand-in for the Exchange Server transport API (Microsoft.Exchange.Data.Transport.Routing): only what src/ and example/ call.
namespace Microsoft.Exchange.Data.Transport.Routing
{
    public abstract class RoutingAgentFactory
    {
        public abstract RoutingAgent CreateAgent(SmtpServer server);
    }

    public delegate void ResolvedMessageEventHandler(ResolvedMessageEventSource source, QueuedMessageEventArgs e);

    public abstract class RoutingAgent
    {
        public event ResolvedMessageEventHandler OnResolvedMessage;

        // The transport's part: raised once the recipients of a message are resolved.
        public void RaiseResolvedMessage(MailItem mailItem)
        {
            if (OnResolvedMessage != null)
            {
                OnResolvedMessage(new ResolvedMessageEventSource(), new QueuedMessageEventArgs { MailItem = mailItem });
            }
        }
    }

    public class ResolvedMessageEventSource
    {
        public void SetRoutingOverride(EnvelopeRecipient recipient, RoutingOverride routingOverride)
        {
            recipient.RoutingOverride = routingOverride;
        }
    }

    public class QueuedMessageEventArgs
    {
        public MailItem MailItem { get; internal set; }
    }

    public enum DeliveryQueueDomain
    {
        UseRecipientDomain
    }

    public class RoutingOverride
    {
        public RoutingOverride(RoutingDomain routingDomain, DeliveryQueueDomain deliveryQueueDomain)
        {
            RoutingDomain = routingDomain;
            DeliveryQueueDomain = deliveryQueueDomain;
        }

        public RoutingDomain RoutingDomain { get; }

        public DeliveryQueueDomain DeliveryQueueDomain { get; }
    }
}
