/*
 * Contract for the filtering server, which callers obtain from ServerFactory.CreateServer. Each
 * caller makes one call on it and then calls ReleaseServer in a finally block. The two arrival
 * events return Actions, which the agent ignores when null.
 */
using System.Collections.Generic;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.MessageTracking;

namespace Rensator.ORF.TransportAgents
{
    internal interface IServer
    {
        void ReportError(EventSeverity severity, InvokingEvent? invokingEvent,
                   string relatedIP, string heloDomain, string emailMessageID, string emailSubject,
                   string envelopeSender, List<string> envelopeRecipients, string message);

        Actions EventBeforeArrival(BeforeArrivalEventProperties props);

        Actions EventOnArrival(OnArrivalEventProperties props);

        void EventOutbound(OutboundEventProperties props);

        void ReleaseServer();
    }
}
