using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using System;
using System.Diagnostics;

namespace Rensator.ORF.TransportAgents
{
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
