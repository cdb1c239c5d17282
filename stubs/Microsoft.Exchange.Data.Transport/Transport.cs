// Stand-in for the Exchange Server transport API (Microsoft.Exchange.Data.Transport): only what src/ and example/ call.
using System.Collections.Generic;
using System.Linq;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Routing;

namespace Microsoft.Exchange.Data.Transport
{
    public class SmtpServer
    {
    }

    public struct RoutingAddress
    {
        private readonly string address;

        public RoutingAddress(string address)
        {
            this.address = address;
        }

        public string DomainPart
        {
            get { return address.Substring(address.IndexOf('@') + 1); }
        }

        public override string ToString()
        {
            return address;
        }
    }

    public class RoutingDomain
    {
        private readonly string domain;

        public RoutingDomain(string domain)
        {
            this.domain = domain;
        }

        public override string ToString()
        {
            return domain;
        }
    }

    public class EnvelopeRecipient
    {
        public RoutingAddress Address { get; internal set; }

        // What ResolvedMessageEventSource.SetRoutingOverride stored, else null.
        public RoutingOverride RoutingOverride { get; internal set; }
    }

    public class MailItem
    {
        public MailItem(string fromAddress, IEnumerable<string> recipients, EmailMessage message)
        {
            FromAddress = new RoutingAddress(fromAddress);
            Recipients = recipients.Select(r => new EnvelopeRecipient { Address = new RoutingAddress(r) }).ToList();
            Message = message;
        }

        public RoutingAddress FromAddress { get; }

        public EmailMessage Message { get; }

        public IList<EnvelopeRecipient> Recipients { get; }
    }
}

namespace Microsoft.Exchange.Data.Common
{
    // OwnRoutingAgent imports this namespace and uses nothing of it.
    internal static class NamespaceHolder
    {
    }
}
