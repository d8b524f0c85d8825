using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using System;
using System.Collections.Generic;

namespace Rensator.ORF.TransportAgents
{
    /// <summary>
    /// Holds selected properties from the Routing agent Outbound event that are relevant to the ORF Outbound event.
    /// </summary>
    internal sealed class OutboundEventProperties
    {
        #region Static helper(s)

        /// <summary>
        /// Constructs the list of outbound recipients populated with those outbound recipients that are external recipients.
        /// </summary>
        private static List<string> CollectOutboundRecipientList(QueuedMessageEventArgs e, SmtpServer server)
        {
            // Keeps a recipient when its domain is not an accepted domain, or is accepted but not
            // IsInCorporation. Example: of three recipients, two in an accepted in-organization
            // domain and one in an unknown domain, only the third is returned. Duplicates are kept
            // as they appear, in the original order.
            List<string> collectedOutboundRecipientList = new List<string>();

            foreach (EnvelopeRecipient r in e.MailItem.Recipients) {
                bool isInCorporation = false;
                // The lookup uses only the domain part of the address, so the local part never
                // affects inclusion.
                AcceptedDomain acceptedDomain = server.AcceptedDomains.Find(r.Address.DomainPart);
                if (acceptedDomain != null) {
                    isInCorporation = acceptedDomain.IsInCorporation;
                }

                // Exclude recipients in accepted domains that are inside the organization.
                // Include recipients in all other accepted domains and in domains that are not accepted.
                if (acceptedDomain == null || (acceptedDomain != null && !isInCorporation)) {
                    collectedOutboundRecipientList.Add(r.Address.ToString());
                }
            }

            return collectedOutboundRecipientList;
        }
        #endregion

        #region Members/properties

        /// <summary>
        /// Holds a reference to SMTP server.
        /// </summary>
        private SmtpServer server;

        /// <summary>
        /// Holds the event args passed in by the outbound message routing event, containing the mail item.
        /// </summary>
        private QueuedMessageEventArgs eventArgs;

        /// <summary>
        /// Gets the Envelope Sender.
        /// </summary>
        public string EnvelopeSender { get { return envelopeSender; } }

        /// <summary>
        /// Holds the envelope sender.
        /// </summary>
        private string envelopeSender = String.Empty;

        /// <summary>
        /// Holds the list of external (outbound) recipients for the email.
        /// </summary>
        private List<string> outboundEnvelopeRecipients = new List<string>();

        /// <summary>
        /// Gets the list of external (outbound) recipients for the email.
        /// </summary>
        public List<string> OutboundEnvelopeRecipients { get { return outboundEnvelopeRecipients; } }

        /// <summary>
        /// Gets the email subject line.
        /// </summary>
        public string EmailSubject { get { return emailSubject; } }

        /// <summary>
        /// Holds the email subject string.
        /// </summary>
        private string emailSubject = String.Empty;

        #endregion

        #region Class implementation methods
		
        /// <summary>
        /// Initializes a new instance of the <see cref="OutboundEventProperties"/> class.
        /// </summary>
        /// <param name="server">
        /// An instance of <see cref="SmtpServer"/>. This handle is used to query 
        /// the server for accepted domains. Cannot be null.
        /// </param>
        /// <param name="eventArgs">
        /// The outbound event agent routing agent's event.
        /// </param>
        public OutboundEventProperties(SmtpServer server, QueuedMessageEventArgs eventArgs)
        {
            // The server must be stored before Refresh runs, because Refresh reads the accepted
            // domains through it.
            this.server = server;
            this.eventArgs = eventArgs;
            Refresh();
        }

        /// <summary>
        /// Refreshes the value of all properties in the Outbound Event properties instance.
        /// You should not access the instance properties without refreshing it first.
        /// </summary>
        public void Refresh()
        {
            // Populate envelopeSender.
            envelopeSender = eventArgs.MailItem.FromAddress.ToString();
            // A null reverse-path arrives as "<>" and is stored as an empty string.
            // IsExchange2013HealthCheckEmail then compares that empty string against the probe
            // addresses.
            if (envelopeSender.Equals("<>", StringComparison.OrdinalIgnoreCase)) {
                envelopeSender = String.Empty;
            }

            // Populate email subject.
            emailSubject = eventArgs.MailItem.Message.Subject;

            // Populate outboundEnvelopeRecipients.
            outboundEnvelopeRecipients.Clear();
            // Clear followed by AddRange keeps the same list instance. A reference obtained
            // earlier from OutboundEnvelopeRecipients sees the refreshed contents, and repeated
            // Refresh calls do not duplicate entries.
            outboundEnvelopeRecipients.AddRange(CollectOutboundRecipientList(eventArgs, server));
        }
        #endregion
    }
}
