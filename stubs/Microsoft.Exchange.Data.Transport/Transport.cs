// Stand-in for Microsoft Exchange Server's transport agent SDK (Microsoft.Exchange.Data.Transport):
// only the members that the ORF agents call, and what a host needs to build them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Exchange.Data.Transport.Email;

namespace Microsoft.Exchange.Data.Transport
{
    /// <summary>
    /// An SMTP address; the empty address is the null reverse-path and shows as "&lt;&gt;".
    /// </summary>
    public struct RoutingAddress
    {
        private readonly string address;

        public RoutingAddress(string address)
        {
            this.address = address ?? string.Empty;
        }

        public string DomainPart
        {
            get
            {
                int atIndex = string.IsNullOrEmpty(address) ? -1 : address.LastIndexOf('@');
                return (atIndex < 0) ? null : address.Substring(atIndex + 1);
            }
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(address) ? "<>" : address;
        }
    }

    /// <summary>
    /// An SMTP reply: a three-digit code, an optional enhanced status code and one or more lines of text.
    /// </summary>
    public struct SmtpResponse
    {
        private static readonly Regex LinePattern = new Regex(@"^([2-5][0-9]{2})([ -]|$)(?:([245]\.[0-9]{1,3}\.[0-9]{1,3})(?: |$))?(.*)$");

        private readonly string statusCode;
        private readonly string text;

        private SmtpResponse(string statusCode, string text)
        {
            this.statusCode = statusCode;
            this.text = text;
        }

        public string StatusCode { get { return statusCode; } }

        /// <summary>
        /// Lines are joined by CRLF; every line but the last has "NNN-", the last "NNN " or the bare code,
        /// and all lines carry the same code.
        /// </summary>
        public static bool TryParse(string text, out SmtpResponse response)
        {
            response = default(SmtpResponse);

            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            string[] lines = text.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            string code = null;

            for (int i = 0; i < lines.Length; i++)
            {
                Match match = LinePattern.Match(lines[i]);
                bool isLastLine = (i == lines.Length - 1);

                if (!match.Success || ((match.Groups[2].Value == "-") == isLastLine) || ((code != null) && (code != match.Groups[1].Value)))
                {
                    return false;
                }

                code = match.Groups[1].Value;
            }

            response = new SmtpResponse(code, text);
            return true;
        }

        public override string ToString()
        {
            return text ?? string.Empty;
        }
    }

    public class AcceptedDomain
    {
        private readonly string domainName;
        private readonly bool isInCorporation;

        public AcceptedDomain(string domainName, bool isInCorporation)
        {
            this.domainName = domainName;
            this.isInCorporation = isInCorporation;
        }

        public string DomainName { get { return domainName; } }

        public bool IsInCorporation { get { return isInCorporation; } }
    }

    public class AcceptedDomainCollection
    {
        private readonly List<AcceptedDomain> domains = new List<AcceptedDomain>();

        public void Add(AcceptedDomain domain)
        {
            domains.Add(domain);
        }

        /// <summary>
        /// Returns the accepted domain of that name, matched regardless of case, or null.
        /// </summary>
        public AcceptedDomain Find(string domainName)
        {
            return domains.Find(delegate(AcceptedDomain domain)
            {
                return string.Equals(domain.DomainName, domainName, StringComparison.OrdinalIgnoreCase);
            });
        }
    }

    /// <summary>
    /// The server that hosts the agents, as far as they see it: its accepted domains.
    /// </summary>
    public class SmtpServer
    {
        private readonly AcceptedDomainCollection acceptedDomains = new AcceptedDomainCollection();

        public AcceptedDomainCollection AcceptedDomains { get { return acceptedDomains; } }
    }

    public class EnvelopeRecipient
    {
        private readonly RoutingAddress address;

        internal EnvelopeRecipient(RoutingAddress address)
        {
            this.address = address;
        }

        public RoutingAddress Address { get { return address; } }
    }

    public class EnvelopeRecipientCollection : IEnumerable<EnvelopeRecipient>
    {
        private readonly List<EnvelopeRecipient> recipients = new List<EnvelopeRecipient>();

        public int Count { get { return recipients.Count; } }

        public void Add(RoutingAddress address)
        {
            recipients.Add(new EnvelopeRecipient(address));
        }

        public void Clear()
        {
            recipients.Clear();
        }

        public IEnumerator<EnvelopeRecipient> GetEnumerator()
        {
            return recipients.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A message in transport: its envelope and its MIME content.
    /// </summary>
    public class MailItem
    {
        private readonly RoutingAddress fromAddress;
        private readonly EnvelopeRecipientCollection recipients = new EnvelopeRecipientCollection();
        private byte[] mimeContent;

        public MailItem(RoutingAddress fromAddress, IEnumerable<RoutingAddress> recipientAddresses, byte[] mimeContent)
        {
            this.fromAddress = fromAddress;
            this.mimeContent = mimeContent;

            foreach (RoutingAddress address in recipientAddresses)
            {
                recipients.Add(address);
            }
        }

        public RoutingAddress FromAddress { get { return fromAddress; } }

        public EnvelopeRecipientCollection Recipients { get { return recipients; } }

        /// <summary>
        /// The message as its current MIME content's headers give it.
        /// </summary>
        public EmailMessage Message { get { return new EmailMessage(mimeContent); } }

        public long MimeStreamLength { get { return mimeContent.LongLength; } }

        public Stream GetMimeReadStream()
        {
            return new MemoryStream(mimeContent, false);
        }

        /// <summary>
        /// What is written replaces the MIME content when the stream is closed.
        /// </summary>
        public Stream GetMimeWriteStream()
        {
            return new MimeWriteStream(this);
        }

        private sealed class MimeWriteStream : MemoryStream
        {
            private MailItem owner;

            public MimeWriteStream(MailItem owner)
            {
                this.owner = owner;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && (owner != null))
                {
                    owner.mimeContent = ToArray();
                    owner = null;
                }
                base.Dispose(disposing);
            }
        }
    }
}
