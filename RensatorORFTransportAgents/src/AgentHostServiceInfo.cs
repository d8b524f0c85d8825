/*
 * Identifies which Exchange transport process loaded the agent by comparing the current process's
 * main module file name, without its path and ignoring case, with the front-end and hub transport
 * executables. Any other name throws VSUnknownHostServiceException carrying that name, which
 * AgentRuntimeInfo catches and reports.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace Rensator.ORF.TransportAgents
{
    internal enum AgentHostService
    {
        FrontEndTransportService,
        TransportService
    }

    internal sealed class AgentHostServiceInfo
    {
        private const string BINARY_NAME_FRONTEND_TRANSPORT_SERVICE = "MSExchangeFrontendTransport.exe";
        private const string BINARY_NAME_HUB_TRANSPORT_SERVICE      = "edgetransport.exe";

        public static AgentHostService GetAgentHostService()
        {
            string currentProcessBinary = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);

            if (string.Equals(currentProcessBinary, BINARY_NAME_FRONTEND_TRANSPORT_SERVICE, StringComparison.OrdinalIgnoreCase))
            {
                return AgentHostService.FrontEndTransportService;
            }

            if (string.Equals(currentProcessBinary, BINARY_NAME_HUB_TRANSPORT_SERVICE, StringComparison.OrdinalIgnoreCase))
            {
                return AgentHostService.TransportService;
            }

            // The detected file name travels with the exception so the caller's error report can
            // name the unexpected binary.
            throw new VSUnknownHostServiceException("Unknown Exchange host service." ) { DetectedServiceBinary = currentProcessBinary };
        }
    }
}
