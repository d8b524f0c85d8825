// Stand-in for Microsoft Exchange Server's transport agent SDK (Microsoft.Exchange.Data.Transport.Routing):
// only the members that the ORF agents call, and what a host needs to build them and raise their events.
namespace Microsoft.Exchange.Data.Transport.Routing
{
    public class QueuedMessageEventArgs
    {
        private readonly MailItem mailItem;

        public QueuedMessageEventArgs(MailItem mailItem)
        {
            this.mailItem = mailItem;
        }

        public MailItem MailItem { get { return mailItem; } }
    }

    public class RoutedMessageEventSource
    {
    }

    public delegate void RoutedMessageEventHandler(RoutedMessageEventSource source, QueuedMessageEventArgs e);

    public abstract class RoutingAgent
    {
        protected event RoutedMessageEventHandler OnRoutedMessage;

        public void RaiseRoutedMessage(RoutedMessageEventSource source, QueuedMessageEventArgs e)
        {
            RoutedMessageEventHandler handler = OnRoutedMessage;
            if (handler != null)
            {
                handler(source, e);
            }
        }
    }

    public abstract class RoutingAgentFactory
    {
        public abstract RoutingAgent CreateAgent(SmtpServer server);

        public virtual void Close()
        {
        }
    }
}
