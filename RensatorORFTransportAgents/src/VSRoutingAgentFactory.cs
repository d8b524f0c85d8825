/*
 * Exchange routing agent factory that captures the shared AgentRuntimeInfo when Exchange creates
 * the factory, triggering its one-time environment detection. It hands that same instance to every
 * VSRoutingAgent it creates for a server.
 */
using System.Security.Permissions;

using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.MessageTracking;

namespace Rensator.ORF.TransportAgents
{
    internal sealed class VSRoutingAgentFactory : RoutingAgentFactory
    {        
        private AgentRuntimeInfo runtimeInfo;

        public VSRoutingAgentFactory()
        {
            runtimeInfo = AgentRuntimeInfo.Instance;
        }

        public override void Close()
        {
            base.Close();            
        }

        public override RoutingAgent CreateAgent(SmtpServer server)
        {
            return new VSRoutingAgent(server, runtimeInfo);
        }
    }
}
