/*
 * Exception the agent throws for malformed or inconsistent server actions; the handlers catch it
 * separately.
 */
using System;

namespace Rensator.ORF.TransportAgents
{
    internal class VSAgentException : Exception
    {
        public VSAgentException(string message)
            : base(message)
        {

        }
    }
}
