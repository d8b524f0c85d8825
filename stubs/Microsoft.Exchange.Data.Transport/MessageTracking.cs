// Stand-in for Microsoft Exchange Server's transport agent SDK (Microsoft.Exchange.Data.Transport.MessageTracking):
// the agents import this namespace and call nothing in it, so it holds no public member.
namespace Microsoft.Exchange.Data.Transport.MessageTracking
{
    internal static class NamespaceHolder
    {
    }
}
