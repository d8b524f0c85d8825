/*
 * Shared enumerations: the event that triggered an error report, the report severity that
 * ErrorReporter maps to Event Log entry types, and the Exchange installation role the agents use
 * to decide which handlers to register.
 */
namespace Rensator.ORF.TransportAgents
{
    internal enum DebugLogSource
    {
        Unspecified,
        SmtpReceiveAgent,
        RoutingAgent
    }

    internal enum SmtpAuthenticationType
    {
        Anonymous  = 0,
        Partner    = 1,
        Organization = 2
    }

    internal enum InvokingEvent
    {
        BeforeArrival = 0,
        OnArrival = 1,
        Outbound = 2
    }

    internal enum EventSeverity
    {
        Warning = 0,
        Error = 1
    }

    internal enum Exchange2013InstallationType
    {
        None = 0,
        Hybrid = 1,
        ClientAccessServerRole = 2,
        MailboxServerRole = 3,
        EdgeTransportServerRole = 4
    }
}
