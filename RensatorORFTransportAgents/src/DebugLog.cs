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
}
