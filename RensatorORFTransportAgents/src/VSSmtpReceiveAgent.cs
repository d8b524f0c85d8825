/*
 * SMTP receive agent that passes mail to the filtering server at two points: the RCPT command
 * (Before Arrival) and end of data (On Arrival). The constructor registers each handler only for
 * the host process where it belongs under Exchange 2013 role installations. Each handler builds a
 * properties snapshot and skips Exchange health-check mail. It then obtains a server from
 * ServerFactory, asks it for Actions, applies them to the SMTP session or mail item, and releases
 * the server. Exceptions are caught and sent to ErrorReporter, so a failure does not propagate to
 * Exchange.
 */
using System;
using System.Diagnostics;
using System.Security.Permissions;
using System.IO;

using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.MessageTracking;

namespace Rensator.ORF.TransportAgents
{
    internal sealed class VSSmtpReceiveAgent : SmtpReceiveAgent
    {
        private SmtpServer server;
        private AgentRuntimeInfo runtimeInfo;
        /// <summary>
        /// Limit in bytes supplied by the factory; On Arrival skips emails larger than this.
        /// </summary>
        private uint maxEmailSizeBytes;

        public VSSmtpReceiveAgent(SmtpServer server, AgentRuntimeInfo runtimeInfo, uint maxEmailSizeBytes)
        {
            this.server = server;
            this.runtimeInfo = runtimeInfo;
            this.maxEmailSizeBytes = maxEmailSizeBytes;

            // Both flags start true, so both handlers are registered when the installation type or
            // host service is unknown, the installation is None, or the role is Edge Transport.
            // Otherwise exactly one flag ends true, because AgentHostService has two values. For
            // example, a Mailbox role install running in edgetransport.exe registers only
            // OnEndOfData, and one running in the front-end process registers only OnRcptCommand.
            bool isValidForFrontEndTransportService = true;

            // Check if the event does not run under the Front End Transport Service (e.g. it runs in the Hub Transport
            // Service). If this happens, then, avoid executing the event handler. 
            if (this.runtimeInfo.IsExchange2013InstallationTypeAvailable &&
               (this.runtimeInfo.Exchange2013InstallationType != Exchange2013InstallationType.None) &&
               (this.runtimeInfo.Exchange2013InstallationType != Exchange2013InstallationType.EdgeTransportServerRole) &&
                this.runtimeInfo.IsAgentHostServiceAvailable)
            {
                isValidForFrontEndTransportService = (this.runtimeInfo.AgentHostService == AgentHostService.FrontEndTransportService);
            }

            bool isValidForTransportService = true;

            // Check if the event does not run under the Hub Transport Service (e.g. it runs in the Front End Transport
            // Service). If this happens, then, avoid executing the event handler. 
            if (this.runtimeInfo.IsExchange2013InstallationTypeAvailable &&
               (this.runtimeInfo.Exchange2013InstallationType != Exchange2013InstallationType.None) &&
               (this.runtimeInfo.Exchange2013InstallationType != Exchange2013InstallationType.EdgeTransportServerRole) &&
                this.runtimeInfo.IsAgentHostServiceAvailable)
            {
                isValidForTransportService = (this.runtimeInfo.AgentHostService == AgentHostService.TransportService);
            }       
            
            // Add event handlers only if the host service is supported. 

            if (isValidForFrontEndTransportService)
            {
                OnRcptCommand += new RcptCommandEventHandler(OnRcptCommandHandler);
            }

            if (isValidForTransportService)
            {
                OnEndOfData += new EndOfDataEventHandler(OnEndOfDataHandler);
            }
        }

        [Conditional("DEBUG")]
        private void DebugLogBeforeArrivalEventProps(BeforeArrivalEventProperties props)
        {
        }

        [Conditional("DEBUG")]
        private void DebugLogOnArrivalEventProps(OnArrivalEventProperties props)
        {
            int count = 1;

            foreach (string rcpt in props.EnvelopeRecipients)
            {
                count++;
            }
        }

        [Conditional("DEBUG")]
        private void DebugLogActions(Actions actions)
        {
            if (actions != null)
            {
                foreach (string recip in actions.NewRecipientList)
                {
                }
            }
        }

        /// <summary>
        /// Returns false and reports a warning with both sizes when the email exceeds the limit; a
        /// size equal to the limit passes. With the default limit of 52,428,800 bytes, a
        /// 52,428,801-byte email is skipped without contacting the server, not rejected.
        /// </summary>
        private bool CheckEmailSizeConstraints(OnArrivalEventProperties props)
        {
            bool isEmailTooLarge = props.EmailSizeBytes > maxEmailSizeBytes;

            if (isEmailTooLarge)
            {
                ErrorReporter.ReportError(EventSeverity.Warning, props, string.Format("Email is too large to be tested. Email size: {0} byte(s), size limit: {1} byte(s).", props.EmailSizeBytes, maxEmailSizeBytes));
            }

            return !isEmailTooLarge;
        }

        /// <summary>
        /// Applies only when the installation type is known and not None; matches when either the
        /// sender or the single RCPT recipient is a known probe address.
        /// </summary>
        private bool IsExchange2013HealthCheckEmail(BeforeArrivalEventProperties props)
        {
            return runtimeInfo.IsExchange2013InstallationTypeAvailable &&
                   (runtimeInfo.Exchange2013InstallationType != Exchange2013InstallationType.None) &&
                   (runtimeInfo.IsKnownHealthProbeAddress(props.EnvelopeSender) || runtimeInfo.IsKnownHealthProbeAddress(props.EnvelopeRecipient));            
        }

        /// <summary>
        /// Same test at end of data, but a recipient is checked only when the email has exactly
        /// one. An email with two recipients, one of them a probe address, still goes to the server
        /// unless the sender matches.
        /// </summary>
        private bool IsExchange2013HealthCheckEmail(OnArrivalEventProperties props)
        {
            if (runtimeInfo.IsExchange2013InstallationTypeAvailable &&
                (runtimeInfo.Exchange2013InstallationType != Exchange2013InstallationType.None) )
            {
                if (runtimeInfo.IsKnownHealthProbeAddress(props.EnvelopeSender))
                {
                    return true;
                }

                // Verify if there is a single recipient available, and if so, verify if it matches a known 
                // Exchange 2013 Health Check email address. 
                if (props.EnvelopeRecipients.Count == 1)
                {
                    return runtimeInfo.IsKnownHealthProbeAddress(props.EnvelopeRecipients[0]);
                }
            }

            return false;
        }

        /// <summary>
        /// Only a rejection is acted on before arrival, and a null Actions leaves the command
        /// accepted. The configured response text must parse as an SMTP response; otherwise
        /// VSAgentException is thrown and the handler reports it, with the command left accepted.
        /// The connection is dropped only after a successful rejection.
        /// </summary>
        private void ExecuteActionsBeforeArrival(ReceiveCommandEventSource source, Actions actions)
        {
            if (actions != null)
            {
                if (actions.RejectCommand)
                {
                    SmtpResponse smtpResponse;

                    if (SmtpResponse.TryParse(actions.SmtpResponseText, out smtpResponse))
                    {
                        source.RejectCommand(smtpResponse);

                        if (actions.CloseConnectionOnRejection)
                        {
                            source.Disconnect();
                        }
                    }
                    else
                    {
                        throw new VSAgentException("Cannot reject recipient, the SMTP response configured in ORF is malformed.");
                    }                    
                }
            }
        }

        /// <summary>
        /// Applies, in this order, the rejection, the content rewrite and the recipient rewrite;
        /// both rewrites run only when the message is not rejected. A recipient rewrite with an
        /// empty list throws VSAgentException after any content rewrite has already been written.
        /// </summary>
        private void ExecuteActionsOnArrival(ReceiveMessageEventSource source, EndOfDataEventArgs e, Stream newEmailDataStream, Actions actions)
        {
            if (actions != null)
            {
                if (actions.RejectCommand)
                {
                    SmtpResponse smtpResponse;

                    if (SmtpResponse.TryParse(actions.SmtpResponseText, out smtpResponse))
                    {
                        source.RejectMessage(smtpResponse);

                        if (actions.CloseConnectionOnRejection)
                        {
                            source.Disconnect();
                        }
                    }
                    else
                    {
                        throw new VSAgentException("Cannot reject email, the SMTP response configured in ORF is malformed.");
                    }
                }

                if (!actions.RejectCommand && actions.RewriteEmail)
                {
                    using (Stream mimeWriteStream = e.MailItem.GetMimeWriteStream())
                    {
                        // Writing leaves a MemoryStream positioned at its end, so without this
                        // rewind nothing would be copied. The copy then proceeds in 64 KB chunks
                        // until Read returns 0.
                        newEmailDataStream.Seek(0, SeekOrigin.Begin);
                        int readLength = 0;
                        byte[] buffer = new byte[1024 * 64]; // 64 KB buffer

                        do
                        {
                            readLength = newEmailDataStream.Read(buffer, 0, buffer.Length);

                            if (readLength > 0)
                            {
                                mimeWriteStream.Write(buffer, 0, readLength);
                            }
                        } while (readLength > 0);                                                
                    }
                }

                if (!actions.RejectCommand && actions.RewriteRecipientList)
                {
                    if (actions.NewRecipientList.Count > 0)
                    {
                        // Replaces all original recipients with the server's list, wrapping each
                        // entry as a RoutingAddress.
                        e.MailItem.Recipients.Clear();

                        foreach (string rcptAddress in actions.NewRecipientList)
                        {
                            e.MailItem.Recipients.Add(new RoutingAddress(rcptAddress));
                        }
                    }
                    else
                    {
                        throw new VSAgentException("Internal error: A recipient list rewrite action was requested, but the recipient list was empty.");
                    }  
                }                            
            }
        }

        /// <summary>
        /// SMTP RCPT command handler. Under Exchange 2013 or later, this needs to run under the Front End 
        /// Transport Service. 
        /// </summary>
        /// <param name="source">Event source that triggered this event.</param>
        /// <param name="e">Event arguments.</param>
        void OnRcptCommandHandler(ReceiveCommandEventSource source, RcptCommandEventArgs e)
        {
            // The outer try covers failures while building the properties, which are then reported
            // without connection details; the inner try reports with them.
            try
            {
                BeforeArrivalEventProperties props = new BeforeArrivalEventProperties(e);

                try
                {
                    if (!IsExchange2013HealthCheckEmail(props))
                    {
                        // A new server is obtained for each RCPT command and released in finally;
                        // if CreateServer returns null, the command proceeds without filtering.
                        IServer server = ServerFactory.CreateServer();

                        if (server != null)
                        {
                            try
                            {
                                Actions actions = server.EventBeforeArrival(props);

                                ExecuteActionsBeforeArrival(source, actions);
                            }
                            finally
                            {
                                server.ReleaseServer();
                            }
                        }
                    }
                }
                catch (VSAgentException ex)
                {
                    ErrorReporter.ReportError(EventSeverity.Error, props, string.Format("Before Arrival error. Message: \"{0}\".", ex.Message));
                }
                catch (Exception ex)
                {
                    ErrorReporter.ReportError(EventSeverity.Error, props, string.Format("Unexpected Before Arrival error {0}. Message: \"{1}\".", ex.GetType().Name, ex.Message));
                }
            }
            catch (Exception ex)
            {
                // Reached only when the snapshot could not be built, so the report uses the
                // event-only overload.
                ErrorReporter.ReportError(EventSeverity.Error, InvokingEvent.BeforeArrival, string.Format("Unexpected Before Arrival error {0}. Message: \"{1}\".", ex.GetType().Name, ex.Message));
            }
        }        

        /// <summary>
        /// SMTP End Of Data event handler. Under Exchange 2013 or later, this needs to run under the
        /// Transport Service. 
        /// </summary>
        /// <param name="source">Event source that triggered this event.</param>
        /// <param name="e">Event arguments.</param>
        void OnEndOfDataHandler(ReceiveMessageEventSource source, EndOfDataEventArgs e)
        {
            try
            {
                // The using block disposes the snapshot's MIME read stream and replacement stream
                // after the actions are applied.
                using (OnArrivalEventProperties props = new OnArrivalEventProperties(e))
                {
                    try
                    {
                        // Checks run in this order: health-check mail and oversized mail are both
                        // skipped without contacting the server.
                        if (!IsExchange2013HealthCheckEmail(props))
                        {
                            if (CheckEmailSizeConstraints(props))
                            {                                
                                IServer server = ServerFactory.CreateServer();

                                if (server != null)
                                {
                                    try
                                    {
                                        // ExecuteActionsOnArrival copies props.EmailWriteStream
                                        // into the mail item only when the returned actions set
                                        // RewriteEmail.
                                        Actions actions = server.EventOnArrival(props);                                                                           
                                        ExecuteActionsOnArrival(source, e, props.EmailWriteStream, actions);                                        
                                    }
                                    finally
                                    {
                                        server.ReleaseServer();
                                    }
                                }
                            }                            
                        }
                    }
                    catch (VSAgentException ex)
                    {                        
                        ErrorReporter.ReportError(EventSeverity.Error, props, string.Format("On Arrival error. Message: \"{0}\".", ex.Message));
                    }
                    catch (Exception ex)
                    {
                        ErrorReporter.ReportError(EventSeverity.Error, props, string.Format("Unexpected On Arrival error {0}. Message: \"{1}\".", ex.GetType().Name, ex.Message));
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures while creating or disposing the snapshot; these are reported
                // without message details.
                ErrorReporter.ReportError(EventSeverity.Error, InvokingEvent.OnArrival, string.Format("Unexpected On Arrival error {0}. Message: \"{1}\".", ex.GetType().Name, ex.Message));
            }
        }        
    }
}
