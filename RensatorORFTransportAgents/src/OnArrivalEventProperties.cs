/*
 * Snapshot of an end-of-data SMTP event for the filtering server: envelope sender and recipients,
 * message ID, subject, size, a read stream over the received MIME content, and an empty
 * MemoryStream for a replacement message. Refresh fills these from the EndOfDataEventArgs held by
 * the base class, and this class owns the streams it opens. The object must therefore be disposed,
 * as the agent's using block does.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;
using System.IO;

using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.MessageTracking;

namespace Rensator.ORF.TransportAgents
{
    internal class OnArrivalEventProperties : SmtpEventPropertiesBase, IDisposable
    {
        private ulong emailSizeBytes = 0;
        private Stream emailReadStream = null;
        private Stream emailWriteStream = null;

        private List<string> envelopeRecipients = new List<string>();
        private string messageID = String.Empty;
        private string emailSubject = String.Empty;
        
        public List<string> EnvelopeRecipients
        {
            get { return envelopeRecipients; }
        }

        public string MessageID
        {
            get { return messageID; }
        }

        public string EmailSubject
        {
            get { return emailSubject; }
        }

        public ulong EmailSizeBytes
        {
            get { return emailSizeBytes; }
        }

        public Stream EmailReadStream
        {
            get { return emailReadStream; }
        }        

        public Stream EmailWriteStream
        {
            get { return emailWriteStream; }
        }

        public OnArrivalEventProperties(ReceiveEventArgs eventArgs) : base(eventArgs) { }        

        /// <summary>
        /// Throws ArgumentException for any other kind of event args, since only EndOfDataEventArgs
        /// carries the MailItem read below.
        /// </summary>
        public override void Refresh()
        {
            if (!(eventArgs is EndOfDataEventArgs))
            {
                throw new ArgumentException(String.Format("Invalid object type {0} for refreshing On Arrival properties.", eventArgs.GetType().Name), "eventArgs");
            }

            EndOfDataEventArgs endOfDataArgs = eventArgs as EndOfDataEventArgs;
            base.Refresh();

            envelopeSender = endOfDataArgs.MailItem.FromAddress.ToString();

            // MailItem.FromAddress may be "<>" instead of empty for postmaster emails.
            if (envelopeSender.Equals("<>", StringComparison.OrdinalIgnoreCase))
            {
                envelopeSender = String.Empty;
            }

            // Cleared before refilling so that repeated Refresh calls do not duplicate recipients.
            envelopeRecipients.Clear();

            foreach (EnvelopeRecipient rcpt in endOfDataArgs.MailItem.Recipients)
            {
                envelopeRecipients.Add(rcpt.Address.ToString());
            }

            // A null message ID or subject becomes an empty string, so consumers never see null
            // here.
            messageID = endOfDataArgs.MailItem.Message.MessageId ?? String.Empty;
            emailSubject = endOfDataArgs.MailItem.Message.Subject ?? String.Empty;
            // Converted to ulong for comparison with the agent's unsigned size limit.
            emailSizeBytes = (ulong)endOfDataArgs.MailItem.MimeStreamLength;

            // Disposes the streams from an earlier Refresh before replacing them. The write stream
            // starts empty; when the server asks for a rewrite, the agent copies its contents back
            // into the mail item.
            if (emailReadStream != null) { emailReadStream.Dispose(); emailReadStream = null; }
            emailReadStream  = endOfDataArgs.MailItem.GetMimeReadStream();
            if (emailWriteStream != null) { emailWriteStream.Dispose(); emailWriteStream = null; }
            emailWriteStream = new MemoryStream();
        }

        ~OnArrivalEventProperties()
        {
            Dispose(false);
        }

        /// <summary>
        /// Both the finalizer and Dispose release the streams; only the Dispose(true) path
        /// suppresses finalization, because nothing is left to clean up afterwards.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (emailReadStream != null) { emailReadStream.Dispose(); emailReadStream = null; }
            if (emailWriteStream != null) { emailWriteStream.Dispose(); emailWriteStream = null; }

            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
