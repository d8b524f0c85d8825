/*
 * Delivers error reports to the filtering server and, for initialization errors only, falls back
 * to the Windows Event Log. The public ReportError overloads turn a severity, the invoking event
 * and whatever connection and message details that event's properties hold into one call to
 * InternalReportError. InternalReportError obtains a server from ServerFactory, forwards the
 * report and releases the server even when forwarding fails. Failures along the way are swallowed,
 * so reporting does not throw into the calling Exchange event handler.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.MessageTracking;

namespace Rensator.ORF.TransportAgents
{
    internal sealed class ErrorReporter
    {
        [Conditional("DEBUG")]
        private static void DebugDumpErrorReport(EventSeverity severity, InvokingEvent? invokingEvent,
                   string relatedIP, string heloDomain, string emailMessageID, string emailSubject, 
                   string envelopeSender, List<string> envelopeRecipients, string message)
        {
            if ((envelopeRecipients != null) && (envelopeRecipients.Count > 0) )
            {
                int count = 1;

                foreach (string rcpt in envelopeRecipients)
                {
                    count++;
                }                         
            }
        }

        /// <summary>
        /// Returns true only when a server was created and its ReportError returned without
        /// throwing. A null server, or an exception from CreateServer or from ReportError, yields
        /// false. An exception from ReleaseServer after a successful report is swallowed and still
        /// returns true.
        /// </summary>
        private static bool InternalReportError(EventSeverity severity, InvokingEvent? invokingEvent,
                   string relatedIP, string heloDomain, string emailMessageID, string emailSubject,
                   string envelopeSender, List<string> envelopeRecipients, string message)
        {
            bool reported = false;

            try
            {
                IServer server = ServerFactory.CreateServer();

                if (server != null)
                {
                    try
                    {
                        server.ReportError(severity, invokingEvent, relatedIP, heloDomain, emailMessageID, emailSubject, envelopeSender, envelopeRecipients, message);                        
                        reported = true;
                    }
                    finally
                    {
                        server.ReleaseServer();
                    }
                }
            }
            catch (Exception)
            {
                // Exceptions are not reported ...
            }            

            return reported;
        }

        /// <summary>
        /// Discards the delivery result; only ReportHardInitializationError acts on it.
        /// </summary>
        private static void ReportError(EventSeverity severity, InvokingEvent? invokingEvent,
                   string relatedIP, string heloDomain, string emailMessageID, string emailSubject,
                   string envelopeSender, List<string> envelopeRecipients, string message)
        {
            InternalReportError(severity, invokingEvent, relatedIP, heloDomain, emailMessageID, emailSubject, envelopeSender, envelopeRecipients, message);
        }

        /// <summary>
        /// For failures where no event properties exist, such as when building them threw; all
        /// connection and message fields are sent empty and the recipient list as null.
        /// </summary>
        public static void ReportError(EventSeverity severity, InvokingEvent invokingEvent, string message)
        {
            ReportError(severity, invokingEvent, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, null, message);
        }

        public static void ReportError(EventSeverity severity, BeforeArrivalEventProperties eventProperties, string message)
        {
            // Wraps the single RCPT recipient in a list so Before Arrival reports have the same
            // shape as On Arrival reports.
            List<string> envelopeRecipients = new List<string>();
            // Note: The SMTP agent architecture supports only a single recipient in the RCPT command handler.
            envelopeRecipients.Add(eventProperties.EnvelopeRecipient);
            
            ReportError(severity, InvokingEvent.BeforeArrival, eventProperties.RemoteIP, eventProperties.HELODomain,
                string.Empty, string.Empty, eventProperties.EnvelopeSender, envelopeRecipients, message);
        }

        public static void ReportError(EventSeverity severity, OnArrivalEventProperties eventProperties, string message)
        {                        
            ReportError(severity, InvokingEvent.OnArrival, eventProperties.RemoteIP, eventProperties.HELODomain,
                eventProperties.MessageID, eventProperties.EmailSubject, eventProperties.EnvelopeSender, eventProperties.EnvelopeRecipients, message);
        }

        /// <summary>
        /// Outbound reports carry no remote IP, HELO domain or message ID, only the subject, the
        /// sender and the outbound recipients.
        /// </summary>
        public static void ReportError(EventSeverity severity, OutboundEventProperties eventProperties, string message)
        {
            ReportError(severity, InvokingEvent.Outbound, string.Empty, string.Empty,
                string.Empty, eventProperties.EmailSubject, eventProperties.EnvelopeSender, eventProperties.OutboundEnvelopeRecipients, message);
        }

        /// <summary>
        /// Used before any mail event exists, so the invoking event is null. When the server report
        /// fails, the message is written to the Windows Event Log under a fixed source name.
        /// Warning maps to a warning entry and every other severity to an error entry, and a failed
        /// log write is ignored as well.
        /// </summary>
        public static void ReportHardInitializationError(EventSeverity severity, string message)
        {
            if (!InternalReportError(severity, null, string.Empty, string.Empty,
                       string.Empty, string.Empty, string.Empty, null, message))
            {
                try
                {
                    EventLogEntryType entryType = EventLogEntryType.Error;

                    if (severity == EventSeverity.Warning)
                    {
                        entryType = EventLogEntryType.Warning;
                    }

                    // Write the error report in the Event Logs.
                    EventLog.WriteEntry("Rensator Exchange Agent", message, entryType);
                }
                catch (Exception)
                {
                    // Exceptions are not reported. 
                }
            }
        }
    }
}
