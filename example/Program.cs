/*
 * Builds an envelope from a message file's headers and prints what the agent from
 * SbrRoutingAgentFactory decides. The sender comes from the From header and the recipients from
 * every To and Cc header. After the resolved-message event, each recipient's override is printed,
 * or a note that it has none.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Routing;

namespace Microsoft.Exchange.SBR.Example
{
    // Plays the transport's part: routes the message file named on the command line through the agent.
    public static class Program
    {
        public static void Main(string[] args)
        {
            RoutingAgent agent = new SbrRoutingAgentFactory().CreateAgent(new SmtpServer());
            EmailMessage message = new EmailMessage(new StringReader(File.ReadAllText(args[0])));
            HeaderList headers = message.MimeDocument.RootPart.Headers;
            // The transport stamps every message with how it was submitted: a file dropped in is anonymous.
            if (headers.FindFirst("X-MS-Exchange-Organization-AuthAs") == null)
            {
                headers.Add(new Header("X-MS-Exchange-Organization-AuthAs", "Anonymous"));
            }

            MailAddressCollection recipients = new MailAddressCollection();
            // Header names match in any case, and only To and Cc count, so Bcc addresses get no
            // envelope recipient.
            foreach (Header header in headers.Where(h => h.Name.Equals("To", StringComparison.OrdinalIgnoreCase) || h.Name.Equals("Cc", StringComparison.OrdinalIgnoreCase)))
            {
                // One header value may list several comma-separated addresses, and the collection
                // adds each as its own entry.
                recipients.Add(header.Value);
            }
            MailItem mailItem = new MailItem(new MailAddress(headers.FindFirst("From").Value).Address, recipients.Select(r => r.Address), message);
            agent.RaiseResolvedMessage(mailItem);

            foreach (EnvelopeRecipient recipient in mailItem.Recipients)
            {
                RoutingOverride ro = recipient.RoutingOverride;
                // A null override means the agent left that recipient to its normal routing.
                Console.WriteLine(recipient.Address + ": " + (ro == null ? "own routing" : "routed to " + ro.RoutingDomain + ", queue " + ro.DeliveryQueueDomain));
            }
        }
    }
}
