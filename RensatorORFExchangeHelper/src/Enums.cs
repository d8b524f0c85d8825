/*
 * Enums for the helper: the command-line action, which transport services need a restart, and
 * which transport service a cmdlet targets.
 */
namespace Rensator.ORF.ExchangeHelper
{
    internal enum ToolActions
    {
        Help,
        Install,
        Uninstall,
        Status,
        GetReplayDirectoryPath,
        GetHealthMonitoringMailboxAddresses,
        UpdateHealthMonitoringMailboxAddresses,
        SetTopPriority
    }

    /// <summary>
    /// The Exchange transport service or services that must be restarted.
    /// </summary>
    internal enum ExchangeService
    {
        None,
        HubTransport,
        FrontEndTransport,
        Both
    }

    /// <summary>
    /// Unspecified makes CreateCommand omit -TransportService; the other three map to Hub, FrontEnd
    /// and Edge.
    /// </summary>
    internal enum ExchangeTransportServiceScope
    {
        Unspecified,
        HubTransport,
        FrontEndTransport,
        EdgeTransport
    }
}
