using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Rensator.ORF.TransportAgents
{
    /// <summary>
    /// Contains debug log helper methods. Calls to these methods are only compiled in debug builds.
    /// </summary>
    internal static class DebugLog
    {
        /// <summary>
        /// Debug log entry point for a message from the given source.
        /// </summary>
        /// <param name="source">input messsage source</param>
        /// <param name="message">input message to be logged</param>
        [Conditional("DEBUG")]
        public static void WriteLine(DebugLogSource source, string message)
        {
            // This overload carries Conditional("DEBUG"), so in release builds the calls and their
            // argument expressions are removed. The unknown-source exception can therefore only
            // occur in debug builds.
            switch (source) {
                case DebugLogSource.Unspecified:
                case DebugLogSource.SmtpReceiveAgent:
                case DebugLogSource.RoutingAgent:
                    return; // Supress output for all known categories.
                default:
                    throw new VSAgentException("Internal error: Unknown debug log source type.");
            }
        }

        /// <summary>
        /// Debug log entry point for a message without a specified source.
        /// </summary>
        /// <param name="message">input message to be logged</param>
        [Conditional("DEBUG")]
        public static void WriteLine(string message)
        {
            WriteLine(DebugLogSource.Unspecified, message);
        }
    }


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
                bool isInTransport = false;
                // The lookup uses only the domain part of the address, so the local part never
                // affects inclusion.
                AcceptedDomain acceptedDomain = server.AcceptedDomains.Find(r.Address.DomainPart);
                if (acceptedDomain != null) {
                    isInTransport = acceptedDomain.IsInCorporation;
                }

                // Exclude recipients in accepted domains that are inside the organization.
                // Include recipients in all other accepted domains and in domains that are not accepted.
                if (acceptedDomain == null || (acceptedDomain != null && !isInTransport)) {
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

    /// <summary>
    /// Detects Exchange 2013 roles from the presence of registry keys under the v15 tree. Key
    /// values are never read, and the keys are opened read-only.
    /// </summary>
    internal sealed class Exchange2013InstallationInfo
    {
        /// <summary>
        /// Returns the type of Exchange server role installation. This function examines the registry.
        /// Installation types returned are:
        ///   - The server has a Client Access role installed
        ///   - The server has a Mailbox role installed
        ///   - The server has a Client Access/Mailbox combination role installed
        ///   - The server has a Edge Transport role installed
        ///   - The has no recognised Exchange 2013 server roles installed. This may happen if the server is a pre-Exchange2013 server
        ///     or is not an Exchange server.
        /// </summary>
        /// <returns>An Exchange2013InstallationType value that advises what Exchange 2013 server role(s) are installed.
        /// Note: This might return "None" if Exchange 2013 server roles are not installed.</returns>
        public static Exchange2013InstallationType GetInstallationType()
        {
            bool clientAccessServerRole = false;
            bool mailboxServerRole = false;
            bool edgeTransportServerRole = false;

            // Examine registy for information on server role installations.
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v15\FrontendTransportRole", false)) {
                // OpenSubKey returns null for a missing key, which means the role is absent.
                // Access failures throw and reach the caller.
                if (key != null) {
                    clientAccessServerRole = true;
                }
            }
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v15\HubTransportRole", false)) {
                if (key != null) {
                    mailboxServerRole = true;
                }
            }
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v15\EdgeTransportRole", false)) {
                if (key != null) {
                    edgeTransportServerRole = true;
                }
            }

            // The order of these tests matters. Edge Transport is reported only when neither the
            // Client Access key nor the Mailbox key exists. Example: FrontendTransportRole plus
            // HubTransportRole gives Hybrid whether or not EdgeTransportRole exists.
            // FrontendTransportRole plus EdgeTransportRole gives ClientAccessServerRole.
            if (clientAccessServerRole && mailboxServerRole) {
                // Both the Client Access and the Mailbox server roles are installed.
                return Exchange2013InstallationType.Hybrid;
            }

            if (clientAccessServerRole && !mailboxServerRole) {
                // Only the Client Access server role is installed.
                return Exchange2013InstallationType.ClientAccessServerRole;
            }

            if (!clientAccessServerRole && mailboxServerRole) {
                // Only the Mailbox server role is installed.
                return Exchange2013InstallationType.MailboxServerRole;
            }

            if (edgeTransportServerRole) {
                // The Edge Transport server role is installed.
                return Exchange2013InstallationType.EdgeTransportServerRole;
            }

            // Default return type.
            return Exchange2013InstallationType.None;
        }
    }

    /// <summary>
    /// A routing agent that passes outbound emails to the ORF Outbound event. Outbound emails without external
    /// recipients and Exchange 2013 health check emails are not passed on.
    /// </summary>
    internal sealed class VSRoutingAgent : RoutingAgent
    {
        #region Members

        /// <summary>
        /// Cached local SMTP server handle including all the domains the SMTP server services.
        /// </summary>
        private SmtpServer server;

        /// <summary>
        /// Holds the agent runtime information object. Used to determine the Exchange 2013 installation type
        /// and the known health probe addresses.
        /// </summary>
        private AgentRuntimeInfo runtimeInfo;

        #endregion

        #region Class implementation code

        /// <summary>
        /// Initializes a new instance of the <see cref="VSRoutingAgent"/> class.
        /// </summary>
        /// <param name="server">
        /// The SMTP server instance. This is used by the class to authoritatively check
        /// what domains are served by this server.
        /// </param>
        /// <param name="runtimeInfo">
        /// The reference to the runtime agent info object.
        /// </param>
        public VSRoutingAgent(SmtpServer server, AgentRuntimeInfo runtimeInfo)
        {
            // Cache the server and domain information for future invocations of this class.
            this.server = server;
            // Cache the Runtimeinfo block.
            this.runtimeInfo = runtimeInfo;

            // Register the OnRoutedMessageHandler method for the OnRoutedMessage event.
            OnRoutedMessage += new RoutedMessageEventHandler(OnRoutedMessageHandler);
        }

        /// <summary>
        /// Debug logging helper for outbound email. Only enabled for DEBUG builds.
        /// </summary>
        /// <param name="props">Outbound event properties.</param>
        [Conditional("DEBUG")]
        private void DebugLogOutboundEventProps(OutboundEventProperties props)
        {
            int cnt = 1;

            foreach (var rcpt in props.OutboundEnvelopeRecipients) {

                cnt++;
            }
        }

        /// <summary>
        /// Helper method to determine if an email is a Exchange 2013 health check email.
        /// This function returns true if the email is from 1 of the known Exchange 2013 health probe addresses or is
        /// sent to a single recipient that is 1 of the known Exchange 2013 health probe email addresses.
        /// </summary>
        /// <param name="props">Outbound event properties to test</param>
        /// <returns>
        /// <c>true</c> if the email has the appearance of a Exchange 2013 health check email.
        /// <c>false</c> if the email is not a Exchange 2013 health check email.
        /// </returns>
        private bool IsExchange2013HealthCheckEmail(OutboundEventProperties props)
        {
            // When the installation type is unavailable or None, nothing counts as a health check.
            // All mail with external recipients then goes to the service.
            if (runtimeInfo.IsExchange2013InstallationTypeAvailable && (runtimeInfo.Exchange2013InstallationType != Exchange2013InstallationType.None)) {

                // First, test if the outbound email sender is one of the known heath probe addresses.
                if (runtimeInfo.IsKnownHealthProbeAddress(props.EnvelopeSender)) {
                    // The sender is tested first. A probe sender suppresses the event whatever the
                    // recipients are.
                    return true;
                }

                // Test if the single recipient is a known health probe address.
                if (props.OutboundEnvelopeRecipients.Count == 1) {
                    // Only a message with exactly one external recipient is tested here. A probe
                    // address among several recipients does not suppress the event, and internal
                    // recipients were already removed from this list.
                    return runtimeInfo.IsKnownHealthProbeAddress(props.OutboundEnvelopeRecipients[0]);
                }
            }

            return false;
        }

        /// <summary>
        /// Called when an email message is queued by the routing agent. Our processing of the message happens here.
        /// </summary>
        private void OnRoutedMessageHandler(RoutedMessageEventSource source, QueuedMessageEventArgs e)
        {
            // Every exception from reading the message properties or contacting the service is
            // caught and passed to ErrorReporter. None of them is left to leave this handler into
            // the routing pipeline.
            try {
                // Extracting info from the message object.
                OutboundEventProperties props = new OutboundEventProperties(server, e);

                // Don't send outbound messages with no recipients.
                // This includes bounces and read receipts.
                // Or any Exchange 2013 health check emails

                if (props.OutboundEnvelopeRecipients.Count > 0 && !IsExchange2013HealthCheckEmail(props)) {

                    // Try to create a connection to the external server.
                    IServer serverApi = ServerFactory.CreateServer();

                    // If the external server is currently available...
                    if (serverApi != null) {
                        // The inner catches report with props, so the error carries message
                        // details. The finally block releases the COM object even when the call
                        // fails, and it runs before the outer catch sees anything.
                        try {
                            // ...Invoke ORF's Outbound event on it.
                            serverApi.EventOutbound(props);
                        } catch (VSAgentException vse) {
                            ErrorReporter.ReportError(
                                EventSeverity.Error,
                                props,
                                String.Format("Outbound Event error. Message: \"{0}\".", vse.Message));
                                     
                        }catch (Exception ex) {
                            ErrorReporter.ReportError(
                                EventSeverity.Error,
                                props,
                                String.Format("Unexpected Outbound Event error {0}. Message: \"{1}\".", ex.GetType().Name, ex.Message));
                        } finally {
                            // Release the server.
                            serverApi.ReleaseServer();
                        }
                    }
                }
            } catch (Exception ex) {
                // This report carries only the event kind, because props does not exist when
                // building it was what failed.
                ErrorReporter.ReportError(
                    EventSeverity.Error,
                    InvokingEvent.Outbound,
                    String.Format("Unexpected Outbound Event error {0}. Message: \"{1}\".", ex.GetType().Name, ex.Message));
            }
        }
        #endregion
    }
}
