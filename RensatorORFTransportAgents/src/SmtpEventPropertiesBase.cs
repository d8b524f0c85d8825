using Microsoft.Exchange.Data.Transport.Smtp;

namespace Rensator.ORF.TransportAgents
{
    /// <summary>
    /// Abstract event propeties class for both of the ORF SMTP inbound event propery classes (BeforeArrivalEventProperties and
    /// OnArrivalEventProperties).
    /// </summary>
    internal abstract class SmtpEventPropertiesBase
    {
        #region Members

        /// <summary>
        /// Holds the source of the event.
        /// </summary>
        protected ReceiveEventArgs eventArgs;

        /// <summary>
        /// Set only by derived classes. An empty value stands for the null reverse-path "&lt;&gt;".
        /// </summary>
        protected string envelopeSender = "";
        private string remoteIP = "";
        private string heloDomain = "";

        /// <summary>
        /// Holds the SMTP authentication type used by the sessions (internal vs external credentials used to authenticate the session).
        /// </summary>
        private SmtpAuthenticationType authentication;

        /// <summary>
        /// Flag to indicate if the anti-spam bypass flag of the SMTP session has been turned on.
        /// </summary>
        private bool isAntiSpamBypass;

        /// <summary>
        /// Gets the value of the 'Remote IP' field for an SMTP event.
        /// </summary>
        public string RemoteIP { get { return remoteIP; } }

        /// <summary>
        /// Gets the value of the 'Envelope Sender' field for an SMTP event.
        /// </summary>
        public string EnvelopeSender { get { return envelopeSender; } }

        /// <summary>
        /// Gets the value of the 'HELODomain' field for an SMTP event.
        /// </summary>
        public string HELODomain { get { return heloDomain; } }

        /// <summary>
        /// Gets the value of the AntispamByPass flag for an SMTP session.
        /// </summary>
        public bool IsAntiSpamBypass { get { return isAntiSpamBypass; } }

        /// <summary>
        /// Gets the authentication type of the SMTP session.
        /// </summary>
        public SmtpAuthenticationType Authentication { get { return authentication; } }

        #endregion

        #region Class implementation

        /// <summary>
        /// Initializes a new instance of the <see cref="SmtpEventPropertiesBase"/> class.
        /// </summary>
        /// <param name="eventArgs">Transports smtp event arguments.</param>
        public SmtpEventPropertiesBase(ReceiveEventArgs eventArgs)
        {
            // Refresh is virtual, so a derived override runs here, before the derived constructor
            // body but after the derived field initializers. An override can therefore rely only
            // on eventArgs and its own initialized fields.
            this.eventArgs = eventArgs;
            Refresh();
        }

        /// <summary>
        /// Refreshes the properties of the abstract base class.
        /// </summary>
        /// <exception cref="VSAgentException">Thrown if the authentication source of the session is unknown.</exception>
        public virtual void Refresh()
        {
            remoteIP = eventArgs.SmtpSession.RemoteEndPoint.Address.ToString();
            heloDomain = eventArgs.SmtpSession.HelloDomain;

            // Only the three known sources are accepted. Any other value makes construction and
            // every later Refresh throw, so a new AuthenticationSource member needs a case here
            // and in the transport encoding.
            switch (eventArgs.SmtpSession.AuthenticationSource) {
                case AuthenticationSource.Anonymous:
                    authentication = SmtpAuthenticationType.Anonymous;
                    break;
                case AuthenticationSource.Organization:
                    authentication = SmtpAuthenticationType.Organization;
                    break;
                case AuthenticationSource.Partner:
                    authentication = SmtpAuthenticationType.Partner;
                    break;
                default:
                    throw new VSAgentException("Internal error: Unknown authentication source type.");
            }

            isAntiSpamBypass = eventArgs.SmtpSession.AntispamBypass;
        }
        #endregion
    }
}
