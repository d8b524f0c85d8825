using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using System;
using Microsoft.Exchange.Data.Transport;
using System.Security.AccessControl;
using System.Threading;

namespace Rensator.ORF.TransportAgents
{
    /// <summary>
    /// Holds selected properties from the Smtp Receive event that are relevant to the ORF Before Arrival event.
    /// </summary>
    internal sealed class BeforeArrivalEventProperties : SmtpEventPropertiesBase
    {
        /// <summary>
        /// Gets the Envlope Recipient.
        /// </summary>
        public string EnvelopeRecipient { get { return envelopeRecipient; } }

        /// <summary>
        /// Holds the Envelope Recipient.
        /// </summary>
        private string envelopeRecipient = String.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="BeforeArrivalEventProperties"/> class.
        /// </summary>
        /// <param name="eventArgs">
        /// The EventArgs for the Before Arrival event.
        /// Must be an instance of <see cref="RcptCommandEventArgs"/>.
        /// </param>
        public BeforeArrivalEventProperties(ReceiveEventArgs eventArgs)
            : base(eventArgs)
        {
        }

        /// <summary>
        /// Refreshes the BeforeArrivalEventProperties instance with the current property values.
        /// </summary>
        public override void Refresh()
        {
            // Make sure we are dealing with an accepted non-null event argument.
            RcptCommandEventArgs rcptCommand = eventArgs as RcptCommandEventArgs;
            // The type is checked before base.Refresh, so a wrong event type fails with
            // ArgumentException instead of a null reference in the casts below.
            if (rcptCommand == null) {
                throw new System.ArgumentException(
                    string.Format("Invalid object type {0} for refreshing Before Arrival properties.", eventArgs.GetType().Name),
                    "eventArgs");
            }

            // Make sure the abstract base is updated.
            base.Refresh();

            // Populate envelopeSender.
            envelopeSender = (eventArgs as RcptCommandEventArgs).MailItem.FromAddress.ToString();
            // A null reverse-path, as used by bounces, arrives as "<>" and is passed on as an
            // empty string.
            if (envelopeSender.Equals("<>", System.StringComparison.OrdinalIgnoreCase)) {
                envelopeSender = String.Empty;
            }

            // Populate envelopeRecipient.
            envelopeRecipient = (eventArgs as RcptCommandEventArgs).RecipientAddress.ToString();
        }
    }
    
    /// <summary>
    /// Creates the server interface to the ORF Service.
    /// </summary>
    class ServerFactory
    {
        #region Constants

        /// <summary>
        /// Holds the OLE name of the ORF Service COM object.
        /// </summary>
        private const string SERVER_OLE_NAME = "orfeesvc.EnterpriseService";
       
        #endregion

        /// <summary>
        /// Returns value to indicate whether the ORF Server is running. The server is considered running if the
        /// named mutex 'Global\ORFEnterpriseServer' exists.
        /// </summary>
        /// <returns>true if server is running</returns>
        private static bool IsServerAlive()
        {
            bool serverAlive = true;

            try {
                // The mutex is opened with Synchronize rights only and disposed at once, because
                // its existence is the whole test. Only a missing mutex counts as not running; any
                // other exception from OpenExisting reaches the caller.
                using (Mutex.OpenExisting(@"Global\ORFEnterpriseServer", MutexRights.Synchronize)) {
                }
            } catch (WaitHandleCannotBeOpenedException) {
                serverAlive = false;
            }

            return serverAlive;
        }
        /// <summary>
        /// Returns an object that holds an interface to the ORF Service COM object,
        /// or null if the server is not running.
        /// </summary>
        /// <returns>
        /// The server object or null.
        /// </returns>
        public static IServer CreateServer()
        {
            IServer server = null;

            // Returning null when the service is down lets callers skip filtering instead of
            // failing COM activation. Each caller owns the returned proxy and must call
            // ReleaseServer on it.
            if (IsServerAlive()) {
                // Create an instance of the COM server back end.
                Type serverType = Type.GetTypeFromProgID(SERVER_OLE_NAME);
                object unmanagedObject = Activator.CreateInstance(serverType);
                server = new ServerProxy(serverType, unmanagedObject);
            }

            return server;
        }
    }
}
