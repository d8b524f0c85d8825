// Stand-in for Microsoft Exchange Server's transport agent SDK (Microsoft.Exchange.Data.Transport.Smtp):
// only the members that the ORF agents call, and what a host needs to build them and raise their events.
using System.Net;

namespace Microsoft.Exchange.Data.Transport.Smtp
{
    public enum AuthenticationSource
    {
        Anonymous,
        Organization,
        Partner
    }

    public class SmtpSession
    {
        private readonly IPEndPoint remoteEndPoint;
        private readonly string helloDomain;
        private readonly AuthenticationSource authenticationSource;
        private readonly bool antispamBypass;

        public SmtpSession(IPEndPoint remoteEndPoint, string helloDomain, AuthenticationSource authenticationSource, bool antispamBypass)
        {
            this.remoteEndPoint = remoteEndPoint;
            this.helloDomain = helloDomain;
            this.authenticationSource = authenticationSource;
            this.antispamBypass = antispamBypass;
        }

        public IPEndPoint RemoteEndPoint { get { return remoteEndPoint; } }

        public string HelloDomain { get { return helloDomain; } }

        public AuthenticationSource AuthenticationSource { get { return authenticationSource; } }

        public bool AntispamBypass { get { return antispamBypass; } }
    }

    public abstract class ReceiveEventArgs
    {
        private readonly SmtpSession smtpSession;

        protected ReceiveEventArgs(SmtpSession smtpSession)
        {
            this.smtpSession = smtpSession;
        }

        public SmtpSession SmtpSession { get { return smtpSession; } }
    }

    public class RcptCommandEventArgs : ReceiveEventArgs
    {
        private readonly MailItem mailItem;
        private readonly RoutingAddress recipientAddress;

        public RcptCommandEventArgs(SmtpSession smtpSession, MailItem mailItem, RoutingAddress recipientAddress)
            : base(smtpSession)
        {
            this.mailItem = mailItem;
            this.recipientAddress = recipientAddress;
        }

        public MailItem MailItem { get { return mailItem; } }

        public RoutingAddress RecipientAddress { get { return recipientAddress; } }
    }

    public class EndOfDataEventArgs : ReceiveEventArgs
    {
        private readonly MailItem mailItem;

        public EndOfDataEventArgs(SmtpSession smtpSession, MailItem mailItem)
            : base(smtpSession)
        {
            this.mailItem = mailItem;
        }

        public MailItem MailItem { get { return mailItem; } }
    }

    /// <summary>
    /// Keeps what an agent asked of the session, so that the host can tell.
    /// </summary>
    public abstract class ReceiveEventSource
    {
        private SmtpResponse? rejection;
        private bool disconnected;

        /// <summary>
        /// The response that the command or message was rejected with, or null.
        /// </summary>
        public SmtpResponse? Rejection { get { return rejection; } }

        public bool Disconnected { get { return disconnected; } }

        /// <summary>
        /// Only stores the response, and a later call overwrites it, for the host to read; Exchange
        /// instead sends the rejection to the client.
        /// </summary>
        protected void Reject(SmtpResponse response)
        {
            rejection = response;
        }

        /// <summary>
        /// Only sets a flag for the host to read, whereas Exchange drops the SMTP connection.
        /// </summary>
        public void Disconnect()
        {
            disconnected = true;
        }
    }

    public class ReceiveCommandEventSource : ReceiveEventSource
    {
        public void RejectCommand(SmtpResponse response)
        {
            Reject(response);
        }
    }

    public class ReceiveMessageEventSource : ReceiveEventSource
    {
        public void RejectMessage(SmtpResponse response)
        {
            Reject(response);
        }
    }

    public delegate void RcptCommandEventHandler(ReceiveCommandEventSource source, RcptCommandEventArgs e);

    public delegate void EndOfDataEventHandler(ReceiveMessageEventSource source, EndOfDataEventArgs e);

    public abstract class SmtpReceiveAgent
    {
        protected event RcptCommandEventHandler OnRcptCommand;

        protected event EndOfDataEventHandler OnEndOfData;

        /// <summary>
        /// These public Raise methods let a host fire the protected events; in Exchange the
        /// transport service raises them itself.
        /// </summary>
        public void RaiseRcptCommand(ReceiveCommandEventSource source, RcptCommandEventArgs e)
        {
            RcptCommandEventHandler handler = OnRcptCommand;
            if (handler != null)
            {
                handler(source, e);
            }
        }

        public void RaiseEndOfData(ReceiveMessageEventSource source, EndOfDataEventArgs e)
        {
            EndOfDataEventHandler handler = OnEndOfData;
            if (handler != null)
            {
                handler(source, e);
            }
        }
    }

    public abstract class SmtpReceiveAgentFactory
    {
        public abstract SmtpReceiveAgent CreateAgent(SmtpServer server);

        public virtual void Close()
        {
        }
    }
}
