using Microsoft.Exchange.Data.Transport.Smtp;
using System;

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
            // ArgumentException instead of a null reference below.
            if (rcptCommand == null) {
                throw new System.ArgumentException(
                    string.Format("Invalid object type {0} for refreshing Before Arrival properties.", eventArgs.GetType().Name),
                    "eventArgs");
            }

            // Make sure the abstract base is updated.
            base.Refresh();

            // Populate envelopeSender.
            envelopeSender = rcptCommand.MailItem.FromAddress.ToString();
            // A null reverse-path, as used by bounces, arrives as "<>" and is passed on as an
            // empty string.
            if (envelopeSender.Equals("<>", System.StringComparison.OrdinalIgnoreCase)) {
                envelopeSender = String.Empty;
            }

            // Populate envelopeRecipient.
            envelopeRecipient = rcptCommand.RecipientAddress.ToString();
        }
    }
}
