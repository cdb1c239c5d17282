// Stand-in for the Exchange Server transport API (Microsoft.Exchange.Data.Transport.Email and Microsoft.Exchange.Data.Mime):
// a message is its header lines, read up to the first blank line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Exchange.Data.Mime;

namespace Microsoft.Exchange.Data.Transport.Email
{
    public class EmailMessage
    {
        public EmailMessage(TextReader reader)
        {
            HeaderList headers = MimeDocument.RootPart.Headers;
            string line;
            // The rest of the input is never read, so this stub has no body or attachments,
            // whereas the Exchange EmailMessage exposes both.
            while (!string.IsNullOrEmpty(line = reader.ReadLine()))
            {
                int colon = line.IndexOf(':');
                if ((line[0] == ' ' || line[0] == '\t') && headers.Count > 0)
                {
                    headers[headers.Count - 1].Value += " " + line.Trim();
                }
                else if (colon > 0)
                {
                    headers.Add(new Header(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim()));
                }
            }
        }

        public MimeDocument MimeDocument { get; } = new MimeDocument();

        public string MessageId
        {
            get { return HeaderValue("Message-ID"); }
        }

        public string Subject
        {
            get { return HeaderValue("Subject"); }
        }

        private string HeaderValue(string name)
        {
            Header header = MimeDocument.RootPart.Headers.FindFirst(name);
            return header == null ? "" : header.Value;
        }
    }
}

namespace Microsoft.Exchange.Data.Mime
{
    public class MimeDocument
    {
        public MimePart RootPart { get; } = new MimePart();
    }

    public class MimePart
    {
        public HeaderList Headers { get; } = new HeaderList();
    }

    public class HeaderList : List<Header>
    {
        public Header FindFirst(string name)
        {
            return this.FirstOrDefault(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class Header
    {
        public Header(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; set; }
    }
}
